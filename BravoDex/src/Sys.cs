using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Microsoft.Win32;

namespace BravoDex {
    // What Setup asks of the computer: the installed copy (the Settings > Apps entry that
    // InstallJob.Register writes; Mono keeps a registry of its own), folders, processes, shortcuts.
    static class Sys {
        const string UninstallKey = "Software\\Microsoft\\Windows\\CurrentVersion\\Uninstall\\ObvaTro";
        const string AppName = "WELVALIO-Fleet";

        public static readonly string Version = Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        public static string DefaultDir {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ObvaTro"); }
        }

        // The folder of the registered copy, when it still holds the app.
        public static string InstalledDir() {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                string dir = key == null ? null : key.GetValue("InstallLocation") as string;
                return dir != null && File.Exists(Path.Combine(dir, AppName + ".exe")) ? dir : null;
            }
        }

        public static string InstalledVersion(string dir) {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) {
                return key != null && string.Equals(key.GetValue("InstallLocation") as string, dir, StringComparison.OrdinalIgnoreCase) ? key.GetValue("DisplayVersion") as string : null;
            }
        }

        // Compares dotted versions part by part ("1.10" is newer than "1.9"); a missing part counts
        // as 0 and an unknown version (null) as older than any.
        public static int CompareVersions(string a, string b) {
            if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++) {
                int c = Part(x, i).CompareTo(Part(y, i));
                if (c != 0) return c;
            }
            return 0;
        }
        static long Part(string[] parts, int i) {
            long n;
            return i < parts.Length && long.TryParse(new string(parts[i].TakeWhile(char.IsDigit).ToArray()), out n) ? n : 0;
        }

        // Windows 7, 8 and 8.1 get the legacy build. Windows 8.1 and later report 6.2 to a program
        // without a manifest, so the registry tells: only Windows 10 and later have
        // CurrentMajorVersionNumber.
        public static string Variant(Options options) {
            if (options.Variant != null) return options.Variant;
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) return "modern";
            object major = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion", "CurrentMajorVersionNumber", null);
            return major is int && (int)major >= 10 ? "modern" : "legacy";
        }

        public static bool IsEmptyDir(string dir) { return !Directory.EnumerateFileSystemEntries(dir).Any(); }

        // Running copies of WELVALIO Fleet; with a folder, only those started from it.
        public static List<Process> Running(string dir) {
            var found = new List<Process>();
            foreach (var p in Process.GetProcesses()) {
                string exe = AppPath(p);
                if (exe != null && (dir == null || string.Equals(exe, Path.Combine(dir, AppName + ".exe"), StringComparison.OrdinalIgnoreCase))) found.Add(p);
                else p.Dispose();
            }
            return found;
        }
        // The WELVALIO-Fleet.exe that a process runs, or null. Under Mono or Wine the process is named
        // after the runtime, so on Linux the start of its command line ("mono …\WELVALIO-Fleet.exe") tells.
        static string AppPath(Process p) {
            string cmdline = "/proc/" + p.Id + "/cmdline";
            try {
                if (File.Exists(cmdline))
                    return File.ReadAllText(cmdline).Split('\0').Take(2).FirstOrDefault(a => Path.GetFileName(a.Replace('\\', '/')).Equals(AppName + ".exe", StringComparison.OrdinalIgnoreCase));
                if (!p.ProcessName.Equals(AppName, StringComparison.OrdinalIgnoreCase)) return null;
                try { return p.MainModule.FileName; } catch (Win32Exception) { return ""; }
            } catch (Exception) { return null; }   // ended meanwhile
        }

        // Asks each copy to close, and ends it when it has not closed within a few seconds (it may
        // only have hidden its window in the tray).
        public static void CloseRunning(string dir) {
            foreach (var p in Running(dir)) {
                using (p) {
                    try {
                        if (p.CloseMainWindow() && p.WaitForExit(5000)) continue;
                        p.Kill();
                        p.WaitForExit(10000);
                    } catch (InvalidOperationException) { } // already gone
                    catch (Win32Exception) { }             // not ours to end: the swap then reports the folder in use
                }
            }
        }

        public static void DeleteDir(string dir) {
            foreach (string f in Directory.GetFiles(dir, "*", SearchOption.AllDirectories)) File.SetAttributes(f, FileAttributes.Normal);
            Directory.Delete(dir, true);
        }

        public static void DeleteDirQuiet(string dir) {
            try { if (Directory.Exists(dir)) DeleteDir(dir); } catch (Exception) { }
        }

        public static void TryDelete(string file) {
            try { File.Delete(file); } catch (Exception) { }
        }

        // The clean install: the previous copy's files go, then its shortcuts and Settings > Apps
        // entry, so a copy that could not be removed stays registered. When the new folder (and
        // its staging folder beside it) lies inside the previous one, they stay.
        public static void RemovePrevious(string previous, string keep) {
            char sep = Path.DirectorySeparatorChar;
            if (Directory.Exists(previous) && !keep.StartsWith(previous.TrimEnd(sep) + sep, StringComparison.OrdinalIgnoreCase)) DeleteDir(previous);
            else if (Directory.Exists(previous))
                foreach (string entry in Directory.GetFileSystemEntries(previous)) {
                    if ((keep + sep).StartsWith(entry + sep, StringComparison.OrdinalIgnoreCase) || (keep + ".setup" + sep).StartsWith(entry + sep, StringComparison.OrdinalIgnoreCase)) continue;
                    if (Directory.Exists(entry)) DeleteDir(entry); else File.Delete(entry);
                }
            foreach (string link in new[] { StartMenuLink, DesktopLink, OldStartMenuLink, OldDesktopLink }) TryDelete(link);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }

        // The shortcuts, and those of the earlier name, which an install replaces.
        public static string StartMenuLink { get { return Path.Combine(Programs, "WELVALIO Fleet.lnk"); } }
        public static string DesktopLink { get { return Path.Combine(Desktop, "WELVALIO Fleet.lnk"); } }
        public static string OldStartMenuLink { get { return Path.Combine(Programs, "ObvaTro.lnk"); } }
        public static string OldDesktopLink { get { return Path.Combine(Desktop, "ObvaTro.lnk"); } }
        static string Desktop { get { return Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory); } }
        static string Programs {
            get {
                // Mono has no Start menu folder; the place Windows uses in the user's profile stands in.
                string dir = Environment.GetFolderPath(Environment.SpecialFolder.Programs);
                return dir != "" ? dir : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft", "Windows", "Start Menu", "Programs");
            }
        }

        // Writes a Shell Link (.lnk) file as [MS-SHLLINK] lays it out: the header, a LinkInfo with the
        // target's local path (ANSI and Unicode), the description and working folder, the terminal
        // block. The shell's COM object is not needed, so this works under Mono too.
        public static void MakeShortcut(string link, string target, string workDir, string description) {
            Directory.CreateDirectory(Path.GetDirectoryName(link));
            var info = new FileInfo(target);
            byte[] ansi = Encoding.Default.GetBytes(target + "\0"), wide = Encoding.Unicode.GetBytes(target + "\0");
            using (var w = new BinaryWriter(File.Create(link))) {
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(0x02 | 0x04 | 0x10 | 0x80);   // HasLinkInfo, HasName, HasWorkingDir, IsUnicode
                w.Write(info.Exists ? (int)info.Attributes : 0x80);
                w.Write(info.Exists ? info.CreationTimeUtc.ToFileTimeUtc() : 0L);
                w.Write(info.Exists ? info.LastAccessTimeUtc.ToFileTimeUtc() : 0L);
                w.Write(info.Exists ? info.LastWriteTimeUtc.ToFileTimeUtc() : 0L);
                w.Write(info.Exists ? (int)info.Length : 0);
                w.Write(0);                            // icon index
                w.Write(1);                            // SW_SHOWNORMAL
                w.Write((short)0); w.Write((short)0); w.Write(0L);   // hot key, reserved

                // LinkInfo: a 0x24-byte header, the VolumeID (16 bytes and an empty label), then the
                // paths; each offset counts from the start of the LinkInfo.
                const int header = 0x24, volume = 0x11;
                int basePath = header + volume, suffix = basePath + ansi.Length, wideBase = suffix + 1, wideSuffix = wideBase + wide.Length;
                w.Write(wideSuffix + 2); w.Write(header); w.Write(1);   // size, header size, VolumeIDAndLocalBasePath
                w.Write(header); w.Write(basePath); w.Write(0); w.Write(suffix); w.Write(wideBase); w.Write(wideSuffix);
                w.Write(volume); w.Write(3); w.Write(0); w.Write(0x10); w.Write((byte)0);   // DRIVE_FIXED, serial, label offset, label
                w.Write(ansi); w.Write((byte)0); w.Write(wide); w.Write((short)0);

                foreach (string s in new[] { description, workDir }) { w.Write((short)s.Length); w.Write(Encoding.Unicode.GetBytes(s)); }
                w.Write(0);                            // terminal block
            }
        }

        public static string FormatBytes(long bytes) {
            string[] units = { "KB", "MB", "GB", "TB" };
            if (bytes < 1024) return bytes + " bytes";
            double n = bytes / 1024.0;
            int u = 0;
            while (n >= 1024 && u < units.Length - 1) { n /= 1024; u++; }
            return n.ToString(n < 10 ? "0.0" : "0") + " " + units[u];
        }
    }
}
