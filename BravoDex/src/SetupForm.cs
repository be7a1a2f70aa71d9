using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace BravoDex {
    // One small window: welcome, where to install, progress, done. Fresh install
    // goes Welcome → Location → Install; update and downgrade go Welcome → Install.
    sealed class SetupForm : Form {
        enum Page { Welcome, Location, Working, Done, Failed }

        readonly Panel _header = new Panel(), _welcome = new Panel(), _location = new Panel(), _working = new Panel(), _done = new Panel();
        readonly Button _back = new Button(), _next = new Button(), _cancel = new Button();
        readonly Label _title = new Label(), _subtitle = new Label();
        readonly TextBox _path = new TextBox();
        readonly Label _space = new Label(), _status = new Label(), _doneText = new Label();
        readonly ProgressBar _bar = new ProgressBar();
        readonly CheckBox _desktop = new CheckBox(), _start = new CheckBox(), _uninstallFirst = new CheckBox();
        readonly LinkLabel _elsewhere = new LinkLabel();
        readonly Label _welcomeText = new Label();
        readonly Payload _payload;
        readonly string _variant;   // which build this computer gets: modern or legacy
        readonly string _existingDir;
        readonly string _installedVersion;
        /// <summary>
        /// A fresh install counts as 1, so it shares the update wording.
        /// </summary>
        readonly int _direction;    // below 0 downgrade, 0 reinstall, above 0 update or fresh install
        bool IsExisting { get { return _existingDir != null; } }
        Page _page;
        string _installedTo;
        /// <summary>
        /// This becomes 0 only when Finish is pressed on the Done page. Any other way of closing
        /// reports 1.
        /// </summary>
        public int ExitCode = 1;

        public SetupForm(Payload payload, string dir, string existingDir, string installedVersion, string variant) {
            _variant = variant;
            _payload = payload;
            _existingDir = existingDir;
            _installedVersion = installedVersion;
            _direction = existingDir == null ? 1 : Sys.CompareVersions(Sys.Version, installedVersion);

            Text = "BravoDex";
            ClientSize = new Size(620, 420);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Font = new Font("Segoe UI", 9.5f);
            // The associated icon may be missing or unreadable, so the stock application icon is
            // the fallback.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application; }
            catch (Exception) { Icon = SystemIcons.Application; }

            _header.Dock = DockStyle.Top;
            _header.Height = 78;
            _header.BackColor = Color.White;
            _title.Font = new Font("Segoe UI Semibold", 15f);
            _title.AutoSize = false; _title.SetBounds(24, 12, 570, 32);
            _subtitle.ForeColor = Color.FromArgb(90, 90, 90);
            _subtitle.AutoSize = false; _subtitle.SetBounds(26, 46, 570, 24);
            _header.Controls.Add(_title);
            _header.Controls.Add(_subtitle);
            // Draws a one-pixel grey line along the bottom edge of the header.
            _header.Paint += delegate(object s, PaintEventArgs e) { e.Graphics.DrawLine(Pens.Gainsboro, 0, _header.Height - 1, _header.Width, _header.Height - 1); };

            var buttons = new Panel { Dock = DockStyle.Bottom, Height = 62, BackColor = Color.FromArgb(244, 244, 244) };
            _cancel.Text = "Cancel"; _cancel.SetBounds(510, 15, 94, 32);
            _next.Text = "Next"; _next.SetBounds(408, 15, 94, 32);
            _back.Text = "Back"; _back.SetBounds(306, 15, 94, 32);
            buttons.Controls.AddRange(new Control[] { _back, _next, _cancel });
            _next.Click += delegate { OnNext(); };
            // Back is only visible on Location, and Location is only reached from Welcome, so Back
            // always leads there.
            _back.Click += delegate { Show(Page.Welcome); };
            _cancel.Click += delegate { Close(); };
            AcceptButton = _next;

            var pages = new Panel { Dock = DockStyle.Fill };
            Controls.Add(pages);
            Controls.Add(buttons);
            Controls.Add(_header);   // added last, so it is docked first and the pages fill the space below it

            // Failed has no panel of its own. It reuses _done, with a different text colour and no
            // Start box.
            foreach (var page in new Panel[] { _welcome, _location, _working, _done }) {
                page.Dock = DockStyle.Fill;
                page.Visible = false;
                pages.Controls.Add(page);
            }
            BuildWelcome();
            BuildLocation(dir);
            BuildWorking();
            BuildDone();
            Show(Page.Welcome);

            FormClosing += delegate(object s, FormClosingEventArgs e) {
                // The job runs on a worker thread and posts its results back with BeginInvoke, so
                // the window must stay open until it ends.
                if (_page == Page.Working) { e.Cancel = true; return; }
                // Done and Failed close without asking.
                if (_page == Page.Welcome || _page == Page.Location)
                    if (MessageBox.Show(this, IsExisting ? "Quit Setup? WELVALIO Fleet stays as it is now." : "WELVALIO Fleet is not installed yet. Quit Setup?",
                        "BravoDex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                        e.Cancel = true;
            };
        }

        string VersionLine() {
            string existing = _installedVersion ?? "an unknown version";
            if (_direction > 0)
                return "WELVALIO Fleet " + existing + " is installed on this computer.\r\n\r\n" +
                       "You are about to update from " + existing + " to " + Sys.Version + ". Your PCs and settings are not touched.";
            if (_direction == 0)
                return "WELVALIO Fleet " + existing + " is already installed on this computer. This setup is the same version, so it will reinstall it. Your PCs and settings are not touched.";
            return "WELVALIO Fleet " + existing + " is installed on this computer. This setup is older: it is version " + Sys.Version + ".\r\n\r\n" +
                   "You are about to DOWNGRADE from " + existing + " to " + Sys.Version + ". Your photos, files and settings are not touched, but the older version may not understand settings saved by the newer one.";
        }

        void BuildWelcome() {
            _welcomeText.AutoSize = false;
            // A fresh install has no checkbox or link below the text, so the text gets the extra
            // height.
            _welcomeText.Bounds = new Rectangle(28, 22, 560, IsExisting ? 110 : 250);

            if (IsExisting) {
                _welcomeText.Text = VersionLine();
                if (_direction < 0) _welcomeText.ForeColor = Color.Firebrick;
                _uninstallFirst.Text = "Uninstall the previous version first, then install this one (a clean install)";
                _uninstallFirst.AutoSize = true;
                _uninstallFirst.Location = new Point(30, 146);
                var note = new Label { AutoSize = false, Bounds = new Rectangle(48, 172, 536, 48), ForeColor = Color.FromArgb(90, 90, 90),
                    Text = "Removes the old program files, shortcuts and Settings > Apps entry before installing. Only needed if something is wrong with the installation." };
                _elsewhere.Text = "Install in a different folder…";
                _elsewhere.AutoSize = true;
                _elsewhere.Location = new Point(30, 232);
                // A different folder for an existing copy goes through Location. There,
                // BeginInstall asks the downgrade question.
                _elsewhere.LinkClicked += delegate { Show(Page.Location); };
                _welcome.Controls.AddRange(new Control[] { _welcomeText, _uninstallFirst, note, _elsewhere });
                return;
            }

            _welcomeText.Text =
                "WELVALIO Fleet looks after the Windows PCs of your company from one window: see which are on, update a program, restart a service, read a log. Put it on every PC you manage.\r\n\r\n" +
                "Setup will install WELVALIO Fleet " + Sys.Version + " on this computer. It does not need administrator rights.\r\n\r\n" +
                (_variant == "legacy"
                    ? "This computer runs an older Windows (7, 8 or 8.1), so Setup puts in the build made for it. It works the same; the window is plainer. " +
                      "Microsoft no longer updates these Windows versions, so WELVALIO Fleet tells you plainly that they are not safe.\r\n\r\n"
                    : "") +
                "Click Next to choose where to put it.";
            _welcome.Controls.Add(_welcomeText);
        }

        void BuildLocation(string dir) {
            var label = new Label { Text = "WELVALIO Fleet will be installed in this folder:", AutoSize = false, Bounds = new Rectangle(28, 20, 560, 24) };
            _path.SetBounds(30, 50, 450, 27);
            _path.Text = dir;
            var browse = new Button { Text = "Browse…", Bounds = new Rectangle(490, 48, 94, 30) };
            browse.Click += delegate {
                using (var ui = new FolderBrowserDialog { Description = "Choose the folder to install WELVALIO Fleet in" }) {
                    // The dialog only starts in the typed folder if it exists. Otherwise it starts
                    // at its own default.
                    ui.SelectedPath = Directory.Exists(_path.Text) ? _path.Text : "";
                    if (ui.ShowDialog(this) == DialogResult.OK) _path.Text = ui.SelectedPath;
                }
            };
            // This runs on every keystroke, so UpdateSpace has to cope with half-typed paths.
            _path.TextChanged += delegate { UpdateSpace(); };

            _space.AutoSize = false; _space.SetBounds(30, 88, 554, 24);
            _space.ForeColor = Color.FromArgb(90, 90, 90);
            var note = new Label {
                AutoSize = false, Bounds = new Rectangle(30, 120, 554, 60), ForeColor = Color.FromArgb(90, 90, 90),
                Text = "The suggested folder is inside your own user profile, so no administrator rights are needed. Your PC list and settings are kept in your own profile, not in this folder, so updating never loses them."
            };
            _desktop.Text = "Put a WELVALIO Fleet icon on the desktop (the Start menu icon is always added)";
            _desktop.AutoSize = true;
            _desktop.Location = new Point(30, 200);
            _location.Controls.AddRange(new Control[] { label, _path, browse, _space, note, _desktop });
        }

        void BuildWorking() {
            _status.AutoSize = false; _status.SetBounds(30, 60, 554, 26);
            _status.Text = "Starting…";
            _bar.SetBounds(30, 94, 554, 24);
            _bar.Minimum = 0; _bar.Maximum = 100;
            var info = new Label { AutoSize = false, Bounds = new Rectangle(30, 130, 554, 24), ForeColor = Color.FromArgb(90, 90, 90),
                Text = "This takes a minute. Please do not turn off the computer." };
            _working.Controls.AddRange(new Control[] { _status, _bar, info });
        }

        void BuildDone() {
            _doneText.AutoSize = false;
            _doneText.SetBounds(30, 28, 554, 150);
            _start.Text = "Start WELVALIO Fleet now";
            _start.Checked = true;
            _start.AutoSize = true;
            _start.Location = new Point(30, 200);
            _done.Controls.AddRange(new Control[] { _doneText, _start });
        }

        void UpdateSpace() {
            try {
                var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(_path.Text.Trim())));
                _space.Text = "Needs about " + Sys.FormatBytes(_payload.UnpackedBytes) + ". Free on that drive: " + Sys.FormatBytes(drive.AvailableFreeSpace) + ".";
                // A warning only, and the install is not blocked. Free space under 1.2 times the
                // unpacked size turns red: for 100 MB unpacked, less than 120 MB free.
                _space.ForeColor = drive.AvailableFreeSpace < _payload.UnpackedBytes * 1.2 ? Color.Firebrick : Color.FromArgb(90, 90, 90);
            } catch (Exception) { _space.Text = "Needs about " + Sys.FormatBytes(_payload.UnpackedBytes) + "."; }
        }

        void Show(Page page) {
            _page = page;
            _welcome.Visible = page == Page.Welcome;
            _location.Visible = page == Page.Location;
            _working.Visible = page == Page.Working;
            _done.Visible = page == Page.Done || page == Page.Failed;
            _back.Visible = page == Page.Location;
            // Once the install starts there is nothing left to cancel. Done and Failed close
            // through Next.
            _cancel.Visible = page == Page.Welcome || page == Page.Location;
            // Next is enabled again when the job switches to Done or Failed.
            _next.Enabled = page != Page.Working;

            if (page == Page.Welcome) {
                if (!IsExisting) { _title.Text = "Welcome to WELVALIO Fleet"; _subtitle.Text = "Version " + Sys.Version; _next.Text = "Next"; }
                else {
                    _title.Text = _direction < 0 ? "Downgrade WELVALIO Fleet" : (_direction == 0 ? "Reinstall WELVALIO Fleet" : "Update WELVALIO Fleet");
                    _subtitle.Text = (_installedVersion ?? "?") + "  →  " + Sys.Version;
                    _next.Text = _direction < 0 ? "Downgrade" : (_direction == 0 ? "Reinstall" : "Update");
                }
                // "Downgrade" and "Reinstall" need a wider button. Its right edge stays at 502, 8
                // px left of Cancel at 510: a width of 110 gives Left 392.
                _next.Width = IsExisting ? 110 : 94;
                _next.Left = 502 - _next.Width;
            } else if (page == Page.Location) {
                _title.Text = "Where to install"; _subtitle.Text = "Choose a folder, then press Install.";
                // The width and position are reset because Welcome may have widened the button.
                _next.Text = "Install"; _next.Width = 94; _next.Left = 408;
                // The initial path was set before the TextChanged handler was attached, so the
                // figure has to be computed here as well.
                UpdateSpace();
            } else if (page == Page.Working) {
                // Reinstall and downgrade use the install wording, and only a real update says
                // "Updating".
                _title.Text = IsExisting && _direction > 0 ? "Updating WELVALIO Fleet" : "Installing WELVALIO Fleet";
                _subtitle.Text = "Please wait…";
            } else if (page == Page.Done) {
                _title.Text = IsExisting && _direction > 0 ? "WELVALIO Fleet is updated" : "WELVALIO Fleet is installed";
                _subtitle.Text = "Setup finished.";
                _doneText.ForeColor = SystemColors.ControlText;
                _start.Visible = true;
                _next.Text = "Finish";
            } else if (page == Page.Failed) {
                _title.Text = "Setup could not finish";
                _subtitle.Text = "Nothing was changed on your computer.";
                _doneText.ForeColor = Color.Firebrick;
                _start.Visible = false;
                _next.Text = "Close";
            }
        }

        void OnNext() {
            // A fresh install picks a folder first. An existing copy is installed straight into
            // its folder, after a downgrade is confirmed.
            if (_page == Page.Welcome) { if (!IsExisting) Show(Page.Location); else if (ConfirmDowngrade()) BeginInstall(); }
            else if (_page == Page.Location) BeginInstall();
            else if (_page == Page.Done) { ExitCode = 0; if (_start.Checked && _installedTo != null) { try { Installer.Launch(_installedTo); } catch (Exception) { } } Close(); }
            else if (_page == Page.Failed) Close();
            // Working: the button stays disabled until the install ends
        }

        bool ConfirmDowngrade() {
            // Update, reinstall and fresh install need no confirmation.
            if (_direction >= 0) return true;
            return MessageBox.Show(this,
                "You are about to go from version " + (_installedVersion ?? "?") + " back to the older version " + Sys.Version + ".\n\n" +
                "Your settings and data are not touched, but the older version may not understand settings saved by the newer one.\n\n" +
                "Downgrade anyway?", "BravoDex", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }

        void BeginInstall() {
            // Coming from Welcome, OnNext has already asked. Only the Location route for an
            // existing copy asks here.
            if (_page == Page.Location && IsExisting && !ConfirmDowngrade()) return;

            string dir;
            // Resolve throws only messages meant for the user, so they are shown as they are, and
            // the user stays on the current page.
            try { dir = InstallJob.Resolve(_path.Text); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "BravoDex", MessageBoxButtons.OK, MessageBoxIcon.Warning); return; }
            // The job always closes the running app in window mode (CloseApp below), so the user
            // agrees to that first.
            if (Sys.Running(null).Count > 0 && MessageBox.Show(this, "WELVALIO Fleet is running and has to be closed to continue. Close it now?", "BravoDex",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Resolve returns the typed folder itself unless it fell back to a subfolder. A
            // different result means the subfolder is used.
            if (dir != Path.GetFullPath(Environment.ExpandEnvironmentVariables(_path.Text.Trim())).TrimEnd('\\', '/')) {
                if (MessageBox.Show(this, "That folder already has other files, so WELVALIO Fleet goes into a new folder inside it:\n\n" + dir + "\n\nContinue?",
                    "BravoDex", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }

            Show(Page.Working);
            var job = new InstallJob { Payload = _payload, Variant = _variant, Dir = dir, DesktopShortcut = _desktop.Checked, CloseApp = true, UninstallFirst = IsExisting && _uninstallFirst.Checked, PreviousDir = _existingDir };
            // The job runs off the UI thread so the window keeps painting. Every change to a
            // control goes through BeginInvoke.
            Task.Run(delegate() {
                try {
                    job.Run(delegate(int p, string s) {
                        // ProgressBar.Value throws outside Minimum..Maximum, so the value is
                        // clamped to 0..100.
                        BeginInvoke(new Action(delegate { _bar.Value = Math.Max(0, Math.Min(100, p)); _status.Text = s + "…"; }));
                    });
                    BeginInvoke(new Action(delegate {
                        _installedTo = job.FinalDir;
                        // A reinstall (direction 0) uses the plain "is now installed" wording.
                        _doneText.Text = (IsExisting && _direction != 0
                                ? "WELVALIO Fleet was " + (_direction < 0 ? "downgraded" : "updated") + " from " + (_installedVersion ?? "the earlier version") + " to " + Sys.Version
                                : "WELVALIO Fleet " + Sys.Version + " is now installed") + " in:\r\n\r\n" +
                            job.FinalDir + "\r\n\r\nYou can start it from the Start menu. To remove it later, use Settings > Apps, or Uninstall.exe in that folder.";
                        Show(Page.Done);
                    }));
                } catch (Exception e) {
                    // The message is shown as it is. The job's own failures are already worded for
                    // the user.
                    BeginInvoke(new Action(delegate { _doneText.Text = e.Message; Show(Page.Failed); }));
                }
            });
        }
    }
}
