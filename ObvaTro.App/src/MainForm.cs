using System.Diagnostics;
using System.Text.Json;
using System.Text.RegularExpressions;
using ObvaTro.Core;

namespace ObvaTro.App;

/// <summary>
/// The main window: a plain list of the user's PCs with Check / Update / Restart / ... and a link to the
/// full control panel. With background running on, closing the window only hides it (the tray icon stays).
/// </summary>
public sealed class MainForm : Form
{
    /// <summary>
    /// Set by Start; members that use them must not run before it.
    /// </summary>
    FleetService _svc = null!;
    AppSettings _settings = null!;
    public Tray? Tray { get; set; }
    /// <summary>
    /// A no-op until Start supplies the real quit action.
    /// </summary>
    Action _quit = new(() => { });

    readonly Label _summary = new() { AutoSize = true, Font = new Font("Segoe UI", 12f), Margin = new Padding(0, 4, 0, 8) };
    readonly Label _notInstalled = new()
    {
        AutoSize = true, ForeColor = Color.DimGray, MaximumSize = new Size(900, 0),
        Text = "Your PCs are reachable only while you are signed in on this PC and this program is running.",
    };
    readonly ListView _list = new() { View = View.Details, FullRowSelect = true, HideSelection = false, MultiSelect = false, Dock = DockStyle.Fill };
    readonly ListBox _activity = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly Button _check = new() { Text = "Check my PCs", AutoSize = true };
    readonly Button _update = new() { Text = "Update a program…", AutoSize = true };
    readonly Button _add = new() { Text = "Add a PC…", AutoSize = true };
    readonly Button _settingsButton = new() { Text = "Settings…", AutoSize = true };
    readonly Button _thisPc = new() { Text = "This PC…", AutoSize = true };
    readonly Button _accountButton = new() { Text = "Link account", AutoSize = true };
    readonly Button _panel = new() { Text = "Open full control panel", AutoSize = true };
    readonly Button _pcCheck = new() { Text = "Check", AutoSize = true };
    readonly Button _pcRestart = new() { Text = "Restart a service…", AutoSize = true };
    readonly Button _pcLog = new() { Text = "Read a log…", AutoSize = true };
    readonly Button _pcUpdate = new() { Text = "Update a program…", AutoSize = true };
    readonly Button _pcRemove = new() { Text = "Remove", AutoSize = true };
    /// <summary>
    /// Drives _svc.Tick and the list refresh every 3 seconds.
    /// </summary>
    readonly System.Windows.Forms.Timer _timer = new() { Interval = 3000 };
    /// <summary>True while CheckAllAsync runs, so the tick does not turn Check on again.</summary>
    bool _checking;

    // ---------------------------------------------------------------------
    public MainForm()
    {
        Text = "ObvaTro";
        Font = new Font("Segoe UI", 9f);
        ClientSize = new Size(1000, 700);
        MinimumSize = new Size(760, 520);
        StartPosition = FormStartPosition.CenterScreen;
        // The icon is optional; a missing or broken file keeps the default icon.
        try { Icon = new Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "fleet.ico")); } catch { }

        var top = new FlowLayoutPanel
        {
            Dock = DockStyle.Top, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(12, 12, 12, 0),
        };
        Label? banner = null;
        if (OldWindows.ThisPcIsOld)
        {
            // The first thing anyone sees on an unsafe system.
            banner = new Label
            {
                Text = OldWindows.Banner, AutoSize = true,
                BackColor = Color.FromArgb(196, 43, 28), ForeColor = Color.White,
                Font = new Font("Segoe UI", 9.5f, FontStyle.Bold),
                Padding = new Padding(10, 8, 10, 8), Margin = new Padding(0, 0, 0, 10),
            };
            top.Controls.Add(banner);
        }
        top.Controls.Add(new Label { Text = "ObvaTro", AutoSize = true, Font = new Font("Segoe UI", 18f, FontStyle.Bold) });
        top.Controls.Add(_summary);
        top.Controls.Add(Row(_check, _update, _add, _thisPc, _accountButton, _settingsButton, _panel));
        top.Controls.Add(_notInstalled);
        void FitWidths()
        {
            // A 1000-wide client gives 976 for the labels to wrap at; the width never drops below
            // 300.
            var width = Math.Max(300, ClientSize.Width - 24);
            if (banner is not null) { banner.MaximumSize = new Size(width, 0); banner.MinimumSize = new Size(width, 0); }
            _summary.MaximumSize = new Size(width, 0);
            _notInstalled.MaximumSize = new Size(width, 0);
        }
        // The labels wrap at the window width only because their maximum widths are reset on every
        // resize.
        Resize += (_, _) => FitWidths();

        var bottom = new Panel { Dock = DockStyle.Bottom, Height = 170, Padding = new Padding(12, 0, 12, 12) };
        bottom.Controls.Add(_activity);
        bottom.Controls.Add(new Label { Text = "Recent activity", Dock = DockStyle.Top, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 9f, FontStyle.Bold) });

        var middle = new Panel { Dock = DockStyle.Fill, Padding = new Padding(12, 4, 12, 0) };
        _list.Columns.Add("PC", 150);
        _list.Columns.Add("Status", 170);
        _list.Columns.Add("Windows", 150);
        _list.Columns.Add("Processor", 80);
        _list.Columns.Add("Memory", 150);
        _list.Columns.Add("Note", 300);
        _list.Resize += (_, _) => FitNoteColumn();
        middle.Controls.Add(_list);
        var chosen = Row(new Label { Text = "Chosen PC:", AutoSize = true, Margin = new Padding(0, 8, 4, 0) },
            _pcCheck, _pcRestart, _pcLog, _pcUpdate, _pcRemove);
        chosen.Dock = DockStyle.Bottom;
        middle.Controls.Add(chosen);

        // Fill is added first and Top last: docking gives Top and Bottom their space first, and
        // middle gets only what remains.
        Controls.Add(middle);
        Controls.Add(bottom);
        Controls.Add(top);
        FitWidths();

        // The same actions on a right click, and double click = check.
        var menu = new ContextMenuStrip();
        menu.Items.Add("Check", null, (_, _) => _pcCheck.PerformClick());
        menu.Items.Add("Restart a service…", null, (_, _) => _pcRestart.PerformClick());
        menu.Items.Add("Read a log…", null, (_, _) => _pcLog.PerformClick());
        menu.Items.Add("Update a program…", null, (_, _) => _pcUpdate.PerformClick());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Remove", null, (_, _) => _pcRemove.PerformClick());
        // No menu opens on empty space or when nothing is chosen.
        menu.Opening += (_, e) => e.Cancel = Chosen is null;
        _list.ContextMenuStrip = menu;
        _list.SelectedIndexChanged += (_, _) => UpdateButtons();
        _list.DoubleClick += (_, _) => _pcCheck.PerformClick();
    }

    void FitNoteColumn()
    {
        // The note is the important column: give it whatever the others don't need.
        if (_list.Columns.Count == 0) return;
        var used = 0;
        for (var c = 0; c < _list.Columns.Count - 1; c++) used += _list.Columns[c].Width;
        // With the first five columns at 150+170+150+80+150 = 700 and a client width of 1000, the
        // note gets 1000 - 700 - 4 = 296; it never gets less than 120.
        _list.Columns[_list.Columns.Count - 1].Width = Math.Max(120, _list.ClientSize.Width - used - 4);
    }

    static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel
        {
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, WrapContents = false,
            Margin = new Padding(0, 4, 0, 6),
        };
        row.Controls.AddRange(controls);
        return row;
    }

    // ---------------------------------------------------------------------

    public void Start(FleetService service, AppSettings settings, Action quit)
    {
        _svc = service;
        _settings = settings;
        _quit = quit;

        // Without a panel, the control-panel button stays disabled.
        _panel.Enabled = _svc.HasPanel;

        _check.Click += async (_, _) => await CheckAllAsync();
        _update.Click += async (_, _) => await UpdateAsync(_svc.Pcs.Where(p => p.Online).ToList());
        _add.Click += (_, _) => AddPc();
        _settingsButton.Click += (_, _) => ShowSettings();
        _thisPc.Click += (_, _) => ShowThisPc();
        _accountButton.Click += async (_, _) => await AccountClickAsync();
        ShowAccountButton();
        _panel.Click += (_, _) => _svc.OpenControlPanel();
        // Handlers are attached here, not in the constructor, because they need the service. Start
        // must run only once or every click fires twice.
        _pcCheck.Click += async (_, _) => { if (Chosen is { } pc) await PcCheckAsync(pc); };
        _pcRestart.Click += async (_, _) => { if (Chosen is { } pc) await RestartAsync(pc); };
        _pcLog.Click += async (_, _) => { if (Chosen is { } pc) await ReadLogAsync(pc); };
        _pcUpdate.Click += async (_, _) => { if (Chosen is { } pc) await UpdateAsync(new List<PcViewModel> { pc }); };
        _pcRemove.Click += (_, _) => { if (Chosen is { } pc) Remove(pc); };

        _svc.Activity.CollectionChanged += (_, _) => FillActivity();
        _svc.AskToBeManaged = AskToBeManaged;

        _timer.Tick += (_, _) => { _svc.Tick(); Refill(); };
        _timer.Start();
        // One tick right away, so the list is not empty for the first 3 seconds.
        _svc.Tick();
        Refill();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // With background running on, the window's X only hides it; otherwise closing the window quits.
        if (e.CloseReason == CloseReason.UserClosing && _settings?.RunInBackground == true)
        {
            e.Cancel = true;
            Hide();
            Tray?.ShowHint("ObvaTro keeps running here. Click the icon to open it.");
            return;
        }
        base.OnFormClosing(e);
        // _quit runs only for a user close. Closes from Windows shutdown or from code go ahead
        // without it.
        if (e.CloseReason == CloseReason.UserClosing) _quit();
    }

    /// <summary>Shows the window and brings it to the front.</summary>
    public void ShowFromOutside()
    {
        // BeginInvoke queues the work on the window's thread, so this can be called from the tray
        // or from a pairing request.
        BeginInvoke(new Action(() =>
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
        }));
    }

    // ---------------------------------------------------------------------
    // Filling the list

    PcViewModel? Chosen => _list.SelectedItems.Count == 1 ? _list.SelectedItems[0].Tag as PcViewModel : null;

    void Refill()
    {
        // The choice is kept by Id, not by row, so it follows the PC if the order of _svc.Pcs
        // changes between ticks.
        var chosen = Chosen?.Id;
        _list.BeginUpdate();
        try
        {
            var pcs = _svc.Pcs.ToList();
            while (_list.Items.Count > pcs.Count) _list.Items.RemoveAt(_list.Items.Count - 1);
            for (var i = 0; i < pcs.Count; i++)
            {
                var p = pcs[i];
                var cells = new[]
                {
                    p.Name,
                    p.Busy ? "Working…" : p.StatusText,
                    p.Subtitle,
                    p.HasInfo ? $"{p.CpuPercent}%" : "",
                    p.RamText.Replace("Memory ", ""),
                    p.HasWarning ? p.Warning : p.LastResult,
                };
                ListViewItem item;
                if (i < _list.Items.Count) item = _list.Items[i];
                else
                {
                    item = new ListViewItem(cells[0]);
                    for (var c = 1; c < cells.Length; c++) item.SubItems.Add("");
                    _list.Items.Add(item);
                }
                // Cells are written only when their text differs, so an unchanged list is not
                // redrawn on every tick.
                for (var c = 0; c < cells.Length; c++) if (item.SubItems[c].Text != cells[c]) item.SubItems[c].Text = cells[c];
                item.Tag = p;
                // Colour the row by what is wrong: offline is grey, problems are orange, OK is normal.
                var colour = !p.Online ? Color.Gray : p.HasWarning ? Color.FromArgb(176, 64, 0) : SystemColors.WindowText;
                if (item.ForeColor != colour) item.ForeColor = colour;
                // Sets or clears selection on every row. With MultiSelect off, only the PC whose
                // Id matches ends up chosen.
                item.Selected = p.Id == chosen;
            }
        }
        finally { _list.EndUpdate(); }
        UpdateSummary();
        UpdateButtons();
    }

    void FillActivity()
    {
        _activity.BeginUpdate();
        _activity.Items.Clear();
        foreach (var it in _svc.Activity)
            _activity.Items.Add($"{it.When}   {(it.Ok ? "OK    " : "FAILED")}   {it.Text}");
        if (_svc.Activity.Count == 0) _activity.Items.Add("Nothing yet.");
        _activity.EndUpdate();
    }

    void UpdateSummary()
    {
        var online = _svc.OnlineCount;
        var all = _svc.Pcs.Count;
        var problems = _svc.WarningCount + _svc.OfflineCount;
        // For example, 3 PCs, 2 online and 1 warning give "2 of 3 PCs are online.  2 need
        // attention.", because offline PCs count as problems too.
        var text = all == 0
            ? "Not managing any PC yet. Press Add a PC, copy the file it makes to the other PC and double-click it there."
            : $"{(online == all ? (all == 1 ? "Your PC is" : $"All {all} PCs are") : $"{online} of {all} PCs are")} online.  "
             + (problems == 0 ? "Nothing needs attention." : $"{problems} need attention.");
        if (_summary.Text != text) _summary.Text = text;
        // The signed-in-only notice shows only when there are PCs and this copy is not installed.
        _notInstalled.Visible = all > 0 && !Capabilities.IsInstalled;
        // Check and the bulk update are off while no PC answers; Check is also off while
        // CheckAllAsync runs, and this re-enables it after.
        _check.Enabled = online > 0 && !_checking;
        _update.Enabled = online > 0;

        // Shows "Nothing yet." before the first activity event; after that, FillActivity runs on
        // every change.
        if (_activity.Items.Count == 0) FillActivity();
        Tray?.SetText(all == 0 ? "ObvaTro - no PC yet" : $"ObvaTro - {online} of {all} PCs online");
    }

    void UpdateButtons()
    {
        var sel = Chosen;
        // Remove works even when a PC's actions are disabled, so an unreachable PC can still be
        // dropped.
        var usable = sel is not null && sel.ActionsEnabled;
        _pcCheck.Enabled = usable;
        _pcRestart.Enabled = usable;
        _pcLog.Enabled = usable;
        _pcUpdate.Enabled = usable;
        _pcRemove.Enabled = sel is not null;
    }

    // ---------------------------------------------------------------------
    // Simple dialogs

    void Say(string title, string text)
        => MessageBox.Show(this, text, title, MessageBoxButtons.OK, MessageBoxIcon.Information);

    /// <summary>
    /// Cancel is the default, so Enter does not confirm.
    /// </summary>
    bool Ask(string title, string text)
        => MessageBox.Show(this, text, title, MessageBoxButtons.OKCancel, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.OK;

    static Form Dialog(string title, int width = 600) => new()
    {
        Text = title, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false,
        ShowInTaskbar = false, StartPosition = FormStartPosition.CenterParent,
        AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, Font = new Font("Segoe UI", 9f), Padding = new Padding(12),
        MinimumSize = new Size(width, 0),
    };

    /// <summary>A dialog whose controls are stacked with OK and Cancel buttons at the bottom.</summary>
    static (Form Form, Button Ok) Build(string title, string okText, int width, params Control[] controls)
    {
        var form = Dialog(title, width);
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
        foreach (var c in controls)
        {
            c.Margin = new Padding(0, 0, 0, 8);
            panel.Controls.Add(c);
        }
        var ok = new Button { Text = okText, AutoSize = true, DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", AutoSize = true, DialogResult = DialogResult.Cancel };
        // RightToLeft puts the first-added Cancel on the right and OK to its left.
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Width = width - 40 };
        buttons.Controls.Add(cancel);
        buttons.Controls.Add(ok);
        panel.Controls.Add(buttons);
        form.Controls.Add(panel);
        // Enter presses OK and Esc presses Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;
        return (form, ok);
    }

    static Label WrappedLabel(string text, int width = 560) => new()
    {
        Text = text, AutoSize = true, MaximumSize = new Size(width, 0),
    };

    static string Shorten(string text, int max = 160)
    {
        // A fleet status is one line: keep the beginning of what the agent actually reported.
        text = text.Replace("\r", " ").Replace("\n", " ").Trim();
        // A 200-character report becomes its first 160 characters plus "…"; line breaks become
        // spaces first.
        return text.Length <= max ? text : text.Substring(0, max) + "…";
    }

    void ShowText(string title, string text)
    {
        using var form = Dialog(title, 760);
        var box = new TextBox
        {
            Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
            Font = new Font("Consolas", 9f), Size = new Size(720, 380),
            Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n"),
        };
        var copy = new Button { Text = "Copy", AutoSize = true };
        // Clipboard.SetText throws on an empty string, so an empty text is copied as a single
        // space.
        copy.Click += (_, _) => { try { Clipboard.SetText(text.Length == 0 ? " " : text); } catch { } };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        panel.Controls.Add(box);
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(copy);
        buttons.Controls.Add(close);
        panel.Controls.Add(buttons);
        form.Controls.Add(panel);
        form.CancelButton = close;
        form.ShowDialog(this);
    }

    // ---------------------------------------------------------------------
    // The per-PC actions

    async Task CheckAllAsync()
    {
        _check.Enabled = false;
        _checking = true;
        try
        {
            var results = await _svc.CheckAllAsync();
            var lines = results.Select(r => (r.Ok ? "OK      " : "FAILED  ") + r.Pc.Name + "   " + (r.Ok ? "answers" : "did not answer: " + r.Info));
            Say(results.All(r => r.Ok) ? "All your PCs answer" : "Some PCs did not answer", string.Join("\n", lines));
        }
        finally { _checking = false; Refill(); }
    }

    async Task PcCheckAsync(PcViewModel pc)
    {
        var r = await _svc.PingAsync(pc);
        // The "pong from " prefix is dropped and the first ';' part kept: "pong from PC1;x" gives
        // "Answers. PC1".
        pc.LastResult = r.Ok ? "Answers. " + r.Output.Replace("pong from ", "").Split(';')[0] : "No answer: " + r.Output;
        Refill();
    }

    async Task RestartAsync(PcViewModel pc)
    {
        var search = new TextBox { Width = 560 };
        var status = WrappedLabel("Asking " + pc.Name + " for its services…", 560);
        var list = new ListBox { Width = 560, Height = 280, IntegralHeight = false };
        // The labels are what gets shown, but what is restarted is the service's real name (shown next to it).
        var (box, ok) = Build("Restart a service on " + pc.Name, "Restart it", 600,
            WrappedLabel("Type to find a service, for example Spooler:", 560), search, status, list);
        using var dialog = box;
        ok.Enabled = false;
        var all = new List<ServiceInfo>();
        void Fill()
        {
            var q = search.Text.Trim();
            list.BeginUpdate();
            list.Items.Clear();
            // An empty search shows every service; otherwise display name and service name are
            // both matched, ignoring case.
            foreach (var s in all.Where(s => q.Length == 0 || s.Display.Contains(q, StringComparison.OrdinalIgnoreCase)
                                                           || s.Name.Contains(q, StringComparison.OrdinalIgnoreCase)))
                list.Items.Add(new ListItem(s.Name,
                    (s.Display.Contains("(" + s.Name + ")") ? s.Display : s.Display + "   (" + s.Name + ")") + "   · " + s.Status));
            list.EndUpdate();
        }
        search.TextChanged += (_, _) => Fill();
        list.SelectedIndexChanged += (_, _) => ok.Enabled = list.SelectedItem is not null;
        // Services load after the dialog is visible. Until then the list is empty and Restart
        // stays disabled, and an error replaces the status text.
        box.Shown += async (_, _) =>
        {
            try { all = await _svc.ListServicesAsync(pc); status.Text = all.Count + " services on " + pc.Name; Fill(); }
            catch (Exception e) { status.Text = e.Message; }
        };
        if (box.ShowDialog(this) != DialogResult.OK || list.SelectedItem is not ListItem chosen) return;

        var result = await _svc.RestartServiceAsync(pc, chosen.Name);
        pc.LastResult = result.Ok ? "\"" + chosen.Name + "\" was restarted." : "Could not restart \"" + chosen.Name + "\": " + result.Output;
        Refill();
    }

    // One entry of a list that shows something and uses something else.
    sealed record ListItem(string Name, string Label)
    {
        public override string ToString() => Label;
    }

    async Task ReadLogAsync(PcViewModel pc)
    {
        string[] presets =
        {
            @"C:\ProgramData\ObvaTro\agent.log",
            @"%APPDATA%\ObvaTro\agent.log",
            "",
        };
        var presetBox = new ComboBox { Width = 560, DropDownStyle = ComboBoxStyle.DropDownList };
        presetBox.Items.AddRange(new object[] { "What ObvaTro did on that PC (its log)", "The log of a PC that does not run as a service", "Another file (type its path)…" });
        presetBox.SelectedIndex = 0;
        var custom = new TextBox { Width = 560, Enabled = false };
        // The path box is usable only when "Another file" is chosen.
        presetBox.SelectedIndexChanged += (_, _) => custom.Enabled = presetBox.SelectedIndex == 2;
        var (box, ok) = Build("Read a log on " + pc.Name, "Read it", 600,
            WrappedLabel("Only the last part of the file is read, and nothing on the PC is changed.", 560),
            presetBox,
            WrappedLabel("Another file, for example C:\\Program Files\\MyApp\\logs\\app.log:", 560),
            custom);
        using var dialog = box;
        if (box.ShowDialog(this) != DialogResult.OK) return;
        // presets lines up with the combo entries by index; the empty third entry means the path
        // comes from the text box.
        var path = presets[presetBox.SelectedIndex];
        if (path.Length == 0) path = custom.Text.Trim();
        // An empty custom path reads nothing and leaves the PC's result as it was.
        if (path.Length == 0) return;

        var result = await _svc.ReadFileAsync(pc, path);
        pc.LastResult = result.Ok ? "Read " + path + "." : "Could not read " + path + ": " + result.Output;
        Refill();
        ShowText(result.Ok ? path : "Could not read it", result.Output);
    }

    async Task UpdateAsync(List<PcViewModel> preselected)
    {
        // Nothing to send to while no PC answers.
        if (_svc.OnlineCount == 0) { Say("No PC is online", "None of your PCs is answering right now."); return; }

        string? file = null;
        var fileText = WrappedLabel("No file chosen yet.", 560);
        var pick = new Button { Text = "Choose the installer (.exe)…", AutoSize = true };
        var pcs = new CheckedListBox { Width = 560, Height = 130, CheckOnClick = true, IntegralHeight = false };
        var online = _svc.Pcs.Where(p => p.Online).ToList();
        foreach (var p in online) pcs.Items.Add(p.Name, preselected.Contains(p));
        var options = new TextBox { Width = 560 };
        var (form, ok) = Build("Update a program", "Send and run", 600,
            WrappedLabel("Choose the installer of the new version. It is sent to the PCs you tick, checked there that it arrived unchanged, and run. You see here whether it worked on each PC.", 560),
            pick, fileText,
            WrappedLabel("Which PCs?", 560), pcs,
            WrappedLabel("Options for the installer (most people leave this empty; for a silent install often /S or /quiet):", 560), options);
        using var dialog = form;

        void Recheck() => ok.Enabled = file is not null && pcs.CheckedItems.Count > 0;
        // ItemCheck fires before the box's check state changes, so CheckedItems would still hold
        // the old count here. BeginInvoke runs Recheck after the change has been applied.
        pcs.ItemCheck += (_, _) => BeginInvoke(new Action(Recheck));
        pick.Click += (_, _) =>
        {
            using var d = new OpenFileDialog { Filter = "Programs (*.exe)|*.exe", Title = "Choose the installer" };
            if (d.ShowDialog(form) != DialogResult.OK) return;
            file = d.FileName;
            // Megabytes here are 1,000,000 bytes: 52,400,000 bytes shows as "52.4 MB".
            fileText.Text = Path.GetFileName(file) + "  (" + (new FileInfo(file).Length / 1000000.0).ToString("0.#") + " MB)";
            Recheck();
        };
        Recheck();
        if (form.ShowDialog(this) != DialogResult.OK || file is null) return;
        // Checked indices map straight onto online because the items were added in that order.
        // online is a snapshot taken before the dialog opened, so a PC that went offline meanwhile
        // is still in the list.
        var chosen = pcs.CheckedIndices.Cast<int>().Select(i => online[i]).ToList();

        // Sending over the network can take a while with a big file: keep the window obviously busy.
        using var working = Dialog("Sending…", 460);
        working.ControlBox = false;
        var progress = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Dock = DockStyle.Fill };
        progress.Controls.Add(new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 420 });
        progress.Controls.Add(WrappedLabel($"{Path.GetFileName(file)} is going to {chosen.Count} PC(s). Installers can take a few minutes.", 420));
        working.Controls.Add(progress);
        working.Show(this);
        // The main window is disabled during the send and re-enabled on both the success and the
        // error path.
        Enabled = false;
        List<(PcViewModel pc, FleetResult result)> result;
        try { result = await _svc.RunFileAsync(chosen, file, options.Text); }
        catch (Exception e) { working.Close(); Enabled = true; Say("Could not send the file", e.Message); return; }
        working.Close();
        Enabled = true;

        foreach (var (pc, r) in result)
            pc.LastResult = (r.Ok ? "Updated: " : "Not done: ") + Shorten(r.Output);
        Refill();

        // The summary dialog allows 320 characters per PC, twice what fits in the list's note.
        var lines = result.Select(r => (r.result.Ok ? "OK      " : "FAILED  ") + r.pc.Name + "\n      " + Shorten(r.result.Output, 320));
        Say(result.All(r => r.result.Ok) ? "Done on every PC" : "Not every PC finished", string.Join("\n\n", lines));
    }

    void Remove(PcViewModel pc)
    {
        if (Ask("Remove " + pc.Name + "?", "It disappears from this list and will not take orders from this controller any more. " +
            "To manage it again, pair it again with Add a PC. Nothing on that PC is deleted; to stop it for good, use its tray icon there."))
            _svc.Forget(pc);
        // Refilled even when removal was declined.
        Refill();
    }

    // ---------------------------------------------------------------------
    // Adding a PC

    void AddPc()
    {
        var status = WrappedLabel("Looking for PCs on your network…", 560);
        var list = new ListBox { Width = 560, Height = 200, IntegralHeight = false };
        var again = new Button { Text = "Look again", AutoSize = true };
        var byKey = new Button { Text = "Send an invite link or a key…", AutoSize = true, DialogResult = DialogResult.Abort };
        var (form, ok) = Build("Add a PC", "Pair", 600,
            WrappedLabel("Open ObvaTro on the PC you want to add. It shows up here; choose it and press Pair.", 560), status, list, again, byKey);
        using var dialog = form;
        ok.Enabled = false;
        list.SelectedIndexChanged += (_, _) => ok.Enabled = list.SelectedItem is not null;

        async Task Search()
        {
            again.Enabled = false;
            status.Text = "Looking for PCs on your network…";
            try
            {
                var found = await _svc.FindPcsAsync();
                list.Items.Clear();
                // "Microsoft " is dropped from the OS name to keep the entry short.
                foreach (var pc in found) list.Items.Add(new FoundItem(pc, pc.Name + "    " + pc.Os.Replace("Microsoft ", "")));
                status.Text = found.Count == 0
                    ? "No PC found. Open ObvaTro on the other PC (same network), then press Look again. If Windows asked there whether ObvaTro may use the network, it must be allowed."
                    : found.Count == 1 ? "1 PC found:" : found.Count + " PCs found:";
                // A single result is preselected, which also enables Pair.
                if (found.Count == 1) list.SelectedIndex = 0;
            }
            catch (Exception e) { status.Text = "Could not look on the network: " + e.Message; }
            finally { again.Enabled = true; }
        }

        again.Click += async (_, _) => await Search();
        // The search starts once the dialog is visible, so the dialog does not wait for the
        // network.
        form.Shown += async (_, _) => await Search();
        var result = form.ShowDialog(this);
        // "Send an invite link or a key…" closes this dialog with Abort, which opens the key
        // dialog instead of pairing.
        if (result == DialogResult.Abort) { ShowPairingKey(); return; }
        if (result != DialogResult.OK || list.SelectedItem is not FoundItem item) return;
        // The task is discarded so the main window stays usable while pairing waits. PairAsync
        // turns errors from the service call into a message itself.
        _ = PairAsync(item.Pc);
    }

    async Task PairAsync(FoundPc pc)
    {
        // The other PC shows a code too: the PERSON pairing has to see the same one before pressing Allow.
        using var cancel = new CancellationTokenSource();
        using var waiting = Dialog("Pairing with " + pc.Name, 480);
        var code = new Label { AutoSize = true, Font = new Font("Segoe UI", 28f, FontStyle.Bold) };
        var cancelButton = new Button { Text = "Cancel", AutoSize = true };
        // Cancel and the window's X both cancel the token; FormClosing covers the second case.
        cancelButton.Click += (_, _) => { cancel.Cancel(); waiting.Close(); };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
        panel.Controls.Add(WrappedLabel(pc.Name + " now asks whether this PC may manage it. Check that it shows this code, then press Allow there:", 440));
        panel.Controls.Add(code);
        panel.Controls.Add(WrappedLabel("If the code there is different, press Decline there: something else answered.", 440));
        panel.Controls.Add(cancelButton);
        waiting.Controls.Add(panel);
        waiting.FormClosing += (_, _) => cancel.Cancel();
        waiting.Show(this);

        string? error;
        // The callback puts the code into the big label as soon as the service has it, before the
        // other PC answers.
        try { error = await _svc.PairAsync(pc, c => code.Text = c, cancel.Token); }
        catch (Exception e) { error = e.Message; }
        // A modeless form is disposed when closed, so it may be gone already after Cancel.
        if (!waiting.IsDisposed) waiting.Close();

        // The cancellation message from the service is compared literally; the user cancelled, so
        // no box is shown.
        if (error == "Cancelled.") return;
        if (error is null) Say(pc.Name + " is paired", pc.Name + " is now in your list. It keeps running in the background there, also when nobody is signed in.");
        else Say(pc.Name + " was not paired", error);
        Refill();
    }

    Task<bool> AskToBeManaged(PairRequest request)
    {
        // Bring this window to the front first.
        ShowFromOutside();
        var text = $"{request.From} wants to manage this PC.\n\nCode: {request.Code}\n\n" +
                   $"Check that {request.From} shows the same code. If it does not, press No.\n\n" +
                   $"If you allow it, {request.From} can see this PC's numbers, restart its services, read its files " +
                   $"and run installers on it. Windows asks for an administrator's approval once. " +
                   $"You can stop it at any time with the ObvaTro icon in this PC's tray.\n\nAllow it?";
        // No is the default button, so pressing Enter does not grant management.
        return Task.FromResult(MessageBox.Show(this, text, "Let " + request.From + " manage this PC?",
            MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) == DialogResult.Yes);
    }

    void ShowPairingKey()
    {
        var addresses = _svc.Addresses;
        // Without an address there is nothing to put in a key or invite, so no dialog is shown.
        if (addresses.Length == 0) { Say("No network", "This PC has no network address right now. Connect it to a network first."); return; }
        using var form = Dialog("Invite a PC", 620);
        var address = new ComboBox { Width = 280, DropDownStyle = ComboBoxStyle.DropDownList };
        var box = new TextBox { Multiline = true, ReadOnly = true, WordWrap = true, ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9f), Size = new Size(580, 110) };
        // The invite is the default path: one link, no keys to copy around, and the other PC says who asked.
        var inviteStatus = WrappedLabel("", 580);
        var inviteBox = new TextBox { Multiline = false, ReadOnly = true, Width = 580, Visible = false };
        var inviteBtn = new Button { Text = "Make an invite link", AutoSize = true };
        var inviteCopy = new Button { Text = "Copy the link", AutoSize = true, Visible = false };
        var account = new Button { AutoSize = true };
        var linking = new CancellationTokenSource();
        void ShowAccount()
        {
            account.Text = _svc.Account.IsLinked ? "Unlink account" : "Link account";
            ShowAccountButton();
            inviteBtn.Enabled = _svc.Account.IsLinked;
            // Once a link has been made, its instructions stay on screen instead of the account
            // text.
            if (!inviteBox.Visible)
                inviteStatus.Text = _svc.Account.IsLinked
                    ? $"Invite pages show this PC and your WELVALIO account ({_svc.Account.Name}), so the other person knows who is asking."
                    : "Invite links need ObvaTro linked to your WELVALIO account once (the invite page shows your name). Press Link account: your browser opens.";
        }
        ShowAccount();
        account.Click += async (_, _) =>
        {
            account.Enabled = false;
            try
            {
                if (_svc.Account.IsLinked) await _svc.Account.UnlinkAsync();
                else
                {
                    var error = await _svc.Account.LinkAsync(s => inviteStatus.Text = s, linking.Token);
                    if (error is not null) { inviteStatus.Text = error; return; }
                }
                ShowAccount();
            }
            catch (OperationCanceledException)
            { }
            catch (Exception e) { inviteStatus.Text = "Could not reach the WELVALIO website: " + e.Message; }
            finally { if (!form.IsDisposed) account.Enabled = true; }
        };
        inviteBtn.Click += async (_, _) =>
        {
            inviteBtn.Enabled = false;
            inviteStatus.Text = "Making the invite…";
            try
            {
                // SelectedItem is never null here: there is at least one address (checked above)
                // and index 0 is selected before the dialog shows.
                var (link, error) = await _svc.CreateInviteAsync((string)address.SelectedItem!);
                if (link is null) { inviteStatus.Text = error ?? "The invite could not be made."; ShowAccount(); return; }
                inviteBox.Text = link;
                inviteBox.Visible = inviteCopy.Visible = true;
                inviteStatus.Text = "Send this link to the person at the PC you want to add (e-mail, chat). "
                    + "They open it on that PC, check that it names you, press Allow and run the file it downloads. "
                    + "That PC then joins on its own. The link works once and for 10 minutes. For now the PC must be on the same network as this one.";
            }
            catch (Exception e) { inviteStatus.Text = "Could not reach the WELVALIO website: " + e.Message; }
            finally { if (!form.IsDisposed) inviteBtn.Enabled = _svc.Account.IsLinked; }
        };
        inviteCopy.Click += (_, _) => { try { Clipboard.SetText(inviteBox.Text); inviteCopy.Text = "Copied"; } catch { } };
        // Closing the dialog stops a browser link that is still waiting.
        form.FormClosed += (_, _) => linking.Cancel();
        address.Items.AddRange(addresses);
        // A new key is made each time another address is chosen, because the key carries the
        // address the other PC uses.
        void Fill() { try { box.Text = _svc.CreatePairingKey((string)address.SelectedItem!); } catch (Exception e) { box.Text = "Could not make a key: " + e.Message; } }
        address.SelectedIndexChanged += (_, _) => Fill();
        // The handler is attached first, so this assignment already runs Fill and the first key
        // exists when the dialog opens.
        address.SelectedIndex = 0;

        var copy = new Button { Text = "Copy the key", AutoSize = true };
        copy.Click += (_, _) => { try { Clipboard.SetText(box.Text); copy.Text = "Copied"; } catch { } };
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.Cancel };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
        var head = WrappedLabel("Invite link", 580); head.Font = new Font(Font, FontStyle.Bold);
        panel.Controls.Add(head);
        panel.Controls.Add(inviteStatus);
        var call = new FlowLayoutPanel { AutoSize = true };
        call.Controls.Add(inviteBtn);
        call.Controls.Add(account);
        panel.Controls.Add(call);
        panel.Controls.Add(inviteBox);
        panel.Controls.Add(inviteCopy);
        var manual = WrappedLabel("Or a pairing key", 580); manual.Font = new Font(Font, FontStyle.Bold); manual.Margin = new Padding(3, 14, 3, 3);
        panel.Controls.Add(manual);
        panel.Controls.Add(WrappedLabel("The address the other PC uses to reach this PC:", 580));
        panel.Controls.Add(address);
        panel.Controls.Add(box);
        panel.Controls.Add(WrappedLabel("On the other PC:\n" +
                              "- ObvaTro (Windows 10 or 11): open it, choose the tab \"This PC\", press \"Let another PC manage this one\" and paste this key.\n" +
                              "- Only the small file ObvaTro-Agent.exe (also for Windows 7 and 8.1): run it, right-click its tray icon, choose \"Pair with a key…\" and paste this key.\n" +
                              "Both are in ObvaTro's folder on this PC, and on downloads.example/fleet-download.php.\n\n" +
                              "The key works once and stops working after 10 minutes. It is a secret until it is used: " +
                              "give it only to the PC it is for.", 580));
        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.Add(copy);
        buttons.Controls.Add(close);
        panel.Controls.Add(buttons);
        form.Controls.Add(panel);
        form.CancelButton = close;
        form.ShowDialog(this);
    }

    // ---------------------------------------------------------------------
    // Background running, password, what is installed

    /// <summary>
    /// Start with Windows, background running, the password of the full control panel, and what this copy can do.
    /// </summary>
    void ShowSettings()
    {
        var background = new CheckBox { Text = "Start ObvaTro when I sign in to Windows", AutoSize = true, Checked = AppSettings.StartsWithWindows };
        var keepRunning = new CheckBox { Text = "Keep running in the background when I close the window (your PCs stay connected)", AutoSize = true, Checked = _settings.RunInBackground };
        var password = new CheckBox { Text = "Password for the full control panel (optional: without it only this PC can open it)", AutoSize = true, Checked = _svc.PasswordSet, Enabled = _svc.HasPanel };
        // The password is touched only when the box was toggled; saving with it unchanged keeps
        // the current password.
        var wasOn = password.Checked;

        // A pairing key that was invited and never used should not stay valid for its whole 10 minutes.
        var cancelKeys = new Button { Text = "Cancel pairing keys nobody used", AutoSize = true };
        cancelKeys.Click += (_, _) =>
        {
            var n = _svc.CancelUnusedKeys();
            cancelKeys.Text = n == 0 ? "No unused key" : $"Cancelled {n}";
        };

        var known = string.Join("\r\n\r\n", Capabilities.All.Select(c => $"{c.Title}  ·  {Capabilities.Label(c.Needs)}\r\n    {c.Detail}"));
        var list = new TextBox
        {
            Text = known, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
            Width = 600, Height = 200,
        };
        var controls = new List<Control>
        {
            background, keepRunning, password, cancelKeys,
            WrappedLabel((Capabilities.IsInstalled ? "What ObvaTro can do (installed):" : "What ObvaTro can do (this copy is not installed):"), 600),
            list,
            WrappedLabel("ObvaTro, controller " + _svc.Host.Version + "  ·  data in " + _svc.Host.StateDir, 600),
        };
        if (OldWindows.ThisPcIsOld)
            controls.Insert(0, new Label { Text = OldWindows.Banner, AutoSize = true, MaximumSize = new Size(600, 0), ForeColor = Color.FromArgb(196, 43, 28), Font = new Font("Segoe UI", 9f, FontStyle.Bold) });
        var (box, ok) = Build("Settings", "Save", 640, controls.ToArray());
        using var dialog = box;
        if (box.ShowDialog(this) != DialogResult.OK) return;

        AppSettings.StartsWithWindows = background.Checked;
        _settings.RunInBackground = keepRunning.Checked;
        // Settings are saved before any password dialog, so cancelling that dialog does not undo
        // them.
        _settings.Save(_svc.Host.StateDir);

        if (password.Checked != wasOn)
        {
            // Turning it on opens the password dialog; turning it off clears the password at once.
            if (password.Checked) AskNewPassword();
            else _svc.ClearPassword();
        }
    }

    void AskNewPassword()
    {
        var box = new TextBox { Width = 320, UseSystemPasswordChar = true };
        var error = new Label { AutoSize = true, ForeColor = Color.FromArgb(196, 43, 28), MaximumSize = new Size(520, 0) };
        var (form, ok) = Build("Choose a password", "Turn on", 560,
            WrappedLabel("With a password on, the full control panel in your browser asks for it. This program opens it for you without asking. At least 8 characters.", 520),
            box, error);
        using var dialog = form;
        // With DialogResult None, pressing OK no longer closes the dialog. It closes only through
        // the assignment below, after SetPassword has accepted the text.
        ok.DialogResult = DialogResult.None;
        ok.Click += (_, _) =>
        {
            var problem = _svc.SetPassword(box.Text);
            if (problem is not null) { error.Text = problem; return; }
            form.DialogResult = DialogResult.OK;
        };
        form.ShowDialog(this);
    }

    static string AgentExe => Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.exe");

    /// <summary>The agent's record, read without administrator rights.</summary>
    static Managed? ReadManaged()
    {
        var machine = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "ObvaTro", "agent.json");
        var user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvaTro", "agent.json");
        // The machine-wide record, kept for the service install, is read before the per-user one.
        // The first file with a non-empty Host wins, and unreadable or malformed files are
        // skipped.
        foreach (var (path, service) in new[] { (machine, true), (user, false) })
        {
            try
            {
                if (!File.Exists(path)) continue;
                using var doc = JsonDocument.Parse(File.ReadAllText(path));
                var host = doc.RootElement.TryGetProperty("Host", out var h) ? h.GetString() ?? "" : "";
                if (host.Length == 0) continue;
                // A missing or invalid PairedAt becomes MinValue, which ShowThisPc treats as "date
                // unknown" and leaves out.
                var when = doc.RootElement.TryGetProperty("PairedAt", out var w) && w.TryGetDateTimeOffset(out var dt) ? dt : DateTimeOffset.MinValue;
                return new Managed(host, when, service);
            }
            catch { }
        }
        return null;
    }

    /// <summary>
    /// The WELVALIO account of this PC. Invites carry that account's name, so the other person can tell the
    /// request is really from this PC.
    /// </summary>
    async Task AccountClickAsync()
    {
        _accountButton.Enabled = false;
        try
        {
            if (_svc.Account.IsLinked) await _svc.Account.UnlinkAsync();
            else
            {
                // This button has no cancel path, so linking runs until the service returns.
                var error = await _svc.Account.LinkAsync(s => _accountButton.Text = s, CancellationToken.None);
                if (error is not null) Say("Could not link", error);
            }
        }
        catch (Exception e) { Say("Could not reach the WELVALIO website", e.Message); }
        // Re-enabled after both success and a caught error, then relabelled from the new state.
        _accountButton.Enabled = true;
        ShowAccountButton();
    }

    void ShowAccountButton()
    {
        _accountButton.Text = _svc.Account.IsLinked ? "Linked: " + _svc.Account.Name + " (unlink)" : "Link account";
    }

    void ShowThisPc()
    {
        using var form = Dialog("This PC", 600);
        var title = new Label { AutoSize = true, Font = new Font("Segoe UI", 12f, FontStyle.Bold), MaximumSize = new Size(560, 0) };
        var sub = WrappedLabel("");
        var explain = WrappedLabel(""); explain.ForeColor = Color.DimGray;
        var pair = new Button { Text = "Let another PC manage this one…", AutoSize = true };
        var service = new Button { Text = "Keep it running in the background…", AutoSize = true };
        var stop = new Button { Text = "Stop being managed…", AutoSize = true };

        void Fill()
        {
            var managed = ReadManaged();
            // A service install counts as running even when no agent process is visible in this
            // session.
            var running = Process.GetProcessesByName("ObvaTro-Agent").Length > 0 || (managed?.Service ?? false);
            if (managed is null)
            {
                title.Text = "No other PC manages this PC";
                sub.Text = "Nobody can see it or give it orders. That is how it should be unless you want it managed.";
                explain.Text = "Want a PC of yours to look after this one (check it, update a program, restart a service, read a log)? " +
                               "Press the first button and paste the key from that PC.";
            }
            else
            {
                title.Text = "Managed by " + managed.Host;
                sub.Text = (running ? "Connected in the background" : "Paired, but not running right now")
                           + (managed.PairedAt > DateTimeOffset.MinValue ? $" · since {managed.PairedAt.LocalDateTime:d MMM yyyy}" : "");
                explain.Text = managed.Service
                    ? "This PC answers even when nobody is signed in. You can stop it at any time."
                    : "This PC answers while you are signed in to Windows. To make it answer all the time, even after a restart with nobody signed in, keep it running in the background.";
            }
            pair.Text = managed is null ? "Let another PC manage this one…" : "Pair with another PC…";
            // The background-service offer appears only for a per-user pairing; stop appears
            // whenever any pairing exists.
            service.Visible = managed is not null && !managed.Service;
            stop.Visible = managed is not null;
        }

        // Each action is followed by Fill, so the buttons that are shown match the new state.
        pair.Click += async (_, _) => { await PairThisPcAsync(); Fill(); };
        service.Click += async (_, _) => { await KeepRunningAsync(); Fill(); };
        stop.Click += async (_, _) => { await StopBeingManagedAsync(); Fill(); };

        var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false };
        buttons.Controls.AddRange(new Control[] { pair, service, stop });
        var close = new Button { Text = "Close", AutoSize = true, DialogResult = DialogResult.OK };
        var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, AutoSize = true, Dock = DockStyle.Fill };
        foreach (var c in new Control[] { title, sub, explain, buttons, close })
        {
            c.Margin = new Padding(0, 0, 0, 10);
            panel.Controls.Add(c);
        }
        form.Controls.Add(panel);
        form.AcceptButton = close;
        form.CancelButton = close;

        Fill();
        // The helper runs elevated in its own process, so the dialog rereads the record every 3 s
        // to show its effect. The timer is stopped and disposed once the modal dialog returns.
        var refresh = new System.Windows.Forms.Timer { Interval = 3000 };
        refresh.Tick += (_, _) => Fill();
        refresh.Start();
        form.ShowDialog(this);
        refresh.Stop();
        refresh.Dispose();
    }

    /// <summary>Runs the agent helper with administrator rights (Windows asks for them).</summary>
    (bool Launched, int Code) RunHelper(string arguments)
    {
        // Without the helper nothing can be done with administrator rights.
        if (!File.Exists(AgentExe))
        {
            Say("The helper file is missing", "ObvaTro-Agent.exe should be in the same folder as ObvaTro.exe. Run ObvaTro's Setup again.");
            // -1, unlike a refused administrator question (0): the callers say nothing more.
            return (false, -1);
        }
        try
        {
            var start = new ProcessStartInfo(AgentExe, arguments)
            {
                UseShellExecute = true, Verb = "runas",
                WorkingDirectory = AppContext.BaseDirectory,
            };
            using var p = Process.Start(start)!;
            // In pairing mode the helper reports through its result file, so it is not waited for.
            if (arguments.StartsWith("--pair", StringComparison.Ordinal)) return (true, 0);
            p.WaitForExit();
            return (true, p.ExitCode);
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return (false, 0);   // the administrator question was refused
        }
    }

    async Task PairThisPcAsync()
    {
        var box = new TextBox { Multiline = true, Width = 560, Height = 90, ScrollBars = ScrollBars.Vertical };
        var (form, ok) = Build("Let another PC manage this one", "Pair", 600,
            WrappedLabel("On the PC that will manage this one: open ObvaTro, press Add a PC, and copy the key it shows. " +
                  "The key works once and for 10 minutes. Paste it here:", 560), box);
        using var dialog = form;
        if (form.ShowDialog(this) != DialogResult.OK) return;

        // All whitespace is removed, so a key that was wrapped or split across lines when pasted
        // still reads as one piece.
        var text = Regex.Replace(box.Text, @"\s+", "");
        // The key goes inside double quotes on the helper's command line, so text containing a
        // quote is refused before it is unpacked.
        var parsed = text.Contains('"') ? null : PairingKey.Unpack(text);
        if (parsed is null) { Say("That is not a pairing key", "Copy the whole key from Add a PC on the other PC and paste it again."); return; }
        if (parsed.Expired) { Say("That key has expired", "A key works for 10 minutes. Press Add a PC on the other PC to get a new one."); return; }
        // On old Windows, being managed needs an extra confirmation with the notice.
        if (OldWindows.ThisPcIsOld && !Ask("Unsafe Windows", OldWindows.Notice + "\n\nLet " + parsed.Host + " manage this PC anyway?")) return;

        // The helper writes its answer to this file.
        var resultFile = Path.Combine(Path.GetTempPath(), "obvatro-pair-" + Guid.NewGuid().ToString("N") + ".txt");
        // Pairing is not waited for: the helper writes "OK" or an error text to resultFile, and
        // that file is polled below.
        var (launched, code) = RunHelper("--pair \"" + text + "\" --result \"" + resultFile + "\"");
        if (!launched && code < 0) return;
        if (!launched) { Say("Nothing was changed", "Windows' administrator question was not approved, so this PC was not paired."); return; }

        string? answer = null;
        // 60 polls of 500 ms give the 30 seconds promised in the "No answer yet" message; keep the
        // two in step.
        for (var i = 0; i < 60 && answer is null; i++)
        {
            await Task.Delay(500);
            try { if (File.Exists(resultFile)) answer = File.ReadAllText(resultFile).Trim(); }
            catch (IOException) { }   // written but still locked for a moment
        }
        // The result file is deleted whatever the answer was, including when no answer came.
        try { File.Delete(resultFile); } catch { }

        if (answer == "OK")
            Say("Paired", "This PC is now managed from " + parsed.Host + ". It shows as online there in a few seconds.");
        else if (answer is not null)
            Say("Pairing did not work", answer + "\n\nThe key works once and for 10 minutes: if it was used or is old, press Add a PC on the other PC to get a new one.");
        else
            Say("No answer yet", "The helper did not report back within 30 seconds. Look at this window again in a moment; " +
                                 "if it still does not say “Managed by”, the log is in %APPDATA%\\ObvaTro\\agent.log.");
    }

    async Task KeepRunningAsync()
    {
        if (!Ask("Keep it running in the background?",
            "This PC then answers all the time, also after a restart and when nobody is signed in. It runs as a Windows service named ObvaTroAgent. Windows asks for an administrator's approval once."))
            return;
        // RunHelper blocks until the elevated helper exits, so it runs off the UI thread.
        var (launched, code) = await Task.Run(() => RunHelper("--install-service"));
        if (!launched && code < 0) return;
        if (!launched) Say("Nothing was changed", "Windows' administrator question was not approved.");
        else if (code != 0) Say("It did not work", "The service could not be set up (code " + code + "). The helper's log is in %APPDATA%\\ObvaTro\\agent.log.");
    }

    async Task StopBeingManagedAsync()
    {
        var managed = ReadManaged();
        if (managed is null) return;
        if (!Ask("Stop being managed by " + managed.Host + "?",
            "That PC can no longer see this one or give it orders. Nothing on this PC is deleted. To be managed again, pair with a new key. Windows asks for an administrator's approval."))
            return;
        var (launched, code) = await Task.Run(() => RunHelper("--unpair"));
        if (!launched && code < 0) return;
        if (!launched) Say("Nothing was changed", "Windows' administrator question was not approved.");
        else if (code != 0) Say("It did not fully work", "The helper reported code " + code + ". Look at this window again; if it still says managed, use the ObvaTro helper's icon in the tray.");
    }

    /// <summary>
    /// PairedAt is MinValue when the record has no readable date.
    /// </summary>
    sealed record Managed(string Host, DateTimeOffset PairedAt, bool Service);

    // One PC in the "Add a PC" list.
    sealed record FoundItem(FoundPc Pc, string Label)
    {
        public override string ToString() => Label;
    }
}
