using System;
using System.Windows.Forms;

namespace BravoDex {
    static class Program {
        // Opens the payload and runs Installer with the switches. A failure is shown in a message
        // box, or, when silent, written to standard error; either way the exit code is not 0.
        [STAThread]
        static int Main(string[] args) {
            bool silent = Array.Exists(args, a => a.Equals("/S", StringComparison.OrdinalIgnoreCase) || a.Equals("/SILENT", StringComparison.OrdinalIgnoreCase));
            try {
                var options = Options.Parse(args);
                if (!silent) { Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false); }
                return Installer.Run(Payload.Open(), options);
            } catch (Exception e) {
                if (silent) Console.Error.WriteLine(e.Message);
                else MessageBox.Show(e.Message, "BravoDex", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return e is ArgumentException ? 2 : 1;
            }
        }
    }
}
