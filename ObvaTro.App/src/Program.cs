using ObvaTro.Host;

namespace ObvaTro.App;

/// <summary>
/// The WinForms start: what App.xaml.cs does for the WinUI window, done for MainForm. One instance per
/// controller folder (a second start shows the running window); closing the window only hides it while
/// background running is on; the tray icon and the process are one and the same.
/// </summary>
static class Program
{
    static Mutex? _single;
    static EventWaitHandle? _show;
    static Tray? _tray;
    static FleetService? _service;

    [STAThread]
    static void Main(string[] args)
    {
        // The same names as App.xaml.cs, so the two builds also keep to one instance per folder.
        var discriminator = Environment.GetEnvironmentVariable("OBVATRO_CONTROLLER_DIR");
        var suffix = discriminator is { Length: > 0 } d
            ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(d.ToLowerInvariant()))).Substring(0, 8)
            : "";
        _single = new Mutex(true, "ObvaTro.SingleInstance" + suffix, out var first);
        if (!first)
        {
            try { using var existing = EventWaitHandle.OpenExisting("ObvaTro.Show" + suffix); existing.Set(); } catch { }
            return;
        }
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, "ObvaTro.Show" + suffix);

        ApplicationConfiguration.Initialize();
        var form = new MainForm();
        // The handle exists from here on, so ShowFromOutside works also while the window was never shown.
        _ = form.Handle;
        // Creating the form installed WinForms' context on this thread: work posted to it runs on the window's thread.
        var ui = SynchronizationContext.Current!;
        StartAsync(form, ui, args.Contains("--background"));
        Application.Run(new ApplicationContext());
    }

    static async void StartAsync(MainForm form, SynchronizationContext ui, bool background)
    {
        var (service, error) = await FleetService.StartAsync(work => ui.Post(_ => work(), null));
        if (service is null)
        {
            MessageBox.Show("ObvaTro could not start.\n\n" + error, "ObvaTro", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Environment.Exit(1);
            return;
        }
        _service = service;

        var settings = AppSettings.Load(service.Host.StateDir);
        form.Start(service, settings, Quit);
        _tray = new Tray(form.ShowFromOutside, service.OpenControlPanel, Quit);
        form.Tray = _tray;
        if (!background) form.Show();
        else _tray.ShowHint("ObvaTro is running in the background. Click the icon to open it.");

        var show = _show!;
        // A background thread, so it never keeps the process alive after Quit.
        new Thread(() => { while (show.WaitOne()) form.ShowFromOutside(); }) { IsBackground = true }.Start();
    }

    static void Quit()
    {
        _tray?.Dispose();
        // Shutdown waits at most 5 seconds, and the process exits even if disposal fails. It runs
        // off this thread, whose context the disposal's awaits would otherwise wait for.
        try { if (_service is { } s) Task.Run(() => s.DisposeAsync().AsTask()).Wait(5000); } catch { }
        Environment.Exit(0);
    }
}
