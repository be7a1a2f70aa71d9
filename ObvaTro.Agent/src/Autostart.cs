using System.Diagnostics;
using System.Security.Principal;
using Microsoft.Win32;

namespace ObvaTro.Agent;

/// <summary>
/// Start with Windows, toggled by the person at the machine.
///
/// Prefers a real scheduled task (survives the console closing, runs hidden at sign-in).
/// Falls back to the CurrentUser Run key when there is no permission to create tasks.
/// </summary>
internal static class Autostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    public static string TaskName => AgentConfig.IsTest ? "ObvaTro Agent (test)" : "ObvaTro Agent";
    public static string InstalledPath => Path.Combine(AgentConfig.Folder, "ObvaTro-Agent.exe");
    public static bool IsElevated()
    {
        try { using var id = WindowsIdentity.GetCurrent(); return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
        catch (Exception) { return false; }
    }
    private static (int Code, string Output) Schtasks(params string[] args)
    {
        var p = new ProcessStartInfo("schtasks.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in args) p.ArgumentList.Add(a);
        using var proc = Process.Start(p)!;
        // Both streams are read while the wait runs, so a child that stalls or fills one of them
        // is still held to the 15-second limit.
        var output = proc.StandardOutput.ReadToEndAsync();
        var errors = proc.StandardError.ReadToEndAsync();
        // A child that does not give back (an update blocked on a prompt, say) must not hold this install hostage forever.
        proc.WaitForExit(15_000);
        // -1 stands for a child still running after the wait, with no output. Callers treat any
        // non-zero code as failure.
        return proc.HasExited ? (proc.ExitCode, (output.Result + errors.Result).Trim()) : (-1, "");
    }

    private static string RunName => AgentConfig.IsTest ? "ObvaTroAgentTest" : "ObvaTroAgent";

    public static bool Enabled
    {
        get
        {
            try
            {
                // Either the task or the Run value counts as enabled. A failed query falls through
                // to the registry.
                if (Schtasks("/query", "/tn", TaskName).Code == 0) return true;
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                return key?.GetValue(RunName) != null;
            }
            catch (Exception) { return false; }
        }
    }

    public static void Enable(string arguments = "", bool copy = true)
    {
        try
        {
            var self = Environment.ProcessPath;
            if (string.IsNullOrEmpty(self)) return;

            // Install a copy into a fixed folder so the autostart entry survives moving/deleting the downloaded file.
            var target = InstalledPath;
            // Skipped when already running from the installed path, because File.Copy onto the
            // same file throws.
            if (copy && !string.Equals(Path.GetFullPath(self), Path.GetFullPath(target), StringComparison.OrdinalIgnoreCase))
            {
                try { Directory.CreateDirectory(AgentConfig.Folder); File.Copy(self, target, overwrite: true); }
                catch (Exception e) { AgentLog.Write("Could not keep a copy to start from: " + e.Message); target = self; }
            }

            // /f replaces any task with the same name. An elevated run gets the highest run level,
            // otherwise limited.
            var (rc, output) = Schtasks("/create", "/tn", TaskName,
                "/tr", "\"" + target + "\"" + (arguments.Length > 0 ? " " + arguments : ""),
                "/sc", "onlogon", "/rl", IsElevated() ? "highest" : "limited",
                "/f");
            if (rc == 0) return;

            AgentLog.Write("No sign-in task (" + output + "); using a start-up entry instead.");
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            // The Run value holds the same command line as the task would: the quoted path, then
            // the arguments.
            key?.SetValue(RunName, "\"" + target + "\"" + (arguments.Length > 0 ? " " + arguments : ""));
        }
        catch (Exception e) { AgentLog.Write("Could not make the start-with-Windows task: " + e.Message); }
    }

    public static void Disable()
    {
        try
        {
            // Both entries are removed whichever one Enable made. The task delete's result is
            // ignored, so a missing task does not stop the registry cleanup.
            Schtasks("/delete", "/tn", TaskName, "/f");
            using var key = Registry.CurrentUser.OpenSubKey(RunKey, true);
            key?.DeleteValue(RunName, throwOnMissingValue: false);
        }
        catch (Exception e) { AgentLog.Write("Could not remove the start-with-Windows entry: " + e.Message); }
    }
}
