namespace ObvaTro.Core;

/// <summary>
/// Writes a file so that a crash leaves either the old or the new copy, never half of one: the
/// bytes go to a temp file beside the target, the previous copy is kept as "&lt;name&gt;.bak", then
/// the temp file takes the target's place.
/// </summary>
public static class AtomicFile
{
    private const string TempSuffix = ".atomic.tmp";

    public static void WriteAllText(string path, string text)
        => WriteAllBytes(path, System.Text.Encoding.UTF8.GetBytes(text));

    public static void WriteAllBytes(string path, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(Path.GetFullPath(path))!;
        Directory.CreateDirectory(dir);
        var temp = path + "." + Guid.NewGuid().ToString("N")[..8] + TempSuffix;
        try
        {
            using (var f = new FileStream(temp, FileMode.CreateNew, FileAccess.Write))
            {
                f.Write(bytes);
                f.Flush(flushToDisk: true);
            }
            if (File.Exists(path)) File.Replace(temp, path, path + ".bak", ignoreMetadataErrors: true);
            else File.Move(temp, path);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); } catch { }
        }
    }

    /// <summary>Deletes the temp files that a crash in the middle of a write left in <paramref name="dir"/>.</summary>
    public static void CleanStaleTemp(string dir, bool includeSubfolders)
    {
        try
        {
            foreach (var f in Directory.EnumerateFiles(dir, "*" + TempSuffix,
                includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly))
            {
                try { File.Delete(f); } catch { }
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
