#nullable enable
namespace ObvaTro.Controller;

/// <summary>
/// One owner per folder: an exclusively opened lock file, held until Dispose. The operating
/// system frees it when the process dies, so a crash never leaves the folder locked.
/// </summary>
public sealed class SingleWriter : IDisposable
{
    private readonly FileStream _file;

    private SingleWriter(FileStream file) => _file = file;

    /// <summary>The owner, or null when another one holds the folder.</summary>
    public static SingleWriter? TryTake(string dir, string name)
    {
        FileStream? file = null;
        try
        {
            file = new FileStream(Path.Combine(dir, name + ".lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            file.SetLength(0);
            // Says who holds it, for a person who finds the file.
            file.Write(System.Text.Encoding.UTF8.GetBytes($"{name}, process {Environment.ProcessId}\n"));
            file.Flush();
            return new SingleWriter(file);
        }
        catch (IOException) { file?.Dispose(); return null; }
    }

    public void Dispose() => _file.Dispose();
}
