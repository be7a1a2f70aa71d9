using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

namespace BravoDex {
    static class Installer {
        public static int Run(Payload payload, Options options) {
            string existing = Sys.InstalledDir();
            // A folder given in the options wins, then the existing copy's folder so an update
            // replaces it in place, and otherwise the default folder.
            string dir = options.Dir ?? existing ?? Sys.DefaultDir;
            string installedVersion = existing == null ? null : Sys.InstalledVersion(existing);

            if (options.Silent) {
                // Silent mode has no one to ask, so installing an older version is refused unless
                // the options allow it. When the installed version can't be read, this check is
                // skipped.
                if (installedVersion != null && Sys.CompareVersions(Sys.Version, installedVersion) < 0 && !options.AllowDowngrade)
                    throw new InvalidOperationException("Version " + installedVersion + " is installed, which is newer than this setup (" + Sys.Version + "). " +
                        "Nothing was changed. Add /ALLOWDOWNGRADE to install the older version.");
                var job = new InstallJob { Payload = payload, Dir = dir, DesktopShortcut = options.Desktop,
                    CloseApp = !options.NoClose, Variant = Sys.Variant(options),
                    UninstallFirst = options.UninstallFirst && existing != null, PreviousDir = existing };
                // Progress is ignored when silent. A failure in the job leaves Run as an
                // exception, and the app is not launched.
                job.Run((p, s) => { });
                if (!options.NoLaunch) Launch(job.FinalDir);
                return 0;
            }

            var form = new SetupForm(payload, dir, existing, installedVersion, Sys.Variant(options));
            Application.Run(form);
            return form.ExitCode;
        }

        public static void Launch(string dir) {
            Process.Start(new ProcessStartInfo(Path.Combine(dir, "WELVALIO-Fleet.exe")) { WorkingDirectory = dir, UseShellExecute = true });
        }
    }
}
