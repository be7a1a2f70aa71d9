using System;

namespace BravoDex {
    // The command line. Each switch is named after its field: /S (or /SILENT), /DIR=folder,
    // /DESKTOP, /NOCLOSE, /NOLAUNCH, /ALLOWDOWNGRADE, /UNINSTALLFIRST, /VARIANT=modern|legacy.
    sealed class Options {
        public string Dir;              // null: the existing copy's folder, else the default
        public bool Silent;
        public bool Desktop;            // desktop icon when silent (the window has its own box)
        public bool NoClose;            // leave a running WELVALIO Fleet alone
        public bool NoLaunch;           // don't start it after a silent install
        public bool AllowDowngrade;
        public bool UninstallFirst;
        public string Variant;          // null: chosen from the Windows version (Sys.Variant)

        public static Options Parse(string[] args) {
            var o = new Options();
            foreach (string arg in args) {
                int eq = arg.IndexOf('=');
                string name = (eq < 0 ? arg : arg.Substring(0, eq)).ToUpperInvariant();
                string value = eq < 0 ? null : arg.Substring(eq + 1).Trim('"');
                if ((value != null) != (name == "/DIR" || name == "/VARIANT")) name = "";
                switch (name) {
                    case "/S": case "/SILENT": o.Silent = true; break;
                    case "/DIR": o.Dir = value; break;
                    case "/DESKTOP": o.Desktop = true; break;
                    case "/NOCLOSE": o.NoClose = true; break;
                    case "/NOLAUNCH": o.NoLaunch = true; break;
                    case "/ALLOWDOWNGRADE": o.AllowDowngrade = true; break;
                    case "/UNINSTALLFIRST": o.UninstallFirst = true; break;
                    case "/VARIANT" when value == "modern" || value == "legacy": o.Variant = value; break;
                    default:
                        throw new ArgumentException("Unknown switch: " + arg + "\nSetup [/S] [/DIR=folder] [/DESKTOP] [/NOCLOSE] [/NOLAUNCH] [/ALLOWDOWNGRADE] [/UNINSTALLFIRST] [/VARIANT=modern|legacy]");
                }
            }
            return o;
        }
    }
}
