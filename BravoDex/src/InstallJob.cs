using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;

namespace BravoDex {
    // Does the actual install: unpack into a staging folder beside the real one,
    // swap it in, then wire up Start menu / desktop / Settings > Apps.
    sealed class InstallJob {
        public Payload Payload;
        public string Dir;              // what the user chose
        public bool DesktopShortcut;
        public bool CloseApp = true;
        public string Variant = "modern";
        public bool UninstallFirst;     // remove the previous copy before unpacking
        public string PreviousDir;      // the copy being replaced, when there is one
        public string FinalDir;         // where it really went, after the name fix-ups

        /// <summary>
        /// Turns the typed folder into the real target, or throws InvalidOperationException with a
        /// message for the user. Environment variables are expanded and trailing slashes dropped.
        /// </summary>
        public static string Resolve(string chosen) {
            if (string.IsNullOrWhiteSpace(chosen)) throw new InvalidOperationException("Choose a folder to install WELVALIO Fleet in.");
            string full;
            try { full = Path.GetFullPath(Environment.ExpandEnvironmentVariables(chosen.Trim())).TrimEnd('\\', '/'); }
            catch (Exception) { throw new InvalidOperationException("That is not a valid folder name."); }
            // After the trim, a drive root such as C:\ is two characters long.
            if (full.Length <= 3) throw new InvalidOperationException("Choose a folder, not a whole drive.");
            if (Fits(full)) return full;
            // A non-empty folder that is not a previous WELVALIO Fleet install gets a
            // subfolder inside it, like every other installer.
            string inside = Path.Combine(full, "ObvaTro");
            if (Fits(inside)) return inside;
            throw new InvalidOperationException("That folder already has other files in it and is not a WELVALIO Fleet folder. Choose an empty folder or a new one.");
        }
        static bool Fits(string dir) {
            // A folder can be used when it is missing, empty, or already holds the app's exe, as a
            // previous copy does.
            return !Directory.Exists(dir) || Sys.IsEmptyDir(dir) || File.Exists(Path.Combine(dir, "WELVALIO-Fleet.exe"));
        }

        public void Run(Action<int, string> report) {
            FinalDir = Resolve(Dir);
            // The write test runs in the parent because the staging and .old folders are created
            // there, beside the target.
            string parent = Path.GetDirectoryName(FinalDir);
            try {
                Directory.CreateDirectory(parent);
                string probe = Path.Combine(parent, ".filesync-write-test-" + Guid.NewGuid().ToString("N"));
                File.WriteAllText(probe, "x");
                File.Delete(probe);
            } catch (UnauthorizedAccessException) {
                throw new InvalidOperationException(
                    "Windows does not let a normal user write in that folder (it would need administrator rights). Choose a folder in your own profile, for example " + Sys.DefaultDir + ".");
            }

            if (CloseApp) {
                report(1, "Closing WELVALIO Fleet");
                Sys.CloseRunning(null);
            }

            string work = Path.Combine(Path.GetTempPath(), "filesync-setup-" + Guid.NewGuid().ToString("N"));
            // Staging sits beside the target so the swap is a Directory.Move on the same volume. A
            // move across volumes throws IOException.
            string staging = FinalDir + ".setup";
            Directory.CreateDirectory(work);
            try {
                // Clears staging left over from an interrupted run.
                if (Directory.Exists(staging)) Sys.DeleteDir(staging);
                Directory.CreateDirectory(staging);

                report(2, "Preparing");
                string sevenZip = Unpack("7z.exe", work);
                Unpack("7z.dll", work);
                string archive = Path.Combine(work, "payload.7z");
                report(3, "Reading the installer");
                // Reading fills 3–15 and copying fills 15–95. At p = 50 these give 9 and 55.
                Payload.CopyArchiveTo(archive, delegate(int p) { report(3 + p * 12 / 100, "Reading the installer"); });
                // Only the variant's subfolder is extracted, so the app lands in
                // staging\<variant>.
                Extract(sevenZip, archive, staging, Variant, delegate(int p) { report(15 + p * 80 / 100, "Copying files"); });

                string app = Path.Combine(staging, Variant);
                if (!File.Exists(Path.Combine(app, "WELVALIO-Fleet.exe"))) throw new InvalidOperationException("The installer file is damaged (WELVALIO Fleet is missing from it). Download it again.");

                if (UninstallFirst && !string.IsNullOrEmpty(PreviousDir)) report(95, "Removing the previous version");
                // Read before the clean install removes the desktop shortcut, which Register recreates.
                bool hadDesktop = File.Exists(Sys.DesktopLink) || File.Exists(Sys.OldDesktopLink);
                // The previous copy is removed only after the new files have been checked, so a
                // damaged payload leaves it in place.
                try { if (UninstallFirst && !string.IsNullOrEmpty(PreviousDir)) Sys.RemovePrevious(PreviousDir, FinalDir); }
                catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { throw new InvalidOperationException(InUse); }
                report(96, "Finishing");
                Swap(app, FinalDir);
                Register(hadDesktop);
                report(100, "Done");
            } finally {
                Sys.DeleteDirQuiet(work);
                Sys.DeleteDirQuiet(staging);
            }
        }

        const string InUse = "WELVALIO Fleet's folder is in use. Close WELVALIO Fleet (also from the tray icon near the clock) and try again.";

        /// <summary>
        /// The current copy is renamed aside rather than deleted, so it can be put back if the new
        /// one can't be moved in.
        /// </summary>
        static void Swap(string staging, string target) {
            if (!Directory.Exists(target)) { Directory.Move(staging, target); return; }
            string old = target + ".old";
            if (Directory.Exists(old)) Sys.DeleteDir(old);
            try { Directory.Move(target, old); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
                { throw new InvalidOperationException(InUse); }
            try { Directory.Move(staging, target); }
            catch (Exception) { Directory.Move(old, target); throw; }  // put the old copy back
            Sys.DeleteDirQuiet(old);
        }

        void Register(bool hadDesktop) {
            string exe = Path.Combine(FinalDir, "WELVALIO-Fleet.exe");
            Sys.TryDelete(Sys.OldStartMenuLink);
            // An existing desktop shortcut is recreated even when the box is unchecked.
            Sys.TryDelete(Sys.OldDesktopLink);
            Sys.MakeShortcut(Sys.StartMenuLink, exe, FinalDir, "WELVALIO Fleet - look after your PCs from one place");
            if (DesktopShortcut || hadDesktop) Sys.MakeShortcut(Sys.DesktopLink, exe, FinalDir, "WELVALIO Fleet - look after your PCs from one place");

            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObvaTro")) {
                string uninstaller = Path.Combine(FinalDir, "Uninstall.exe");
                key.SetValue("DisplayName", "WELVALIO Fleet");
                key.SetValue("DisplayVersion", Sys.Version);
                key.SetValue("Publisher", "The WELVALIO Initiative");
                key.SetValue("InstallLocation", FinalDir);
                key.SetValue("DisplayIcon", exe);
                key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                // EstimatedSize is in KB and must fit a DWORD: 300 MB gives 307200.
                key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, Payload.UnpackedBytes / 1024), Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoModify", 1, Microsoft.Win32.RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, Microsoft.Win32.RegistryValueKind.DWord);
                // The uninstall commands are only written when the payload brought Uninstall.exe.
                if (File.Exists(uninstaller)) {
                    key.SetValue("UninstallString", "\"" + uninstaller + "\"");
                    key.SetValue("QuietUninstallString", "\"" + uninstaller + "\" /S");
                }
            }
        }

        static string Unpack(string name, string folder) {
            string target = Path.Combine(folder, name);
            using (Stream res = Assembly.GetExecutingAssembly().GetManifestResourceStream(name)) {
                if (res == null) throw new InvalidOperationException("The installer is incomplete (" + name + " is missing).");
                using (var output = File.Create(target)) res.CopyTo(output);
            }
            return target;
        }

        // 7-Zip writes a percentage as it goes; read it so the progress bar moves.
        static void Extract(string sevenZip, string archive, string into, string variant, Action<int> percent) {
            // -bsp1 sends progress to stdout and -bso0 silences the normal output, so stdout
            // carries little but percentages. -y answers every prompt.
            var psi = new ProcessStartInfo(sevenZip, "x \"" + archive + "\" -o\"" + into + "\" \"" + variant + "\\*\" -y -bsp1 -bso0") {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                WorkingDirectory = Path.GetDirectoryName(sevenZip)
            };
            using (var p = Process.Start(psi)) {
                var errors = new StringBuilder();
                p.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { if (e.Data != null) errors.AppendLine(e.Data); };
                // stderr is read asynchronously so that a full error pipe can't stall 7-Zip while
                // stdout is being read.
                p.BeginErrorReadLine();
                var word = new StringBuilder();
                int last = -1;
                int c;
                // The output is read per character, not per line, so each percentage is seen as
                // soon as it is written.
                while ((c = p.StandardOutput.Read()) >= 0) {
                    char ch = (char)c;
                    if (ch >= '0' && ch <= '9') { word.Append(ch); continue; }
                    // A run of 1–3 digits directly followed by '%' is a percentage. Any other
                    // character drops the digits: in "42% 13" only 42 counts.
                    if (ch == '%' && word.Length > 0 && word.Length <= 3) {
                        int n = Math.Min(100, int.Parse(word.ToString()));
                        if (n != last) { last = n; percent(n); }
                    }
                    word.Clear();
                }
                p.WaitForExit();
                if (p.ExitCode != 0) throw new InvalidOperationException("Unpacking failed (7-Zip code " + p.ExitCode + "). " + errors.ToString().Trim() +
                                                                          "\nThere may not be enough free space, or the installer file is damaged.");
            }
        }
    }
}
