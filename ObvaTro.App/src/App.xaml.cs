/*
 * Runs the app as one instance per controller folder. A named mutex picks the running instance,
 * and any later start signals a named event so that instance shows its window, then exits. The
 * first instance starts the fleet service, shows an error window if that fails, and otherwise
 * builds the main window and tray around it. Quit disposes the tray, then the service, then ends
 * the process.
 */
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using ObvaTro.Host;

namespace ObvaTro.App;

/// <summary>
/// Normal mode. A second start shows the already running window instead of opening another one. Closing the window
/// only hides it; the controller keeps running in the tray. The tray icon and the task-manager entry are one and the
/// same process.
/// </summary>
public partial class App : Application
{
    MainWindow? _window;
    Mutex? _single;
    EventWaitHandle? _show;
    Tray? _tray;
    FleetService? _service;

    public App() => InitializeComponent();

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        var discriminator = Environment.GetEnvironmentVariable("OBVATRO_CONTROLLER_DIR");
        // The suffix is the first 8 hex digits of the SHA-256 of the lowercased folder, so folders
        // differing only in case share one instance; an unset or empty variable gives "".
        var suffix = discriminator is { Length: > 0 } d
            ? "." + Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(d.ToLowerInvariant()))).Substring(0, 8)
            : "";
        _single = new Mutex(true, "ObvaTro.SingleInstance" + suffix, out var first);
        if (!first)
        {
            // If the first instance has not created the event yet, opening fails silently and this
            // start just exits.
            try { using var existing = EventWaitHandle.OpenExisting("ObvaTro.Show" + suffix); existing.Set(); } catch { }
            Environment.Exit(0);
            return;
        }
        _show = new EventWaitHandle(false, EventResetMode.AutoReset, "ObvaTro.Show" + suffix);

        var ui = DispatcherQueue.GetForCurrentThread();
        // Service callbacks are queued onto the UI thread's dispatcher.
        var (service, error) = await FleetService.StartAsync(work => ui.TryEnqueue(() => work()));
        if (service is null)
        {
            new Window { Title = "ObvaTro", Content = new Microsoft.UI.Xaml.Controls.TextBlock { Text = "ObvaTro could not start.\n\n" + error, Margin = new Thickness(24), TextWrapping = TextWrapping.WrapWholeWords } }.Activate();
            return;
        }
        _service = service;

        var settings = AppSettings.Load(service.Host.StateDir);
        _window = new MainWindow(service, settings, Quit);
        _tray = new Tray(() => _window.ShowFromOutside(), () => service.OpenControlPanel(), Quit);
        _window.Tray = _tray;
        if (!Environment.GetCommandLineArgs().Contains("--background"))
            _window.Activate();
        else
            _tray.ShowHint("ObvaTro is running in the background. Click the icon to open it.");

        var show = _show;
        var window = _window;
        // The event resets itself, so each signal wakes this thread once; as a background thread
        // it does not keep the process alive.
        new Thread(() => { while (show.WaitOne()) window.ShowFromOutside(); }) { IsBackground = true }.Start();
    }

    void Quit()
    {
        _tray?.Dispose();
        // Shutdown waits at most five seconds for the service, and errors are ignored so the
        // process always exits.
        try { _service?.DisposeAsync().AsTask().Wait(5000); } catch { }
        Environment.Exit(0);
    }
}
