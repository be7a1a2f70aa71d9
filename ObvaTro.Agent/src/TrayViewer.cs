using System.Diagnostics;
using System.ServiceProcess;

namespace ObvaTro.Agent;

/// <summary>
/// The user's tray while the service does the work: shows that this PC is managed (agent.json in
/// the machine folder) and the service's state, and offers to stop being managed.
/// </summary>
internal static class TrayViewer
{
    public static int Run()
    {
        if (!ServiceSetup.IsInstalled) return 0;
        using var mutex = Program.TakeOver("Local\\ObvaTroViewer", killOthers: false);
        if (mutex is null) return 0;
        AgentConfig.UseMachineFolder = true;
        ApplicationConfiguration.Initialize();

        var state = new ToolStripMenuItem { Enabled = false };
        var menu = new ContextMenuStrip();
        using var icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        void Show()
        {
            if (!ServiceSetup.IsInstalled) { icon.Visible = false; Application.ExitThread(); return; }
            var cfg = AgentConfig.Load();
            string status;
            try { using var s = new ServiceController(ServiceSetup.Name); status = s.Status.ToString().ToLowerInvariant(); }
            catch (Exception) { status = "unknown"; }
            state.Text = (cfg is null ? "Not paired" : "Managed by " + cfg.Host) + " (service " + status + ")";
            icon.Text = TrayApp.Clip("ObvaTro: " + state.Text);
        }
        void StopManaged()
        {
            if (MessageBox.Show("Stop being managed? The other PC can no longer see this one or give it orders. Windows asks for an administrator's approval.",
                    "ObvaTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            try { Process.Start(new ProcessStartInfo(Environment.ProcessPath!, "--unpair") { UseShellExecute = true, Verb = "runas" })?.WaitForExit(); }
            catch (System.ComponentModel.Win32Exception) { } // the administrator question was refused
            Show();
        }
        menu.Items.AddRange(new ToolStripItem[]
        {
            state, new ToolStripSeparator(),
            new ToolStripMenuItem("Stop being managed…", null, (_, _) => StopManaged()),
            new ToolStripMenuItem("Hide this icon", null, (_, _) => { icon.Visible = false; Application.ExitThread(); }),
        });
        menu.Opening += (_, _) => Show();
        using var timer = new System.Windows.Forms.Timer { Interval = 10_000 };
        timer.Tick += (_, _) => Show();
        timer.Start();
        Show();
        Application.Run();
        return 0;
    }
}
