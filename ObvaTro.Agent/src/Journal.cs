using System.Text.Json;
using System.Text.Json.Nodes;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// What this agent has been told to do, and what it did with it.
///
/// Kept beside the agent, in the machine folder.
///
/// An action is recorded before it is carried out and its result written down afterwards, so an
/// action that was interrupted (the PC turned off, the agent stopped) is remembered as such
/// instead of happening again from nothing when the agent starts again.
/// </summary>
internal static class Journal
{
    private const int Schema = 1;
    private const int Keep = 200;
    private const int MaxOutput = 8_000;

    /// <summary>
    /// Covers each read-modify-write so two threads cannot lose each other's entries. Other
    /// processes are not covered.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Always the machine folder (or the test folder), whatever UseMachineFolder says.
    /// </summary>
    private static string FilePath => Path.Combine(AgentConfig.TestFolder ?? AgentConfig.MachineFolder, "command-journal.json");

    public sealed record Entry(string Id, string Action, string State, bool Ok, string Output, DateTimeOffset At);

    private static List<Entry> Read()
    {
        var r = VersionedJson.Load(FilePath, "agent-journal", Schema, (d, _) => VersionedJson.Deserialize<List<Entry>>(d)!);
        if (r.Message.Length > 0) AgentLog.Write("Journal: " + r.Message);
        return r.Value ?? new List<Entry>();
    }

    private static void Write(List<Entry> entries)
    {
        // Only the newest 200 entries survive each save.
        try { VersionedJson.Save(FilePath, "agent-journal", Schema, entries.TakeLast(Keep).ToList()); }
        catch (Exception e) { AgentLog.Write("Journal: could not save: " + e.Message); } // never stop a command over a full disk here
    }

    /// <summary>The newest entry for an id, or null.</summary>
    public static Entry? Find(string id)
    {
        // Entries are appended in order, so the last match is the newest. An id already trimmed
        // away gives null.
        lock (Gate) return Read().LastOrDefault(e => e.Id == id);
    }

    public static void Started(string id, string action)
    {
        lock (Gate)
        {
            var entries = Read();
            entries.Add(new Entry(id, action, "started", false, "", DateTimeOffset.UtcNow));
            Write(entries);
        }
    }

    public static void Done(string id, bool ok, string output)
    {
        lock (Gate)
        {
            var entries = Read();
            // The result goes onto the latest entry with this id. If that entry was trimmed away
            // or never started, a new entry with action "?" records it.
            var i = entries.FindLastIndex(e => e.Id == id);
            // For example, a 10,000-character output keeps its first 8,000 characters plus an
            // ellipsis.
            var clipped = output.Length > MaxOutput ? output[..MaxOutput] + "…" : output;
            if (i >= 0) entries[i] = entries[i] with { State = "done", Ok = ok, Output = clipped, At = DateTimeOffset.UtcNow };
            else entries.Add(new Entry(id, "?", "done", ok, clipped, DateTimeOffset.UtcNow));
            Write(entries);
        }
    }

    /// <summary>An action that would change something.</summary>
    public static bool ChangesSomething(FleetAction action) => action is FleetAction.RunCommand or FleetAction.RestartApp or FleetAction.WindowsUpdate;
}
