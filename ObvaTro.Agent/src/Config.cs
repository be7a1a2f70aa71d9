using System.Text.Json;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>Written once by pairing, read on every start. The device token is the only secret here.</summary>
public sealed class AgentConfig
{
    /// <summary>
    /// Save always stamps 1 here and Load refuses anything above 1, so this build only ever writes
    /// and reads schema 1.
    /// </summary>
    public int    Schema       { get; set; } = 1;
    public string Host         { get; set; } = "";
    public int    Port         { get; set; }
    public string CertThumbprint { get; set; } = "";
    public string DeviceToken  { get; set; } = "";
    public string MachineName  { get; set; } = Environment.MachineName;
    public DateTimeOffset PairedAt { get; set; }

    /// <summary>The website channel the fleet can go through when the controller cannot be reached directly.</summary>
    public string RelayChan { get; set; } = "";
    private string _relaySite = "https://website.example";
    /// <summary>OBVATRO_SITE wins, as it does for InviteFlow; a save keeps the address in use.</summary>
    public string RelaySite
    {
        get => Environment.GetEnvironmentVariable("OBVATRO_SITE") is { Length: > 0 } s ? s.TrimEnd('/') : _relaySite;
        set => _relaySite = value;
    }

    /// <summary>OBVATRO_DIR points the agent at a scratch folder (for tests and the demo). No shipped build ever sets it.</summary>
    public static string? TestFolder =>
        Environment.GetEnvironmentVariable("OBVATRO_DIR") is { Length: > 0 } d ? d : null;

    /// <summary>
    /// True whenever OBVATRO_DIR is set and non-empty. It also switches the autostart task name
    /// and suppresses every message box.
    /// </summary>
    public static bool IsTest => TestFolder is not null;

    /// <summary>
    /// Where agent.json lives.
    /// When set, the configuration is kept for the machine (the background service runs as SYSTEM);
    /// otherwise it is kept in the roaming folder of the current user.
    /// </summary>
    public static bool UseMachineFolder { get; set; }

    /// <summary>The per-user location, used unless UseMachineFolder is set.</summary>
    public static string UserFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaTro");

    public static string MachineFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObvaTro");

    /// <summary>
    /// The test folder wins over UseMachineFolder. agent.json, agent.log and the installed copy all
    /// follow whichever folder applies at each call, so changing UseMachineFolder redirects every
    /// later read and write.
    /// </summary>
    public static string Folder =>
        TestFolder ?? (UseMachineFolder ? MachineFolder : UserFolder);

    public static string FilePath => Path.Combine(Folder, "agent.json");

    public static AgentConfig? Load()
    {
        try
        {
            // A file holding only JSON null gives null without throwing, so that case returns null
            // and never falls back to the backup.
            var c = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath));
            // One I do not know yet (the file was written by a NEWER agent): keep it and do not guess.
            if (c is { Schema: > 1 }) { AgentLog.Write($"agent.json was written by a newer agent (schema {c.Schema}); this build reads up to 1. Not using it."); return null; }
            return c;
        }
        catch
        {
            try
            {
                // Reached only when reading or parsing agent.json throws. A missing or damaged
                // backup, or one a newer agent wrote, also ends in null.
                var b = JsonSerializer.Deserialize<AgentConfig>(File.ReadAllText(FilePath + ".bak"));
                if (b is { Schema: <= 1 }) { AgentLog.Write("agent.json was damaged; using the copy one save back."); return b; }
            }
            catch { }
            return null;
        }
    }

    public void Save()
    {
        // Stamped on every save, so a file this build writes always carries the schema it can read
        // back.
        Schema = 1;
        AtomicFile.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>Called when the controller deliberately removes this agent; a missing file is not an error.</summary>
    public static void Delete()
    {
        // The copy one save back goes too, or Load would bring the pairing back.
        try { File.Delete(FilePath); File.Delete(FilePath + ".bak"); }
        catch { }
    }
}

/// <summary>A diary beside agent.json, because until now the first sign of trouble was a customer call.</summary>
internal static class AgentLog
{
    private static readonly object Gate = new();
    /// <summary>Why the diary could not be read or written, or empty when it can. The app asks this, because a diary that cannot be written is worse than no diary: it looks like one saying nothing.</summary>
    public  static volatile string? LastError;
    public  static string FilePath
    {
        get => Path.Combine(AgentConfig.Folder, "agent.log");
    }

    public static void Write(string line)
    {
        try
        {
            // The lock serialises writers within this process only.
            lock (Gate)
            {
                Directory.CreateDirectory(AgentConfig.Folder);
                var f = FilePath;
                // Once the log passes 200,000 bytes it is cut to its last 400 lines before the
                // next line is added, so it stays bounded without a second file.
                if (File.Exists(f) && new FileInfo(f).Length > 200_000)
                {
                    var keep = File.ReadAllLines(f).TakeLast(400).ToArray();
                    File.WriteAllLines(f, keep);
                }
                File.AppendAllText(f, $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss}  {line}{Environment.NewLine}");
                // A successful write clears any earlier failure reason.
                LastError = null;
            }
        }
        catch (Exception e)
        {
            // Logging never throws into its caller. The reason is kept here instead.
            LastError = e.GetType().Name + ": " + e.Message;
        }
    }
}
