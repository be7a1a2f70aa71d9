using ObvaTro.Core;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text.Json;
using Microsoft.Win32;

namespace ObvaTro.Agent;

static class Program
{
    public static string? ResultFile;

    [STAThread]
    static int Main(string[] args)
    {
        // Per-user data folder for this run.
        for (int i = 0; i < args.Length - 1; i++)
            if (args[i] == "--data") Environment.SetEnvironmentVariable("OBVATRO_DIR", args[i + 1]);

        // Magic-link pairing hands us the pairing key as its own argument.
        string? link = Arg(args, "--accept-pair");
        if (link != null)
        {
            var key = PairingKey.Unpack(link);
            // An unreadable pairing link exits with 2.
            if (key == null) return 2;
            return JoinFlow.Run(key, Arg(args, "--from") ?? key.Host);
        }
        // `--invite <code>`, or a code taken from the file name.
        string? code = Arg(args, "--invite") ??
            (args.Length == 0 ? InviteFlow.CodeFromFileName(null) : null);
        if (code != null) return InviteFlow.Run(code);
        if (args.Contains("--unpair"))
        {
            // Installed (service) context: the uninstall path tears down the service.
            if (ServiceSetup.IsInstalled) return ServiceSetup.Uninstall();
            // Close the other agents first: otherwise a dying agent could overwrite the
            // deleted config.
            CloseOtherAgents();
            AgentConfig.Delete();
            Autostart.Disable();
            AgentLog.Write("Unpaired from the ObvaTro app.");
            return 0;
        }
        if (args.Contains("--install-service")) return ServiceSetup.Install();
        if (args.Contains("--uninstall-service")) return ServiceSetup.Uninstall();
        if (args.Contains("--service"))
        {
            // Under the service every run lands in the one machine-wide folder.
            AgentConfig.UseMachineFolder = true;
            return ServiceSetup.RunAsService(TakeOver);
        }
        // With the service installed, the user's session only gets the viewer.
        if (args.Contains("--tray") || ServiceSetup.IsInstalled) return TrayViewer.Run();

        // The Global\ prefix allows one agent per machine across all sessions, and test builds use
        // their own name. The using keeps the mutex owned until the message loop ends.
        using var mutex = TakeOver("Global\\ObvaTroAgent" + (AgentConfig.IsTest ? "Test" : ""), killOthers: true);
        // Another agent still holds the mutex after about 5 s.
        if (mutex == null)
        {
            return 1;
        }
        ApplicationConfiguration.Initialize();
        // A failure inside a click handler must not take the tray app down.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) =>
            AgentLog.Write("Unexpected error (the agent keeps running): " + e.Exception);
        // This only logs, and an exception on a non-UI thread still ends the process.
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            AgentLog.Write("Unexpected error: " + e.ExceptionObject);
        string? pair = null;
        // Unlike Arg, the last --pair wins here.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == "--pair") pair = args[i + 1];
        // A launcher may hand us a file to publish the real outcome into.
        ResultFile = Arg(args, "--result");
        Application.Run(new TrayApp(pair, false));
        return 0;
    }

    public static void ReportResult(string text)
    {
        try
        {
            // Errors are swallowed so that reporting can never fail the caller. Without --result
            // nothing is written.
            if (ResultFile != null) File.WriteAllText(ResultFile, text);
        }
        catch (Exception)
        {
        }
    }

    static string? Arg(string[] args, string name)
    {
        // The first match wins, and a name given as the last argument has no value and is ignored.
        for (int i = 0; i < args.Length - 1; i++) if (args[i] == name) return args[i + 1];
        return null;
    }

    /// <summary>
    /// Closes every other running agent process, recognized by the original file name in
    /// its version info rather than by where its binary lives.
    /// </summary>
    public static void CloseOtherAgents()
    {
        int mine = Environment.ProcessId;
        foreach (var p in Process.GetProcesses())
        {
            try
            {
                // Skipping our own process keeps the caller alive.
                if (p.Id == mine) continue;
                string? path = p.MainModule?.FileName;
                if (path is null) continue;
                // A process without an original file name falls back to an empty string and never
                // matches.
                string original = FileVersionInfo.GetVersionInfo(path).OriginalFilename ?? "";
                if (!original.Equals("ObvaTro-Agent.dll", StringComparison.OrdinalIgnoreCase) &&
                    !original.Equals("Fleet.Agent.dll", StringComparison.OrdinalIgnoreCase)) continue;
                p.Kill();
                // Waiting up to 5 s per process lets its mutex and file handles go before the
                // caller continues.
                p.WaitForExit(5000);
            }
            catch
            {
                // Protected process or a race with an exit.
            }
            finally { p.Dispose(); }
        }
    }

    /// <summary>
    /// Claims the single-instance mutex, optionally closing other agents, and retries for a
    /// few seconds if a previous owner has not let go yet.
    /// </summary>
    public static Mutex? TakeOver(string name, bool killOthers)
    {
        var mutex = new Mutex(true, name, out bool owns);
        if (owns) return mutex;
        // A handle that does not own the mutex is released at once rather than left to the
        // finalizer.
        mutex.Dispose();
        // Test agents coexist by design; only full agent runs replace another.
        if (killOthers && !AgentConfig.IsTest) CloseOtherAgents();
        for (int i = 0; i < 20; i++)                 // ~5 s, rechecking every 250 ms
        {
            mutex = new Mutex(true, name, out owns);
            if (owns) return mutex;
            mutex.Dispose();
            Thread.Sleep(250);
        }
        return null;
    }

}
