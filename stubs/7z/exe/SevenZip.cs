// Stand-in for 7-Zip's console program 7z.exe, which Setup (BravoDex) carries as a resource
// and starts to unpack its payload (InstallJob.Extract). It is a net48 console program so that it
// runs wherever Setup runs: on Windows, and under Mono, which starts a managed .exe through the
// runtime itself. Like the real 7z.exe it does nothing without 7z.dll beside it: it loads that
// file (stubs/7z/dll, the stand-in for 7-Zip's library) and hands it the command line.
using System;
using System.IO;
using System.Reflection;

namespace SevenZipStub {
    static class SevenZip {
        static int Main(string[] args) {
            string dll = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "7z.dll");
            if (!File.Exists(dll)) { Console.Error.WriteLine("7z.dll is missing beside 7z.exe"); return 2; }
            var run = Assembly.LoadFrom(dll).GetType("SevenZipStub.Library", true).GetMethod("Run");
            return (int)run.Invoke(null, new object[] { args });
        }
    }
}
