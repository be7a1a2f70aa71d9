// Stand-in for 7-Zip's library 7z.dll, which Setup (BravoDex) carries beside its 7z.exe
// (stubs/7z/exe). It does not unpack anything itself: it hands the work on to Debian's 7-Zip
// (`7z`, package p7zip-full) with the same switches (x, -o, -y, -bsp1, -bso0), turning the
// Windows backslashes in names such as "modern\*" into slashes on Linux. Debian's 7z inherits the
// output streams, so its percentages ("42%") reach Setup as they are written, and its exit code is
// returned as this program's.
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace SevenZipStub {
    public static class Library {
        public static int Run(string[] args) {
            bool unix = Path.DirectorySeparatorChar == '/';
            string line = string.Join(" ", args.Select(a => "\"" + (unix ? a.Replace('\\', '/') : a).Replace("\"", "\\\"") + "\""));
            try {
                using (var p = Process.Start(new ProcessStartInfo("7z", line) { UseShellExecute = false })) {
                    p.WaitForExit();
                    return p.ExitCode;
                }
            } catch (Win32Exception e) {
                System.Console.Error.WriteLine("Debian's 7-Zip (7z, package p7zip-full) could not be started: " + e.Message);
                return 2;
            }
        }
    }
}
