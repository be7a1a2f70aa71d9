/*
 * Drives the main controller window on the UI thread. A 3-second dispatcher timer calls
 * FleetService.Tick, then UpdateSummary and RefreshThisPc, so the counts, the tray text and the
 * This PC tab follow the service's state. Every per-PC or fleet action opens a ContentDialog
 * through ShowAsync, which shows one dialog at a time using the _dialogOpen flag. The This PC tab
 * reads the agent's JSON status files and starts the agent executable elevated to pair, unpair or
 * install its service. The constructor hands AskToBeManagedAsync to the service, so incoming
 * pairing requests are answered in this window.
 */
using System.Diagnostics;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text.Json;
using ObvaTro.Core;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.ApplicationModel.DataTransfer;

namespace ObvaTro.App;

/// <summary>
/// The controller window ObvaTro opens by itself.
///
/// It speaks to every paired PC on its own (the service does that) and shows their numbers; a
/// button opens the ordinary control panel when someone wants to press buttons by hand.
/// </summary>
public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Set from outside after construction; every use goes through ?., so the window works without
    /// a tray. It receives the close hint and the tooltip text that UpdateSummary builds.
    /// </summary>
    public Tray? Tray { get; set; }

    /// <summary>
    /// Source of the PC list, the activity list, the online, warning and offline counts, and every
    /// remote action this window starts.
    /// </summary>
    private readonly FleetService _svc;
    /// <summary>
    /// RunInBackground decides what closing the window does, and HidePermanentNote hides the info
    /// bar; changes are written with Save into the service host's StateDir.
    /// </summary>
    private readonly AppSettings _settings;
    /// <summary>
    /// Called when the window closes and RunInBackground is off; the window never quits the program
    /// by any other route.
    /// </summary>
    private readonly Action _quit;
    /// <summary>
    /// Created on the UI thread's dispatcher queue, so its Tick handler may touch controls directly
    /// without marshalling.
    /// </summary>
    private readonly DispatcherQueueTimer _timer;
    /// <summary>
    /// Set only by ShowAsync while a dialog is open; other ShowAsync callers poll it every 150 ms
    /// and wait until it clears.
    /// </summary>
    private bool _dialogOpen;
    /// <summary>True while OnCheckAll runs, so the tick does not turn Check on again.</summary>
    private bool _checking;

    /// <summary>The agent beside this program: it does the pairing work with administrator rights (--pair, --unpair, --install-service).</summary>
    private static string AgentExe => Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.exe");

    /// <summary>What the agent's file says about THIS PC. It is in a folder anyone may read, so this program can show it without administrator rights, and cannot change it without them.</summary>
    private sealed record Managed(string Host, DateTimeOffset PairedAt, bool Service);

    /// <summary>
    /// Tries the machine-wide file first and the per-user file second, and returns the first one
    /// with a non-empty Host; Service records which of the two it came from. If both files name a
    /// host, the machine-wide one wins and Service is true. An unreadable file, malformed JSON or a
    /// file without Host falls through to the next path, and null comes back when neither file
    /// qualifies.
    /// </summary>
    private static Managed? ReadManaged()
    {
        string machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObvaTro", "agent.json");
        string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaTro", "agent.json");
        // The array order is the order of precedence, and the bool paired with each path becomes
        // the Service flag of the result.
        foreach ((string path, bool service) in new[] { (machine, true), (user, false) })
        {
            try
            {
                if (!File.Exists(path)) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(path));
                // A missing or JSON-null Host becomes the empty string, which the next check skips
                // like a missing file.
                string host = doc.RootElement.TryGetProperty("Host", out JsonElement h) ? h.GetString() ?? "" : "";
                if (host.Length == 0) continue;
                // PairedAt must parse as a date; anything else gives MinValue, which RefreshThisPc
                // reads as "unknown" and leaves out of its text.
                DateTimeOffset paired = doc.RootElement.TryGetProperty("PairedAt", out JsonElement p) && p.TryGetDateTimeOffset(out DateTimeOffset t) ? t : DateTimeOffset.MinValue;
                return new Managed(host, paired, service);
            }
            catch { /* an unreadable file is treated as none */ }
        }
        return null;
    }

    /// <summary>
    /// RefreshThisPc returns early while its view is hidden, so the view is refreshed here when it
    /// becomes visible. Otherwise it could show state up to one tick old. The Add button belongs
    /// only to the My PCs view.
    /// </summary>
    private void OnTabChanged(SelectorBar sender, SelectorBarSelectionChangedEventArgs args)
    {
        bool thisPc = sender.SelectedItem == TabThisPc;
        ThisPcView.Visibility = thisPc ? Visibility.Visible : Visibility.Collapsed;
        MyPcsView.Visibility = thisPc ? Visibility.Collapsed : Visibility.Visible;
        AddButton.Visibility = thisPc ? Visibility.Collapsed : Visibility.Visible;
        if (thisPc) RefreshThisPc();
    }

    /// <summary>Does THIS PC have a manager? The agent process says whether it is running, the file says who asked.</summary>
    private void RefreshThisPc()
    {
        // This keeps the 3-second tick from reading files and listing processes while the This PC
        // tab is not shown.
        if (ThisPcView.Visibility != Visibility.Visible) return;
        Managed? m = ReadManaged();
        // Counts as running if any process has the agent's name, or if the machine-wide file was
        // read. With Service true the dot turns green even when no process is found.
        bool running = Process.GetProcessesByName("ObvaTro-Agent").Length > 0 || (m?.Service ?? false);
        // Theme brushes are looked up on every call; the cast throws if a resource is not a
        // SolidColorBrush.
        SolidColorBrush onlineBrush = (SolidColorBrush)Application.Current.Resources["SystemFillColorSuccessBrush"];
        SolidColorBrush idleBrush = (SolidColorBrush)Application.Current.Resources["TextFillColorTertiaryBrush"];
        if (m == null)
        {
            ThisPcDot.Fill = idleBrush;
            ThisPcTitle.Text = "No other PC manages this PC";
            ThisPcSub.Text = "Nobody can see it or give it orders. That is how it should be unless you want it managed.";
            ThisPcExplain.Text = "Want a PC of yours to look after this one (check it, update a program, restart a service, read a log)? Press the button and paste the key from that PC.";
        }
        else
        {
            // Paired but not running keeps the grey dot, so only the title says the PC is paired.
            ThisPcDot.Fill = running ? onlineBrush : idleBrush;
            ThisPcTitle.Text = "Managed by " + m.Host;
            // The subtitle is built from up to three parts: the running state, the local pairing
            // day in "d MMM yyyy" form when PairedAt is known, and a service note when the
            // machine-wide file was used.
            ThisPcSub.Text = (running ? "Connected in the background" : "Paired, but not running right now")
                             + (m.PairedAt > DateTimeOffset.MinValue ? $" · since {m.PairedAt.LocalDateTime:d MMM yyyy}" : "")
                             + (m.Service ? " · runs as a Windows service" : "");
            ThisPcExplain.Text = m.Service
                ? "This PC answers even when nobody is signed in. You can stop it at any time."
                : "This PC answers while you are signed in to Windows. To make it answer all the time, even after a restart with nobody signed in, keep it running in the background.";
        }
        // The pair button stays available when already paired, so a new key can replace the
        // current manager.
        ThisPcPairButton.Content = m == null ? "Let another PC manage this one…" : "Pair with another PC…";
        // Service setup is offered only for a per-user pairing; once the machine-wide file exists
        // it is hidden.
        ThisPcServiceButton.Visibility = m != null && !m.Service ? Visibility.Visible : Visibility.Collapsed;
        // Stop is shown for any pairing, whether per-user or service.
        ThisPcStopButton.Visibility = m != null ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Starts the agent with the given work. --pair, --unpair and --install-service need administrator rights, hence the Windows question; reading the status never does.</summary>
    private async Task<(bool ok, int exit)> RunHelperAsync(string arguments)
    {
        // A missing helper is reported here and returned as (false, -1). The callers test started
        // false with exit below zero and then stay silent, so the user sees only one message.
        if (!File.Exists(AgentExe))
        {
            await Say("The helper file is missing", "ObvaTro-Agent.exe should be in the same folder as ObvaTro.exe. Unzip the whole ObvaTro download again and keep its files together.");
            // -1, unlike a declined prompt (0): the callers say nothing more.
            return (false, -1);
        }
        try
        {
            // The "runas" verb raises the Windows elevation prompt, and it only takes effect with
            // UseShellExecute on. The working directory is the program folder, so the helper finds
            // its neighbours.
            ProcessStartInfo psi = new(AgentExe, arguments)
            {
                UseShellExecute = true,
                Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            using Process p = Process.Start(psi)!;
            // Any argument string that starts with --pair returns at once without waiting.
            // OnThisPcPair then polls the result file instead of reading an exit code.
            if (arguments.StartsWith("--pair", StringComparison.Ordinal))
                return (true, 0); // says its answer in the file given with --result, not through an exit code
            // For --unpair and --install-service the call waits for the helper to exit; callers
            // treat exit code 0 as success.
            await p.WaitForExitAsync();
            return (true, p.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            // Process.Start throws Win32Exception when the elevation prompt is cancelled. This
            // maps it to (false, 0), which callers report as "not approved".
            return (false, 0); // the administrator question was declined
        }
    }

    /// <summary>
    /// Runs as an async void click handler. It collects a key, checks it locally, starts the
    /// elevated helper with the key and a temp result path, polls that file for about 30 seconds,
    /// refreshes the tab and then reports the outcome.
    /// </summary>
    private async void OnThisPcPair(object sender, RoutedEventArgs e)
    {
        // The box is multi-line so that a key which wrapped when copied can be pasted whole; the
        // whitespace is stripped after the dialog closes.
        TextBox box = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 90, MinWidth = 480, PlaceholderText = "Paste the key here" };
        ContentDialog dialog = new()
        {
            Title = "Let another PC manage this one",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = "On the PC that will manage this one: open ObvaTro, press Add a PC, and copy the key it shows (under “Or a pairing key”). The key works once and for 10 minutes.", TextWrapping = TextWrapping.Wrap },
                    box,
                },
            },
            PrimaryButtonText = "Pair",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel or dismiss leaves everything unchanged and starts no helper.
        if (await ShowAsync(dialog) != ContentDialogResult.Primary) return;

        // Removes every run of whitespace, including the line breaks of a wrapped paste, before
        // the key is parsed.
        string key = System.Text.RegularExpressions.Regex.Replace(box.Text, @"\s+", ""); // spaces inside a key do no harm
        // Unpack gives null for text that is not a key. The cleaned string, not the parsed object,
        // is what goes to the helper.
        PairingKey? parsed = PairingKey.Unpack(key);
        // the key goes onto the helper's command line, so quotes and backslashes could change its arguments
        if (parsed == null || key.IndexOfAny(new[] { '"', '\\' }) >= 0) { await Say("That is not a pairing key", "Copy the whole key from Add a PC on the other PC and paste it again."); return; }
        // Expiry is checked here, before the elevation prompt, so nobody approves administrator
        // rights for a key that can no longer work.
        if (parsed.Expired) { await Say("That key has expired", "A key works for 10 minutes. Press Add a PC on the other PC to get a new one."); return; }

        // A GUID in "N" form (32 hex digits, no hyphens) gives each attempt its own result file in
        // the temp folder, so two attempts never read each other's answer.
        string resultFile = Path.Combine(Path.GetTempPath(), "obvatro-pair-" + Guid.NewGuid().ToString("N") + ".txt");
        (bool started, int exit) = await RunHelperAsync($"--pair \"{key}\" --result \"{resultFile}\"");
        // Helper missing: its message was already shown by RunHelperAsync.
        if (!started && exit < 0) return;
        if (!started)
        {
            await Say("Nothing was changed", "Windows' administrator question was not approved, so this PC was not paired.");
            return;
        }
        string? answer = null;
        // 60 rounds of 500 ms make about 30 seconds, the time the "No answer yet" message names.
        // The loop stops at the first successful read.
        for (int i = 0; i < 60 && answer == null; i++)
        {
            await Task.Delay(500);
            // The file can exist while the helper still holds it open; an IOException simply moves
            // on to the next round.
            try { if (File.Exists(resultFile)) answer = File.ReadAllText(resultFile).Trim(); }
            catch (IOException) { /* the helper is still writing it */ }
        }
        // A failed delete is ignored; the file stays in the temp folder.
        try { File.Delete(resultFile); } catch { }
        // The refresh runs before any message, so the tab already shows the new state behind the
        // dialog.
        RefreshThisPc();
        // Only the exact text "OK" after trimming counts as success. Any other text is the
        // helper's own error and is shown as it is; null means no file appeared in time.
        if (answer == "OK")
            await Say("Paired", "This PC is now managed from " + parsed.Host + ". It shows as online there in a few seconds.");
        else if (answer != null)
            await Say("Pairing did not work", answer + "\n\nThe key works once and for 10 minutes: if it was used or is old, press Add a PC on the other PC to get a new one. The other PC must also be on and allow ObvaTro in its Windows firewall.");
        else
            await Say("No answer yet", "The helper did not report back within 30 seconds. Check this tab in a moment; if it still does not say “Managed by”, the log is in %APPDATA%\\ObvaTro\\agent.log.");
    }

    /// <summary>
    /// Asks first, then runs the helper with --install-service, which waits for its exit code. A
    /// non-zero code is shown to the user.
    /// </summary>
    private async void OnThisPcService(object sender, RoutedEventArgs e)
    {
        if (!await Ask("Keep it running in the background?",
            "This PC then answers all the time, also after a restart and when nobody is signed in. It runs as a Windows service named ObvaTroAgent. Windows asks for an administrator's approval.", "Do it"))
            return;
        (bool started, int exit) = await RunHelperAsync("--install-service");
        // Refreshes whatever the outcome, since the helper may have changed the status files even
        // on failure.
        RefreshThisPc();
        // Helper missing: already reported, so nothing more is said.
        if (!started && exit < 0) return;
        if (!started) await Say("Nothing was changed", "Windows' administrator question was not approved.");
        else if (exit != 0) await Say("It did not work", "The service could not be set up (code " + exit + "). The helper's log is in %APPDATA%\\ObvaTro\\agent.log.");
    }

    /// <summary>
    /// Reads the file again instead of trusting the tab, because the pairing may have ended since
    /// the last tick. If it is gone, only the view is refreshed.
    /// </summary>
    private async void OnThisPcStop(object sender, RoutedEventArgs e)
    {
        // The host name read here is the one the confirmation question names.
        Managed? m = ReadManaged();
        if (m == null) { RefreshThisPc(); return; }
        if (!await Ask("Stop being managed by " + m.Host + "?",
            "That PC can no longer see this one or give it orders. Nothing on this PC is deleted. To be managed again, pair with a new key. Windows asks for an administrator's approval.", "Stop being managed"))
            return;
        (bool started, int exit) = await RunHelperAsync("--unpair");
        // As with the other helper calls, the refresh comes before the result message.
        RefreshThisPc();
        // Helper missing: already reported.
        if (!started && exit < 0) return;
        if (!started) await Say("Nothing was changed", "Windows' administrator question was not approved.");
        else if (exit != 0) await Say("It did not fully work", "The helper reported code " + exit + ". Check this tab again; if it still says managed, use the ObvaTro icon of the helper in the tray.");
    }

    /// <summary>
    /// The fields are set before InitializeComponent and the event hooks, because the handlers
    /// below read them.
    /// </summary>
    public MainWindow(FleetService service, AppSettings settings, Action quit)
    {
        _svc = service;
        _settings = settings;
        _quit = quit;
        InitializeComponent();
        // Fixed starting size of 1040 by 780.
        AppWindow.Resize(new Windows.Graphics.SizeInt32(1040, 780));
        // A missing or unreadable icon file leaves the default icon, with no error shown.
        try { AppWindow.SetIcon(Path.Combine(AppContext.BaseDirectory, "Assets", "fleet.ico")); } catch { }

        // Both lists are bound straight to the service's collections, so changes there show
        // without copying.
        PcList.ItemsSource = _svc.Pcs;
        ActivityList.ItemsSource = _svc.Activity;
        // When the service has no control panel, the button that opens it stays disabled for the
        // life of the window.
        PanelButton.IsEnabled = _svc.HasPanel;

        // With RunInBackground on, the close is cancelled and the window is only hidden. The same
        // window object remains for ShowFromOutside and the tray to show again. With it off, _quit
        // runs.
        AppWindow.Closing += (_, e) =>
        {
            if (_settings.RunInBackground)
            {
                // Closing the window leaves the PCs managed: the tray icon brings it back.
                e.Cancel = true;
                AppWindow.Hide();
                Tray?.ShowHint("ObvaTro keeps running here. Click the icon to open it.");
            }
            else _quit();
        };

        // Adding or removing a PC updates the counts at once, without waiting for the next tick.
        _svc.Pcs.CollectionChanged += (_, _) => UpdateSummary();
        // Incoming requests from another PC to manage this one are answered by the dialog in
        // AskToBeManagedAsync.
        _svc.AskToBeManaged = AskToBeManagedAsync;

        // The constructor runs on the UI thread, so the timer's ticks also arrive there.
        _timer = DispatcherQueue.GetForCurrentThread().CreateTimer();
        _timer.Interval = TimeSpan.FromSeconds(3);
        _timer.Tick += (_, _) =>
        {
            // Tick runs first so that UpdateSummary reads fresh counts.
            _svc.Tick();
            UpdateSummary();
            RefreshThisPc(); // somebody may pair or leave at any time
        };
        _timer.Start();
        // One tick right away, so the first numbers appear without the 3-second wait.
        _svc.Tick();
        UpdateSummary();
        // Sets the account button text from the current link state.
        ShowAccountButton();
    }

    /// <summary>Bring the window forward (a second launch of the program calls this).</summary>
    public void ShowFromOutside() => DispatcherQueue.TryEnqueue(() => { AppWindow.Show(); Activate(); });

    /// <summary>
    /// Recomputes every summary control, button state and the tray text from the service's counts.
    /// Example: 5 PCs, 3 online, 1 warning, 2 offline gives "3 of 5 PCs are online.", "3 / 5", 3
    /// needing attention and "offline or running low".
    /// </summary>
    private void UpdateSummary()
    {
        // Read once, so every text below uses the same numbers.
        int on = _svc.OnlineCount;
        int all = _svc.Pcs.Count;
        // The number needing attention is the warning count plus the offline count.
        int needs = _svc.WarningCount + _svc.OfflineCount;
        // The empty case is tested first, so "All 0 PCs" can never appear; a single PC gets its
        // own wording.
        SummaryText.Text =
            all == 0 ? "Not managing any PC yet."
            : on == all ? (all == 1 ? "Your PC is online." : $"All {all} PCs are online.")
            : $"{on} of {all} PCs are online.";
        // A dash stands in for numbers when there is no PC.
        OnlineBig.Text = all == 0 ? "–" : $"{on} / {all}";
        AttentionBig.Text = all == 0 ? "–" : needs.ToString();
        // Names only the kinds that are present: both, offline only, or low resources only.
        AttentionText.Text = needs == 0 ? "nothing needs attention"
            : _svc.OfflineCount > 0 && _svc.WarningCount > 0 ? "offline or running low"
            : _svc.OfflineCount > 0 ? "offline" : "running low on disk or memory";
        // The first entry of Activity is shown as the latest activity.
        if (_svc.Activity.Count > 0)
        {
            LastBig.Text = _svc.Activity[0].When;
            LastText.Text = _svc.Activity[0].Text;
        }
        else { LastBig.Text = "–"; LastText.Text = "no activity yet"; }
        NoActivity.Visibility = _svc.Activity.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The note shows only with at least one PC, in a copy that is not installed, and until the
        // user has dismissed it.
        PermanentBar.IsOpen = all > 0 && !Capabilities.IsInstalled && !_settings.HidePermanentNote;
        EmptyBox.Visibility = all == 0 ? Visibility.Visible : Visibility.Collapsed;
        // Both fleet actions need at least one online PC. Check also stays off while OnCheckAll
        // runs, and this re-enables it after.
        CheckButton.IsEnabled = on > 0 && !_checking;
        // Update needs only one online PC; unlike Check, it is not held off during a check.
        UpdateButton.IsEnabled = on > 0;
        // The tray tooltip repeats the online count.
        Tray?.SetText(all == 0 ? "ObvaTro - no PC yet" : $"ObvaTro - {on} of {all} PCs online");
    }

    private void OnOpenPanel(object sender, RoutedEventArgs e) => _svc.OpenControlPanel();

    /// <summary>
    /// Only a click on the close button persists the dismissal. A close by code, such as
    /// UpdateSummary setting IsOpen false, leaves the setting alone.
    /// </summary>
    private void OnPermanentBarClosed(InfoBar sender, InfoBarClosedEventArgs args)
    {
        if (args.Reason == InfoBarCloseReason.CloseButton)
        {
            _settings.HidePermanentNote = true;
            // Saved at once, so the note stays hidden after a restart.
            _settings.Save(_svc.Host.StateDir);
        }
    }

    /// <summary>Shows a dialog, queueing behind one already open (a dialog beside another one gets refused by Windows).</summary>
    private async Task<ContentDialogResult> ShowAsync(ContentDialog dialog)
    {
        while (_dialogOpen) await Task.Delay(150);
        // There is no await between the loop's last test and this line. On the UI thread no other
        // handler can slip in between, so two callers cannot both pass the wait.
        _dialogOpen = true;
        try
        {
            // A ContentDialog in a desktop WinUI window needs the XamlRoot of the content it
            // belongs to before it can be shown.
            dialog.XamlRoot = Content.XamlRoot;
            return await dialog.ShowAsync();
        }
        finally { _dialogOpen = false; }
    }

    /// <summary>
    /// Information dialog with a single OK button; it is queued behind any open dialog like every
    /// other one.
    /// </summary>
    private Task Say(string title, string text) => ShowAsync(new ContentDialog
    {
        Title = title,
        Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
        CloseButtonText = "OK",
    });

    /// <summary>
    /// True only for the primary button. The default button is Cancel, so pressing Enter does not
    /// confirm a change.
    /// </summary>
    private async Task<bool> Ask(string title, string text, string yes) =>
        await ShowAsync(new ContentDialog
        {
            Title = title,
            Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap },
            PrimaryButtonText = yes,
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Close,
        }) == ContentDialogResult.Primary;

    // ---- per-PC actions --------------------------------------------------

    private static PcViewModel? PcOf(object sender) => (sender as FrameworkElement)?.DataContext as PcViewModel;

    /// <summary>
    /// Uses a monospaced font without wrapping, so log lines keep their columns and scroll
    /// sideways; the default height is 320.
    /// </summary>
    private static TextBox ReadOnlyBox(string text, double height = 320) => new()
    {
        Text = text,
        IsReadOnly = true,
        AcceptsReturn = true,
        TextWrapping = TextWrapping.NoWrap,
        Height = height,
        MinWidth = 560,
        FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas"),
    };

    /// <summary>
    /// Limits a dialog body to 420 high, with a vertical scroll bar when needed.
    /// </summary>
    private static ScrollViewer Scrolling(UIElement child) => new() { Content = child, MaxHeight = 420, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };

    /// <summary>
    /// The button is disabled and _checking is set, so a timer tick's UpdateSummary cannot
    /// re-enable Check mid-run. The finally clears the flag and recomputes the buttons even if the
    /// check throws.
    /// </summary>
    private async void OnCheckAll(object sender, RoutedEventArgs e)
    {
        CheckButton.IsEnabled = false;
        _checking = true;
        try
        {
            var results = await _svc.CheckAllAsync();
            // One line per PC: a tick or a cross, the name, and the reason only for a PC that
            // failed.
            IEnumerable<string> lines = results.Select(r => (r.Ok ? "✓  " : "✗  ") + r.Pc.Name + "   " + (r.Ok ? "answers" : "did not answer: " + r.Info));
            // The title says "All" only when every result is Ok, and for an empty result list too.
            await Say(results.All(r => r.Ok) ? "All your PCs answer" : "Some PCs did not answer", string.Join("\n", lines));
        }
        finally { _checking = false; UpdateSummary(); }
    }

    /// <summary>
    /// PcOf takes the PcViewModel from the DataContext of the button in the list row. A sender
    /// without one ends the handler quietly.
    /// </summary>
    private async void OnPcCheck(object sender, RoutedEventArgs e)
    {
        if (PcOf(sender) is not PcViewModel pc) return;
        FleetResult r = await _svc.PingAsync(pc);
        // On success, "pong from " is removed and only the text before the first ';' is kept. For
        // an output of "pong from Desk;x" the line reads "Answers. Desk".
        pc.LastResult = r.Ok ? "Answers. " + r.Output.Replace("pong from ", "").Split(';')[0] : "No answer: " + r.Output;
    }

    /// <summary>
    /// The dialog opens at once while the service list loads in the background. Restart stays
    /// disabled until a row is selected, and the chosen service's Name is what gets restarted.
    /// </summary>
    private async void OnPcRestart(object sender, RoutedEventArgs e)
    {
        if (PcOf(sender) is not PcViewModel pc) return;
        TextBox search = new() { PlaceholderText = "Type to find a service, for example Spooler", MinWidth = 520 };
        ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Height = 280 };
        TextBlock status = new() { Text = "Asking " + pc.Name + " for its services…", Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
        // Empty until loading finishes; it is then replaced whole on the UI thread, and Filter
        // reads it.
        List<ServiceInfo> all = new();
        ContentDialog dialog = new()
        {
            Title = "Restart a service on " + pc.Name,
            Content = new StackPanel { Spacing = 8, Children = { search, status, list } },
            PrimaryButtonText = "Restart it",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary,
        };
        // Keeps the services whose display or short name contains the query, ignoring case, or all
        // of them for an empty query. The short name is appended unless it already appears in
        // brackets. Example: "Print Spooler", "Spooler", "Running" gives "Print Spooler
        // (Spooler)   · Running".
        void Filter()
        {
            string q = search.Text.Trim();
            list.ItemsSource = all.Where(s => q.Length == 0 || s.Display.Contains(q, StringComparison.OrdinalIgnoreCase)
                    || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase))
                .Select(s => new ListItem(s.Name, (s.Display.Contains("(" + s.Name + ")") ? s.Display : s.Display + "   (" + s.Name + ")") + "   · " + s.Status))
                .ToList();
        }
        // Filters on every keystroke.
        search.TextChanged += (_, _) => Filter();
        // Any change of selection, including the clear caused by a new filter, updates the Restart
        // button.
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;
        // The list shows Label, while Name stays on the item for the restart call.
        list.DisplayMemberPath = nameof(ListItem.Label);
        // Runs on the thread pool, so the request does not hold the UI thread. Controls are
        // touched only inside TryEnqueue, and an error replaces the status line instead of closing
        // the dialog.
        _ = Task.Run(async () =>
        {
            try
            {
                List<ServiceInfo> found = await _svc.ListServicesAsync(pc);
                DispatcherQueue.TryEnqueue(() => { all = found; status.Text = $"{found.Count} services on {pc.Name}"; Filter(); });
            }
            catch (Exception ex) { DispatcherQueue.TryEnqueue(() => status.Text = ex.Message); }
        });
        // Cancel, or a Restart with no item still selected, ends here without contacting the PC.
        if (await ShowAsync(dialog) != ContentDialogResult.Primary || list.SelectedItem is not ListItem chosen) return;
        FleetResult r = await _svc.RestartServiceAsync(pc, chosen.Name);
        // The outcome is kept on the PC's row rather than shown in a dialog.
        pc.LastResult = r.Ok ? "\"" + chosen.Name + "\" was restarted." : "Could not restart \"" + chosen.Name + "\": " + r.Output;
    }

    /// <summary>
    /// Offers two preset paths and a custom one, reads the file through the service, shows the
    /// output in a dialog with a Copy button, and records the outcome on the row.
    /// </summary>
    private async void OnPcLog(object sender, RoutedEventArgs e)
    {
        if (PcOf(sender) is not PcViewModel pc) return;
        ComboBox presets = new() { MinWidth = 520, SelectedIndex = 0 };
        // The Tag holds the path that is sent. An empty Tag marks the custom entry.
        presets.Items.Add(new ComboBoxItem { Content = "What ObvaTro did on that PC (its log)", Tag = @"C:\ProgramData\ObvaTro\agent.log" });
        // The environment variable in this path is sent as written; this window does not expand
        // it.
        presets.Items.Add(new ComboBoxItem { Content = "The log of a PC that does not run as a service", Tag = @"%APPDATA%\ObvaTro\agent.log" });
        presets.Items.Add(new ComboBoxItem { Content = "Another file (type its path)…", Tag = "" });
        TextBox custom = new() { PlaceholderText = "For example C:\\Program Files\\MyApp\\logs\\app.log", MinWidth = 520, Visibility = Visibility.Collapsed };
        // The custom path box is visible only while the entry with the empty Tag is selected.
        presets.SelectionChanged += (_, _) => custom.Visibility = (presets.SelectedItem as ComboBoxItem)?.Tag as string == "" ? Visibility.Visible : Visibility.Collapsed;
        ContentDialog dialog = new()
        {
            Title = "Read a log on " + pc.Name,
            Content = new StackPanel { Spacing = 10, Children = { new TextBlock { Text = "Only the last part of the file is read, and nothing on the PC is changed.", TextWrapping = TextWrapping.Wrap }, presets, custom } },
            PrimaryButtonText = "Read it",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        if (await ShowAsync(dialog) != ContentDialogResult.Primary) return;
        string? path = (presets.SelectedItem as ComboBoxItem)?.Tag as string;
        // An empty Tag means the custom entry, so the typed path is used.
        if (string.IsNullOrEmpty(path)) path = custom.Text.Trim();
        // Nothing typed means nothing is read and no message is shown.
        if (path.Length == 0) return;
        FleetResult result = await _svc.ReadFileAsync(pc, path);
        // The output is shown whether or not the read succeeded; on failure it holds the error
        // text.
        TextBox box = ReadOnlyBox(result.Output, 320);
        ContentDialog shown = new()
        {
            Title = result.Ok ? path : "Could not read it",
            Content = new StackPanel
            {
                Children =
                {
                    box,
                    new Button { Content = "Copy", Margin = new Microsoft.UI.Xaml.Thickness(0, 8, 0, 0) },
                },
            },
            CloseButtonText = "Close",
        };
        ((Button)((StackPanel)shown.Content).Children[1]).Click += (_, _) =>
        {
            DataPackage pack = new(); pack.SetText(result.Output); Clipboard.SetContent(pack);
        };
        await ShowAsync(shown);
        // The row's note is set only after the dialog closes.
        pc.LastResult = result.Ok ? "Read " + path + "." : "Could not read " + path + ": " + result.Output;
    }

    /// <summary>
    /// Preselects every PC that is online at the moment of the click.
    /// </summary>
    private void OnUpdateProgram(object sender, RoutedEventArgs e) =>
        _ = UpdateAsync(_svc.Pcs.Where(p => p.Online).ToList());

    /// <summary>
    /// Preselects only the PC of the row that was clicked.
    /// </summary>
    private void OnPcUpdate(object sender, RoutedEventArgs e)
    {
        if (PcOf(sender) is PcViewModel pc)
            _ = UpdateAsync(new List<PcViewModel> { pc });
    }

    /// <summary>
    /// Builds a checkbox for each online PC and a file picker. Once a file and at least one box are
    /// chosen it sends, shows a progress dialog with each PC's latest line, then writes every PC's
    /// outcome to its row and a summary dialog.
    /// </summary>
    private async Task UpdateAsync(List<PcViewModel> preselected)
    {
        TextBlock fileText = new() { Text = "No file chosen yet.", Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"] };
        string? file = null;
        Button pick = new() { Content = "Choose the installer (.exe)…" };
        List<(CheckBox box, PcViewModel pc)> checks = new();
        StackPanel pcsPanel = new() { Spacing = 4 };
        // Only PCs online while the dialog is built get a box; a preselected PC that is offline is
        // left out.
        foreach (PcViewModel p in _svc.Pcs.Where(p => p.Online))
        {
            CheckBox box = new() { Content = p.Name, IsChecked = preselected.Contains(p) };
            checks.Add((box, p));
            pcsPanel.Children.Add(box);
        }
        TextBox switches = new() { PlaceholderText = "Usually nothing. For a silent install often /S or /quiet", MinWidth = 480 };
        Expander advanced = new() { Header = "Options for the installer (most people leave this empty)", Content = switches, HorizontalAlignment = HorizontalAlignment.Stretch };
        ContentDialog dialog = new()
        {
            Title = "Update a program",
            PrimaryButtonText = "Send and run",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary,
            Content = Scrolling(new StackPanel
            {
                Spacing = 12,
                MinWidth = 520,
                Children =
                {
                    new TextBlock { Text = "Choose the installer of the new version. It is sent to the PCs you tick, checked there that it arrived unchanged, and run. You see here whether it worked on each PC.", TextWrapping = TextWrapping.Wrap },
                    pick,
                    fileText,
                    new TextBlock { Text = "Which PCs?", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    pcsPanel,
                    advanced,
                },
            }),
        };
        // Send is enabled only with a chosen file and at least one ticked box.
        void Recheck() => dialog.IsPrimaryButtonEnabled = file != null && checks.Any(c => c.box.IsChecked == true);
        foreach ((CheckBox box, PcViewModel pc) in checks)
        {
            box.Checked += (_, _) => Recheck();
            box.Unchecked += (_, _) => Recheck();
        }
        pick.Click += async (_, _) =>
        {
            Windows.Storage.Pickers.FileOpenPicker picker = new() { FileTypeFilter = { ".exe" } };
            // In a desktop WinUI app the picker must be tied to the window handle before it can
            // open.
            WinRT.Interop.InitializeWithWindow.Initialize(picker, WinRT.Interop.WindowNative.GetWindowHandle(this));
            Windows.Storage.StorageFile? chosen = await picker.PickSingleFileAsync();
            // Cancelling the picker keeps any file chosen earlier.
            if (chosen == null) return;
            file = chosen.Path;
            // The size is shown in decimal megabytes with at most one decimal: 12,345,678 bytes
            // shows as 12.3 MB, and 5,000,000 as 5 MB.
            fileText.Text = $"{chosen.Name}  ({new FileInfo(chosen.Path).Length / 1_000_000.0:0.#} MB)";
            Recheck();
        };
        // Checked after the dialog is built but before it is shown, so with no PC online the user
        // gets a message instead of an empty list.
        if (_svc.OnlineCount == 0)
        {
            await Say("No PC is online", "None of your PCs is answering right now.");
            return;
        }
        // The file test guards the case where Send was somehow pressed without a file.
        if (await ShowAsync(dialog) != ContentDialogResult.Primary || file == null) return;
        // The ticked boxes are read after the dialog closes, so only the final state counts.
        List<PcViewModel> chosenPcs = checks.Where(c => c.box.IsChecked == true).Select(c => c.pc).ToList();

        // The latest progress line of each PC, so the user sees the work going on.
        TextBlock progressText = new() { TextWrapping = TextWrapping.Wrap };
        // Keyed by the text before the first ": ", so each PC keeps only its newest line. "PC1:
        // sending" followed by "PC1: checking" leaves one line for PC1.
        Dictionary<string, string> progressLines = new();
        void ShowProgress(string line)
        {
            int name = line.IndexOf(": ", StringComparison.Ordinal);
            // A line without ": ", or one that starts with it, has no name and is ignored.
            if (name <= 0) return;
            progressLines[line[..name]] = line;
            progressText.Text = string.Join("\n", progressLines.Values);
        }
        ContentDialog working = new()
        {
            Title = "Sending…",
            Content = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new ProgressBar { IsIndeterminate = true, MinWidth = 420 },
                    new TextBlock { Text = $"{System.IO.Path.GetFileName(file)} is going to {chosenPcs.Count} PC(s). A big file takes a while: each PC asks for it piece by piece." },
                    progressText,
                },
            },
        };
        // Progress captures the UI thread's context when it is created here, so ShowProgress runs
        // on the UI thread wherever the service reports from.
        var progress = new Progress<string>(ShowProgress);
        // While this dialog is open, _dialogOpen is set, so other dialogs, an incoming pairing
        // request included, wait. Hide completes its ShowAsync, and the flag is released before
        // the result dialog.
        _ = ShowAsync(working); // deliberately not awaited: it is hidden when the work is done
        List<(PcViewModel pc, FleetResult result)> results;
        // On an exception the progress dialog is hidden first; otherwise the error message would
        // queue behind it forever.
        try { results = await _svc.RunFileAsync(chosenPcs, file, switches.Text, progress); }
        catch (Exception ex) { working.Hide(); await Say("Could not send the file", ex.Message); return; }
        working.Hide();
        foreach ((PcViewModel pc, FleetResult result) in results)
            pc.LastResult = (result.Ok ? "Updated: " : "Not done: ") + Shorten(result.Output, 160);
        IEnumerable<string> lines = results.Select(r => (r.result.Ok ? "✓  " : "✗  ") + r.pc.Name + "\n      " + Shorten(r.result.Output, 320));
        await Say(results.All(r => r.result.Ok) ? "Done on every PC" : "Not every PC finished", string.Join("\n\n", lines));
    }

    /// <summary>Output is cut before it is shown: a PC reports its whole dialog text, a dialog need not be read to the end,
    /// but it must fit on the screen and must not be one unreadable line.</summary>
    private static string Shorten(string text, int max = 160)
    {
        // Carriage returns and line feeds become spaces, so "a\r\nb" turns into "a  b". Longer
        // text is cut to max characters plus "…", so the result can be one character longer than
        // max.
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        return text.Length > max ? text[..max] + "…" : text;
    }

    /// <summary>
    /// The service forgets the PC only after the user confirms; the summary is recomputed either
    /// way.
    /// </summary>
    private async void OnPcRemove(object sender, RoutedEventArgs e)
    {
        if (PcOf(sender) is not PcViewModel pc) return;
        if (await Ask("Remove " + pc.Name + "?",
            "It disappears from this list and will not take orders from this controller any more. To manage it again, pair it again with Add a PC. Nothing on that PC is deleted; to stop it for good, use its tray icon there."
        , "Remove"))
            _svc.Forget(pc);
        UpdateSummary();
    }

    // ---- add a PC --------------------------------------------------------

    private async void OnAddPc(object sender, RoutedEventArgs e)
    {
        // The search starts at once and the dialog stays usable while it runs. Pair is enabled by
        // a selection, and the secondary button switches to the key and invite dialog.
        TextBlock status = new() { Text = "Looking for PCs on your network…", TextWrapping = TextWrapping.Wrap };
        ListView list = new() { SelectionMode = ListViewSelectionMode.Single, Height = 220, DisplayMemberPath = nameof(FoundItem.Label) };
        Button again = new() { Content = "Look again" };
        ContentDialog dialog = new()
        {
            Title = "Add a PC",
            PrimaryButtonText = "Pair",
            SecondaryButtonText = "Send an invite link or a key",
            CloseButtonText = "Cancel",
            IsPrimaryButtonEnabled = false,
            DefaultButton = ContentDialogButton.Primary,
            Content = new StackPanel
            {
                Spacing = 10,
                MinWidth = 520,
                Children =
                {
                    new TextBlock { Text = "Open ObvaTro on the PC you want to add. It shows up here; choose it and press Pair.", TextWrapping = TextWrapping.Wrap },
                    status,
                    list,
                    again,
                },
            },
        };
        list.SelectionChanged += (_, _) => dialog.IsPrimaryButtonEnabled = list.SelectedItem != null;
        // Disables Look again while a search runs and fills the list from the results. With
        // exactly one PC found it is selected, so Pair can be pressed at once. An error shows in
        // the status line and keeps the dialog open.
        async Task Look()
        {
            again.IsEnabled = false;
            status.Text = "Looking for PCs on your network…";
            try
            {
                var found = await _svc.FindPcsAsync();
                // The label drops "Microsoft " from the OS name to keep rows short.
                list.ItemsSource = found.Select(p => new FoundItem(p, p.Name + "    " + p.Os.Replace("Microsoft ", ""))).ToList();
                status.Text = found.Count == 0
                    ? "No PC found. Open ObvaTro on the other PC (same network), then press Look again. If Windows asked there whether ObvaTro may use the network, it must be allowed."
                    : found.Count == 1 ? "1 PC found:" : $"{found.Count} PCs found:";
                if (found.Count == 1) list.SelectedIndex = 0;
            }
            catch (Exception ex) { status.Text = "Could not look on the network: " + ex.Message; }
            finally { again.IsEnabled = true; }
        }
        again.Click += async (_, _) => await Look();
        // Not awaited, so the dialog opens while the first search is still running.
        _ = Look();
        ContentDialogResult choice = await ShowAsync(dialog);
        // The key dialog opens only after this one has closed, because ShowAsync shows one dialog
        // at a time.
        if (choice == ContentDialogResult.Secondary) { await ShowPairingKeyAsync(); return; }
        // Cancel, or Pair without a selection, ends here.
        if (choice != ContentDialogResult.Primary || list.SelectedItem is not FoundItem found) return;
        await PairAsync(found.Pc);
    }

    /// <summary>
    /// Shows the confirmation code while the service pairs with the found PC. Closing the dialog
    /// cancels the attempt through the token. After the dialog has closed, a message reports the
    /// outcome; a cancellation shows none.
    /// </summary>
    private async Task PairAsync(FoundPc pc)
    {
        TextBlock code = new() { FontSize = 40, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center };
        // Cancelled from two places: when the dialog closes, and in the finally once pairing ends.
        // The later call may find it already disposed.
        using var cancel = new CancellationTokenSource();
        ContentDialog waiting = new()
        {
            Title = "Pairing with " + pc.Name,
            CloseButtonText = "Cancel",
            Content = new StackPanel
            {
                Spacing = 12,
                MinWidth = 460,
                Children =
                {
                    new TextBlock { Text = pc.Name + " now asks whether this PC may manage it. Check that it shows this code, then press Allow there:", TextWrapping = TextWrapping.Wrap },
                    code,
                    new TextBlock { Text = "If the code there is different, press Decline there: something else answered.", TextWrapping = TextWrapping.Wrap, FontSize = 12 },
                    new ProgressBar { IsIndeterminate = true },
                },
            },
        };
        // Not awaited yet: the dialog stays open while pairing runs below.
        Task<ContentDialogResult> shown = ShowAsync(waiting);
        // When the user closes the dialog, the continuation cancels pairing. It runs on the thread
        // pool and may fire after the using block has disposed the source, hence the catch.
        shown.ContinueWith(_ => { try { cancel.Cancel(); } catch (ObjectDisposedException) { } }, TaskScheduler.Default);
        string? problem;
        // The service calls back with the code to show. Any exception becomes the problem text
        // shown afterwards.
        try { problem = await _svc.PairAsync(pc, c => code.Text = c, cancel.Token); }
        catch (Exception ex) { problem = ex.Message; }
        finally { cancel.Cancel(); }
        // Pairing ended on its own with the dialog still open, so it is closed here.
        if (!shown.IsCompleted) waiting.Hide();
        // Waits for the dialog to finish, so _dialogOpen is clear before the result message.
        await shown;
        // This exact text is treated as cancellation, and no message is shown.
        if (problem == "Cancelled.") return;
        if (problem == null) await Say(pc.Name + " is paired", pc.Name + " is now in your list. It keeps running in the background there, also when nobody is signed in.");
        else await Say(pc.Name + " was not paired", problem);
        // The new PC changes the counts, so the summary is rebuilt.
        UpdateSummary();
    }

    /// <summary>Called when a PC asks to manage THIS one: the answer must come from someone sitting in front of this PC.</summary>
    private async Task<bool> AskToBeManagedAsync(PairRequest request)
    {
        // Brings the window forward first, since the answer comes from a dialog in it.
        ShowFromOutside(); // the person must be able to see what they are about to allow
        // The text spells out what allowing grants; the large code above it is what the user
        // compares with the other screen.
        string consequence = $"{request.From} wants to manage this PC.\n\nCheck that {request.From} shows the same code. If it does not, press Decline.\n\n" +
            $"If you allow it, {request.From} can see this PC's numbers, restart its services, read its files and run installers on it. Windows asks for an administrator's approval once. " +
            $"You can stop it at any time with the ObvaTro icon in this PC's tray.";
        // True only for Allow. Decline is the default button, so Enter refuses; the request also
        // waits behind any dialog already open.
        return await ShowAsync(new ContentDialog
        {
            Title = "Let " + request.From + " manage this PC?",
            Content = Scrolling(new StackPanel
            {
                Spacing = 12,
                MinWidth = 480,
                Children =
                {
                    new TextBlock { Text = request.Code, FontSize = 40, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center },
                    new TextBlock { Text = consequence, TextWrapping = TextWrapping.Wrap },
                },
            }),
            PrimaryButtonText = "Allow",
            CloseButtonText = "Decline",
            DefaultButton = ContentDialogButton.Close,
        }) == ContentDialogResult.Primary;
    }

    /// <summary>Shows a pairing key for this PC and, with a linked account, lets the user make an invite link.</summary>
    private async Task ShowPairingKeyAsync()
    {
        // Without an address a key cannot name this PC, so the dialog is not shown.
        string[] addresses = _svc.Addresses;
        if (addresses.Length == 0)
        {
            await Say("No network", "This PC has no network address right now. Connect it to a network first.");
            return;
        }
        // The first address is preselected and used for the first key.
        ComboBox address = new() { ItemsSource = addresses, SelectedIndex = 0, MinWidth = 280 };
        TextBox box = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, MinWidth = 520, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Consolas") };
        // Builds a key for the selected address; changing the address builds a new one. An error
        // replaces the key with its message.
        void Generate()
        {
            try { box.Text = _svc.CreatePairingKey((string)address.SelectedItem!); }
            catch (Exception ex) { box.Text = "Could not make a key: " + ex.Message; }
        }
        address.SelectionChanged += (_, _) => Generate();
        Generate();
        Button copy = new() { Content = "Copy the key" };
        // Copies whatever the box holds, error text included, and marks the button as done.
        copy.Click += (_, _) => { DataPackage pack = new(); pack.SetText(box.Text); Clipboard.SetContent(pack); copy.Content = "Copied"; };
        // An invite names this WELVALIO account, so the other person knows whom they are letting in.
        TextBlock inviteStatus = new() { TextWrapping = TextWrapping.Wrap };
        TextBox inviteBox = new() { IsReadOnly = true, MinWidth = 520, Visibility = Visibility.Collapsed };
        Button inviteBtn = new() { Content = "Make an invite link" };
        Button inviteCopy = new() { Content = "Copy the link", Visibility = Visibility.Collapsed };
        // The label depends on whether an account is linked, and the same button both links and
        // unlinks.
        Button account = new() { Content = _svc.Account.IsLinked ? "Unlink account" : "Link account" };

        // Updates this dialog's account button and the main window's one. The Invite button is
        // enabled only when linked, and the explanation is replaced only while no invite link is
        // shown.
        void ShowInviteState()
        {
            account.Content = _svc.Account.IsLinked ? "Unlink account" : "Link account";
            ShowAccountButton();
            inviteBtn.IsEnabled = _svc.Account.IsLinked;
            if (inviteBox.Visibility == Visibility.Collapsed)
                inviteStatus.Text = _svc.Account.IsLinked
                    ? "Invite pages show this PC and your WELVALIO account (" + _svc.Account.Name + "), so the other person knows who is asking."
                    : "Invite links need ObvaTro linked to your WELVALIO account once (the invite page shows your name). Press Link account: your browser opens.";
        }
        ShowInviteState();
        // Cancelled when the dialog closes, so a link still waiting on the browser stops.
        var linking = new System.Threading.CancellationTokenSource();
        // Unlinks, or links with progress text shown in the status line. On an error the message
        // stays and the button comes back. On cancellation nothing more runs, because the dialog
        // is already closed.
        account.Click += async (_, _) =>
        {
            account.IsEnabled = false;
            if (_svc.Account.IsLinked) await _svc.Account.UnlinkAsync();
            else
            {
                try
                {
                    string? error = await _svc.Account.LinkAsync(s => inviteStatus.Text = s, linking.Token);
                    // Returning here skips ShowInviteState, so the error text is not overwritten.
                    if (error != null) { inviteStatus.Text = error; account.IsEnabled = true; return; }
                }
                catch (OperationCanceledException) { return; } // the dialog closed while the browser was being waited for
                catch (Exception ex) { inviteStatus.Text = "Could not reach the WELVALIO website: " + ex.Message; account.IsEnabled = true; return; }
            }
            account.IsEnabled = true;
            ShowInviteState();
        };
        inviteBtn.Click += async (_, _) =>
        {
            inviteBtn.IsEnabled = false;
            inviteStatus.Text = "Making the invite…";
            try
            {
                // Creates an invite for the selected address; a null url comes with an error text,
                // or with none.
                var (url, error) = await _svc.CreateInviteAsync((string)address.SelectedItem!);
                if (url == null)
                {
                    inviteStatus.Text = error ?? "The invite could not be made.";
                    ShowInviteState(); // the account may have been lost: offer linking again
                    return;
                }
                inviteBox.Text = url;
                // Shows the link box and its copy button together; from now on ShowInviteState
                // leaves the status text alone.
                inviteBox.Visibility = inviteCopy.Visibility = Visibility.Visible;
                inviteStatus.Text = "Send this link to the person at the PC you want to add (e-mail, chat). They open it on that PC, check that it names you, press Allow and run the file it downloads. That PC then joins on its own. The link works once and for 10 minutes. For now the PC must be on the same network as this one.";
            }
            catch (Exception ex) { inviteStatus.Text = "Could not reach the WELVALIO website: " + ex.Message; }
            finally { inviteBtn.IsEnabled = _svc.Account.IsLinked; }
        };
        // Copies the invite link and marks the button.
        inviteCopy.Click += (_, _) => { DataPackage pack = new(); pack.SetText(inviteBox.Text); Clipboard.SetContent(pack); inviteCopy.Content = "Copied"; };
        ContentDialog dialog = new()
        {
            Title = "Invite a PC",
            Content = Scrolling(new StackPanel
            {
                Spacing = 10,
                MinWidth = 520,
                Children =
                {
                    new TextBlock { Text = "Invite link", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold },
                    inviteStatus,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { inviteBtn, account } },
                    inviteBox,
                    inviteCopy,
                    new TextBlock { Text = "Or a pairing key", FontWeight = Microsoft.UI.Text.FontWeights.SemiBold, Margin = new Microsoft.UI.Xaml.Thickness(0, 12, 0, 0) },
                    new TextBlock { Text = "The address the other PC uses to reach this PC:", FontSize = 12 },
                    address,
                    box,
                    copy,
                    new TextBlock { Text = "On the other PC:\n" +
                        "- ObvaTro (Windows 10 or 11): open it, choose the tab \"This PC\", press \"Let another PC manage this one\" and paste this key.\n" +
                        "- Only the small file ObvaTro-Agent.exe (also for Windows 7 and 8.1): run it, right-click its tray icon, choose \"Pair with a key…\" and paste this key.\n" +
                        "Both are in ObvaTro's folder on this PC, and on downloads.example/fleet-download.php.\n\n" +
                        "The key works once and stops working after 10 minutes. It is a secret until it is used: give it only to the PC it is for.", TextWrapping = TextWrapping.Wrap },
                },
            }),
            CloseButtonText = "Close",
        };
        // Waits until the user closes the dialog.
        await ShowAsync(dialog);
        linking.Cancel(); // no browser waiting around if the dialog is closed before it is used
    }

    // ---- account ---------------------------------------------------------

    private async void OnAccount(object sender, RoutedEventArgs e)
    {
        // The button is disabled while linking runs, and LinkAsync writes its progress into the
        // button's own content. Without a token, the wait lasts as long as LinkAsync does.
        AccountButton.IsEnabled = false;
        try
        {
            if (_svc.Account.IsLinked) await _svc.Account.UnlinkAsync();
            else
            {
                string? error = await _svc.Account.LinkAsync(s => AccountButton.Content = s, CancellationToken.None);
                // A refusal from the linking flow comes back as text rather than as an exception.
                if (error != null) await Say("Could not link", error);
            }
        }
        catch (Exception ex) { await Say("Could not reach the WELVALIO website", ex.Message); }
        // Re-enabled, and the label is rebuilt from the link state, which replaces any progress
        // text left in the button.
        AccountButton.IsEnabled = true;
        ShowAccountButton();
    }

    /// <summary>
    /// The label shows the linked account's name and doubles as the unlink control.
    /// </summary>
    private void ShowAccountButton() => AccountButton.Content = _svc.Account.IsLinked
        ? "Linked: " + _svc.Account.Name + " (unlink)"
        : "Link account";

    // ---- settings --------------------------------------------------------

    private async void OnSettings(object sender, RoutedEventArgs e)
    {
        // Each switch starts from the current value, and nothing is written unless Save is
        // pressed.
        ToggleSwitch startup = new()
        {
            Header = "Start ObvaTro when I sign in to Windows",
            IsOn = AppSettings.StartsWithWindows,
            OnContent = "On",
            OffContent = "Off",
        };
        ToggleSwitch background = new()
        {
            Header = "Keep running in the background when I close the window",
            IsOn = _settings.RunInBackground,
            OnContent = "On (your PCs stay connected)",
            OffContent = "Off (closing the window quits)",
        };
        // Disabled when there is no control panel; its start value is kept in wasPassword to
        // detect a change.
        ToggleSwitch password = new()
        {
            Header = "Password for the full control panel",
            IsOn = _svc.PasswordSet,
            OnContent = "On",
            OffContent = "Off (optional: only this PC can open it)",
            IsEnabled = _svc.HasPanel,
        };
        bool wasPassword = password.IsOn;
        Button cancelKeys = new() { Content = "Cancel pairing keys nobody used" };
        // Takes effect at once, even if the dialog is then cancelled; the label shows how many
        // keys were cancelled.
        cancelKeys.Click += (_, _) =>
        {
            int n = _svc.CancelUnusedKeys();
            cancelKeys.Content = n == 0 ? "No unused key" : $"Cancelled {n}";
        };

        // ---- what this copy can do --------------------------------------

        StackPanel caps = new() { Spacing = 6 };
        caps.Children.Add(new TextBlock
        {
            Text = Capabilities.IsInstalled ? "What ObvaTro can do (installed)" : "What ObvaTro can do (this copy is not installed)",
            FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
        });
        // One line per capability: its mark, title and need on the first line, then its detail
        // indented below.
        foreach (Capability c in Capabilities.All)
            caps.Children.Add(new TextBlock
            {
                Text = $"{Capabilities.Mark(c)}  {c.Title}  ·  {Capabilities.Label(c.Needs)}\n      {c.Detail}",
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12,
            });
        TextBlock version = new()
        {
            Text = "ObvaTro controller " + _svc.Host.Version + "  ·  data in " + _svc.Host.StateDir,
            FontSize = 12,
            TextWrapping = TextWrapping.Wrap,
            Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["TextFillColorSecondaryBrush"],
        };

        Button desktop = new() { Content = "Put an icon on the desktop" };
        // Also takes effect at once. After success the button is disabled; after an error it stays
        // enabled for another try.
        desktop.Click += (_, _) =>
        {
            string? error = MakeDesktopShortcut();
            desktop.Content = error == null ? "Icon added to the desktop" : "Could not add it: " + error;
            desktop.IsEnabled = error != null;
        };
        ContentDialog dialog = new()
        {
            Title = "Settings",
            Content = new StackPanel { Spacing = 14, MinWidth = 520, Children = { startup, background, desktop, password, cancelKeys, Scrolling(caps), version } },
            PrimaryButtonText = "Save",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Cancel discards the switch changes; the key cancelling and the desktop icon have already
        // happened.
        if (await ShowAsync(dialog) != ContentDialogResult.Primary) return;
        // Start-up is a static setting, stored apart from the saved settings file.
        AppSettings.StartsWithWindows = startup.IsOn;
        _settings.RunInBackground = background.IsOn;
        _settings.Save(_svc.Host.StateDir);
        // The password is touched only when the switch changed. Turning it on asks for a new
        // password, and cancelling that dialog leaves none set.
        if (password.IsOn != wasPassword)
        {
            if (password.IsOn) await AskNewPasswordAsync();
            else _svc.ClearPassword();
        }
    }

    /// <summary>Creates the desktop shortcut (the simple icon), or explains why it could not be made.</summary>
    private static string? MakeDesktopShortcut()
    {
        // Builds a .lnk on the desktop through the WScript.Shell COM object, using late binding
        // with dynamic. Any failure comes back as its message, and null means it worked.
        try
        {
            string? exe = Environment.ProcessPath;
            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")!)!;
            // The shortcut points to this process's executable, in its own folder, with the
            // window's icon.
            dynamic shortcut = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ObvaTro.lnk"));
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = Path.GetDirectoryName(exe);
            shortcut.Description = "ObvaTro";
            shortcut.IconLocation = Path.Combine(AppContext.BaseDirectory, "Assets", "fleet.ico");
            shortcut.Save();
            return null;
        }
        catch (Exception ex) { return ex.Message; }
    }

    /// <summary>
    /// The entry is checked when Turn on is pressed. A problem text from SetPassword is shown and
    /// e.Cancel keeps the dialog open for another try; Cancel closes it with nothing set.
    /// </summary>
    private async Task AskNewPasswordAsync()
    {
        PasswordBox box = new() { PlaceholderText = "At least 8 characters", MinWidth = 320 };
        TextBlock error = new() { Foreground = (Microsoft.UI.Xaml.Media.Brush)Application.Current.Resources["SystemFillColorCriticalBrush"] };
        ContentDialog dialog = new()
        {
            Title = "Choose a password",
            Content = new StackPanel
            {
                Spacing = 8,
                Children =
                {
                    new TextBlock { Text = "With a password on, the full control panel in your browser asks for it. This app opens it for you without asking.", TextWrapping = TextWrapping.Wrap },
                    box,
                    error,
                },
            },
            PrimaryButtonText = "Turn on",
            CloseButtonText = "Cancel",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += (_, e) =>
        {
            string? problem = _svc.SetPassword(box.Password);
            if (problem != null) { error.Text = problem; e.Cancel = true; }
        };
        await ShowAsync(dialog);
    }

    /// <summary>
    /// One row in the service list: Name goes to the restart call, and Label is what the list
    /// displays.
    /// </summary>
    private sealed record ListItem(string Name, string Label);

    /// <summary>
    /// One row in the Add a PC list: it carries the found PC for PairAsync next to its label.
    /// </summary>
    private sealed record FoundItem(FoundPc Pc, string Label);
}
