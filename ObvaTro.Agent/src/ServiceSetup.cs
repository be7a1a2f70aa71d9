using System.Diagnostics;
using System.ServiceProcess;

namespace ObvaTro.Agent;

/// <summary>
/// The agent as the Windows service ObvaTroAgent (this exe with --service): the loop runs also
/// when nobody is signed in, on the pairing kept in the machine folder. Exit codes: 0 done,
/// 3 not paired, else the code sc.exe gave.
/// </summary>
internal static class ServiceSetup
{
    public const string Name = "ObvaTroAgent";

    public static bool IsInstalled
    {
        get
        {
            // Listed rather than opened by name: under Wine a failed open leaves the service manager hanging.
            try { return Find(Name) is { } s && s.Status > 0; }
            catch (Exception) { return false; }
        }
    }

    public static ServiceController? Find(string name) =>
        ServiceController.GetServices().FirstOrDefault(s => s.ServiceName.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>A published agent is one file and can be copied; a build folder is run where it is.</summary>
    private static bool OneFile => !File.Exists(Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.dll"));

    public static int Install()
    {
        AgentConfig.UseMachineFolder = true;
        try
        {
            // A pairing made in the user's session moves to the machine folder, where the service reads it.
            var user = Path.Combine(AgentConfig.UserFolder, "agent.json");
            if (AgentConfig.TestFolder is null && File.Exists(user))
            {
                Directory.CreateDirectory(AgentConfig.Folder);
                File.Copy(user, AgentConfig.FilePath, overwrite: true);
                // The copy one save back goes too, or the user's agent would load that pairing again.
                File.Delete(user);
                File.Delete(user + ".bak");
            }
            if (AgentConfig.Load() is null) { AgentLog.Write("Service: not installed, this PC is not paired."); return 3; }

            // The user's agent hands over to the service; at sign-in the tray shows the service's state.
            Program.CloseOtherAgents();
            Autostart.Enable("--tray", copy: OneFile);
            var exe = OneFile && File.Exists(Autostart.InstalledPath) ? Autostart.InstalledPath : Environment.ProcessPath!;
            var rc = IsInstalled ? 0 : Sc("create", Name, "binPath=", $"\"{exe}\" --service", "start=", "auto", "DisplayName=", "ObvaTro Agent");
            if (rc == 0 && (rc = Sc("start", Name)) == 1056) rc = 0; // 1056: already running
            AgentLog.Write(rc == 0 ? "Service: installed and started (" + exe + ")." : "Service: could not be installed (code " + rc + ").");
            if (rc == 0 && !AgentConfig.IsTest) Process.Start(exe, "--tray")?.Dispose();
            return rc;
        }
        catch (Exception e)
        {
            AgentLog.Write("Service: could not be installed: " + e.Message);
            return 1;
        }
    }

    /// <summary>Stops being managed: the service removed, other agents closed, the pairing and autostart deleted.</summary>
    public static int Uninstall()
    {
        AgentConfig.UseMachineFolder = true;
        var rc = 0;
        if (IsInstalled)
        {
            try
            {
                using var s = new ServiceController(Name);
                if (s.Status != ServiceControllerStatus.Stopped) { s.Stop(); s.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30)); }
            }
            catch (Exception e) { AgentLog.Write("Service: could not be stopped: " + e.Message); }
            rc = Sc("delete", Name);
        }
        Program.CloseOtherAgents();
        AgentConfig.Delete();
        Autostart.Disable();
        AgentLog.Write(rc == 0 ? "Service removed; this PC is no longer managed." : "Service: could not be removed (code " + rc + ").");
        return rc;
    }

    /// <summary>Under the service manager: one agent loop, through the single-instance mutex.</summary>
    public static int RunAsService(Func<string, bool, Mutex?> takeOver)
    {
        using var mutex = takeOver("Global\\ObvaTroAgent" + (AgentConfig.IsTest ? "Test" : ""), false);
        if (mutex is null) { AgentLog.Write("Service: another agent holds this PC; the service stops."); return 1; }
        ServiceBase.Run(new AgentService());
        return 0;
    }

    private static int Sc(params string[] args)
    {
        var p = new ProcessStartInfo("sc.exe") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
        foreach (var a in args) p.ArgumentList.Add(a);
        using var proc = Process.Start(p)!;
        var output = proc.StandardOutput.ReadToEnd();
        proc.WaitForExit();
        if (proc.ExitCode != 0) AgentLog.Write($"sc {args[0]}: {output.Trim()}");
        return proc.ExitCode;
    }

    private sealed class AgentService : ServiceBase
    {
        private readonly CancellationTokenSource _stop = new();
        private Task? _loop;

        public AgentService() => ServiceName = Name;

        protected override void OnStart(string[] args) => _loop = Task.Run(async () =>
        {
            await AgentLoop.RunAsync(_stop.Token);
            // Not paired, or removed by the controller: nothing left to serve.
            if (!_stop.IsCancellationRequested) _ = Task.Run(Stop);
        });

        protected override void OnStop()
        {
            _stop.Cancel();
            _loop?.Wait(TimeSpan.FromSeconds(15));
        }
    }
}
