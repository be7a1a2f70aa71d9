using System.Text.RegularExpressions;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// The agent in the user's session: runs the agent loop, with a tray icon to pair with a key,
/// start with Windows, stop being managed and quit. A key given at start (--pair) is paired and
/// the outcome written through Program.ReportResult: "OK" or the error text.
/// </summary>
internal sealed class TrayApp : ApplicationContext
{
    private readonly NotifyIcon _icon;
    private readonly ToolStripMenuItem _state, _autostart, _unpair;
    private CancellationTokenSource? _loop;

    public TrayApp(string? pair, bool askForKey)
    {
        _state = new ToolStripMenuItem { Enabled = false };
        _autostart = new ToolStripMenuItem("Start with Windows", null, (_, _) => { if (_autostart!.Checked) Autostart.Disable(); else Autostart.Enable(); });
        _unpair = new ToolStripMenuItem("Stop being managed…", null, (_, _) => Unpair());
        var menu = new ContextMenuStrip();
        menu.Items.AddRange(new ToolStripItem[]
        {
            _state, new ToolStripSeparator(),
            new ToolStripMenuItem("Pair with a key…", null, async (_, _) => await PairAsync(null)),
            _autostart, _unpair, new ToolStripSeparator(),
            new ToolStripMenuItem("Quit", null, (_, _) => Quit()),
        });
        menu.Opening += (_, _) => { Show(); _autostart.Checked = Autostart.Enabled; };
        _icon = new NotifyIcon { Icon = SystemIcons.Application, ContextMenuStrip = menu, Visible = true };
        Show();
        if (pair is not null) _ = PairAsync(pair);
        else
        {
            Start();
            if (askForKey) _ = PairAsync(null);
        }
    }

    internal static string Clip(string text) => text.Length > 63 ? text[..62] + "…" : text;

    private void Show()
    {
        var cfg = AgentConfig.Load();
        _state.Text = cfg is null ? "Not managed: pair with a key to be managed" : "Managed by " + cfg.Host;
        _icon.Text = Clip("ObvaTro agent: " + _state.Text);
        _unpair.Visible = cfg is not null;
    }

    private void Start()
    {
        _loop?.Cancel();
        var loop = _loop = new CancellationTokenSource();
        var ui = SynchronizationContext.Current;
        // When the loop ends by itself (removed by the controller), the menu shows it.
        Task.Run(() => AgentLoop.RunAsync(loop.Token)).ContinueWith(_ => ui?.Post(_ => Show(), null));
    }

    /// <summary><paramref name="text"/> is the key given at start, or null to ask for one (PairForm).</summary>
    private async Task PairAsync(string? text)
    {
        var asked = text is null;
        if (asked)
        {
            using var form = new PairForm();
            if (form.ShowDialog() != DialogResult.OK) return;
            text = form.Key;
        }
        var key = PairingKey.Unpack(Regex.Replace(text!, @"\s+", ""));
        var error = "That is not a pairing key. Copy the whole key and try again.";
        if (key is not null)
        {
            _loop?.Cancel();
            error = await Task.Run(() => Pairing.Register(key, out var e) is null ? e : "");
        }
        Program.ReportResult(error.Length == 0 ? "OK" : error);
        if (error.Length == 0)
        {
            AgentLog.Write("Paired with " + key!.Host + ".");
            Autostart.Enable();
        }
        else AgentLog.Write("Pairing failed: " + error);
        Start();
        Show();
        if (asked && !AgentConfig.IsTest)
            MessageBox.Show(error.Length == 0 ? "This PC is now managed by " + key!.Host + "." : "Pairing did not work: " + error,
                "ObvaTro", MessageBoxButtons.OK, error.Length == 0 ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }

    private void Unpair()
    {
        if (AgentConfig.Load() is not { } cfg) return;
        if (!AgentConfig.IsTest && MessageBox.Show("Stop being managed by " + cfg.Host + "? That PC can no longer see this one or give it orders.",
                "ObvaTro", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
        _loop?.Cancel();
        AgentConfig.Delete();
        Autostart.Disable();
        AgentLog.Write("Unpaired from the tray.");
        Show();
    }

    private void Quit()
    {
        _loop?.Cancel();
        _icon.Visible = false;
        _icon.Dispose();
        ExitThread();
    }
}
