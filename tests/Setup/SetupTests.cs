/*
 * SetupBuilds is an xUnit class fixture: it is built once, and its two installers are shared by
 * every test in SetupTests. Each SetupTests instance makes a fresh home under the fixture's Root,
 * so installs never see one another. Each test runs an installer through Exec with switches, then
 * inspects the installed app file, Mono's registry values.xml and the shortcut files. Exec serves
 * both the dotnet build of each installer and every mono run.
 */
using System.Diagnostics;
using System.Text;
using System.Xml.Linq;

namespace ObvaTro.Tests.Setup;

// Builds Setup.exe twice from BravoDex (1.0.0 and 2.0.0, each with a payload of dummy release
// files) and runs it silently under Mono with a HOME of its own per test, as a user's command line
// does. Mono and Debian's 7-Zip must be installed: without them the tests fail.
public sealed class SetupBuilds : IDisposable
{
    /// <summary>
    /// Root holds the release payloads, build outputs, obj folders and test homes, so Dispose
    /// removes them all at once.
    /// </summary>
    public readonly string Root = Path.Combine(Path.GetTempPath(), "obvatro-setup-" + Guid.NewGuid().ToString("N"));
    public readonly string V1, V2;

    public SetupBuilds()
    {
        // only-in-1.txt exists only in 1.0.0, so an update can be checked for removing it. Each
        // exe's text tells which version and flavour got installed.
        V1 = Build("1.0.0", new() { ["modern/WELVALIO-Fleet.exe"] = "app 1", ["modern/only-in-1.txt"] = "old", ["legacy/WELVALIO-Fleet.exe"] = "legacy 1" });
        V2 = Build("2.0.0", new() { ["modern/WELVALIO-Fleet.exe"] = "app 2", ["modern/data.bin"] = null, ["legacy/WELVALIO-Fleet.exe"] = "legacy 2" });
    }

    string Build(string version, Dictionary<string, string?> files)
    {
        // OutDir and IntermediateOutputPath get a trailing slash, as MSBuild expects of these
        // properties. Each version builds into folders of its own.
        string rel = Path.Combine(Root, "release-" + version), outDir = Path.Combine(Root, "setup-" + version) + "/";
        foreach (var (name, text) in files)
        {
            // Names like "modern/x" need their parent folder created first.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(rel, name))!);
            // null: 64 KB of noise, so that the packed archive is large enough to damage in its middle.
            if (text == null) File.WriteAllBytes(Path.Combine(rel, name), RandomBytes(65536));
            else File.WriteAllText(Path.Combine(rel, name), text);
        }
        // Walks up from the test output folder until it finds the folder holding ObvaTro.sln.
        string repo = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(repo, "ObvaTro.sln"))) repo = Path.GetDirectoryName(repo)!;
        // Uses DOTNET_HOST_PATH when it is set, otherwise "dotnet" from PATH. -nodeReuse:false
        // leaves no MSBuild node process running once the build ends.
        var (code, output) = Exec(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet", null,
            "build", Path.Combine(repo, "BravoDex", "BravoDex.csproj"), "-nodeReuse:false", "-p:Version=" + version,
            "-p:PayloadDir=" + rel, "-p:OutDir=" + outDir, "-p:IntermediateOutputPath=" + Path.Combine(Root, "obj-" + version) + "/");
        Assert.True(code == 0, "Setup " + version + " did not build:\n" + output);
        return Path.Combine(outDir, "Setup.exe");
    }

    static byte[] RandomBytes(int n) { var b = new byte[n]; Random.Shared.NextBytes(b); return b; }

    public static (int Code, string Output) Exec(string file, string? home, params string[] args)
    {
        var psi = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        // Removes the MSBuild variables the test host inherits, so the nested build does not pick
        // up the outer run's settings.
        foreach (var k in psi.Environment.Keys.Where(k => k.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList()) psi.Environment.Remove(k);
        if (home != null)
        {
            psi.Environment["HOME"] = home;
            psi.Environment["MONO_IOMAP"] = "all";
            // With no DISPLAY and no XDG overrides, the run has no screen and derives its paths
            // from the new HOME.
            foreach (var k in new[] { "DISPLAY", "XDG_CONFIG_HOME", "XDG_DATA_HOME", "XDG_DESKTOP_DIR" }) psi.Environment.Remove(k);
        }
        using var p = Process.Start(psi)!;
        // Stderr is read asynchronously while stdout is read to the end, so neither pipe can fill
        // and stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        // After 180 seconds the whole process tree is killed.
        if (!p.WaitForExit(180_000)) { p.Kill(true); throw new TimeoutException(file + " did not end"); }
        return (p.ExitCode, output + err.Result);
    }

    /// <summary>
    /// An IOException while deleting is ignored, so leftover files do not fail the run.
    /// </summary>
    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}

public class SetupTests : IClassFixture<SetupBuilds>
{
    readonly SetupBuilds _builds;
    readonly string _home;

    public SetupTests(SetupBuilds builds)
    {
        _builds = builds;
        // The home sits under Root, so the fixture's Dispose removes it too.
        _home = Path.Combine(builds.Root, "home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(_home);
    }

    string AppDir => Path.Combine(_home, ".local", "share", "Programs", "ObvaTro");

    // /NOCLOSE: a WELVALIO Fleet running elsewhere on this machine (say under Wine) is not the test's to close.
    (int Code, string Output) Setup(string exe, params string[] switches)
    {
        // A Win32Exception here means mono could not be started, and it is rethrown with a hint on
        // how to install it.
        try { return SetupBuilds.Exec("mono", _home, new[] { exe, "/S", "/NOLAUNCH", "/NOCLOSE" }.Concat(switches).ToArray()); }
        catch (System.ComponentModel.Win32Exception e) { throw new InvalidOperationException("mono is needed to run Setup (apt-get install mono-complete): " + e.Message); }
    }

    // The Settings > Apps entry, from the registry Mono keeps under HOME.
    Dictionary<string, string> Entry()
    {
        // Exactly one values.xml may sit on a path that contains "/obvatro/", matched without
        // regard to case.
        string file = Directory.GetFiles(Path.Combine(_home, ".mono", "registry"), "values.xml", SearchOption.AllDirectories)
            .Single(f => f.Contains("/obvatro/", StringComparison.OrdinalIgnoreCase));
        // Maps each value element's name attribute to its text.
        return XDocument.Load(file).Root!.Elements("value").ToDictionary(v => (string)v.Attribute("name")!, v => v.Value);
    }

    string App => File.ReadAllText(Path.Combine(AppDir, "WELVALIO-Fleet.exe"));

    [Fact]
    public void FreshInstallLandsTheFilesTheShortcutsAndTheRegistryEntry()
    {
        var run = Setup(_builds.V1, "/DESKTOP");
        Assert.True(run.Code == 0, run.Output);
        Assert.Equal("app 1", App);   // the modern build on a computer that is not Windows 7/8
        var entry = Entry();
        Assert.Equal("1.0.0", entry["DisplayVersion"]);
        Assert.Equal(AppDir, entry["InstallLocation"]);
        foreach (var link in new[] { Path.Combine(_home, ".config", "Microsoft", "Windows", "Start Menu", "Programs"), Path.Combine(_home, "Desktop") })
        {
            byte[] lnk = File.ReadAllBytes(Path.Combine(link, "WELVALIO Fleet.lnk"));
            Assert.Equal(new byte[] { 0x4C, 0, 0, 0, 0x01, 0x14, 0x02, 0 }, lnk[..8]);
            // The installed exe's full path must appear as UTF-16 after the first 76 bytes of the
            // shortcut.
            Assert.True(lnk.AsSpan().IndexOf(Encoding.Unicode.GetBytes(Path.Combine(AppDir, "WELVALIO-Fleet.exe"))) > 76);   // the target in the LinkInfo
        }
    }

    [Fact]
    public void UpdateReplacesTheCopyInPlace()
    {
        Assert.Equal(0, Setup(_builds.V1).Code);
        var run = Setup(_builds.V2);
        Assert.True(run.Code == 0, run.Output);
        Assert.Equal("app 2", App);
        Assert.False(File.Exists(Path.Combine(AppDir, "only-in-1.txt")));
        Assert.Equal("2.0.0", Entry()["DisplayVersion"]);
        // The Programs folder must hold only ObvaTro, with no second copy or leftover folder
        // beside it.
        Assert.Equal(new[] { "ObvaTro" }, Directory.GetFileSystemEntries(Path.GetDirectoryName(AppDir)!).Select(Path.GetFileName));
    }

    [Fact]
    public void CleanReinstallKeepsTheDesktopShortcut()
    {
        Assert.Equal(0, Setup(_builds.V1, "/DESKTOP").Code);
        var run = Setup(_builds.V1, "/UNINSTALLFIRST");
        Assert.True(run.Code == 0, run.Output);
        // The desktop shortcut from the first install must still exist after the uninstall-first
        // reinstall.
        Assert.True(File.Exists(Path.Combine(_home, "Desktop", "WELVALIO Fleet.lnk")));
    }

    [Fact]
    public void DowngradeIsRefusedUnlessAllowed()
    {
        Assert.Equal(0, Setup(_builds.V2).Code);
        var refused = Setup(_builds.V1);
        Assert.NotEqual(0, refused.Code);
        // The refusal names the switch that would allow the downgrade.
        Assert.Contains("/ALLOWDOWNGRADE", refused.Output);
        Assert.Equal("app 2", App);
        Assert.Equal("2.0.0", Entry()["DisplayVersion"]);

        Assert.Equal(0, Setup(_builds.V1, "/ALLOWDOWNGRADE").Code);
        Assert.Equal("app 1", App);
        Assert.Equal("1.0.0", Entry()["DisplayVersion"]);
    }

    [Fact]
    public void DamagedPayloadLeavesThePreviousCopyInPlace()
    {
        Assert.Equal(0, Setup(_builds.V1).Code);
        // A download damaged inside the packed files: the archive's signature and length are intact,
        // so only 7-Zip's checksums find it, after the previous copy could have gone.
        byte[] exe = File.ReadAllBytes(_builds.V2);
        // Finds the first place the sequence occurs in the exe.
        int at = exe.AsSpan().IndexOf(new byte[] { (byte)'7', (byte)'z', 0xBC, 0xAF, 0x27, 0x1C });
        // XOR with 0x55 changes each of the 100 bytes from offset 1000 to 1099 past that point.
        // V2's 64 KB of random data keeps the archive large enough for this range to land in
        // packed content.
        for (int i = 1000; i < 1100; i++) exe[at + i] ^= 0x55;
        string damaged = Path.Combine(_home, "Setup.exe");
        File.WriteAllBytes(damaged, exe);

        // With /UNINSTALLFIRST, the old copy, its extra file and its registry entry must all
        // survive the failed run.
        var run = Setup(damaged, "/UNINSTALLFIRST");
        Assert.NotEqual(0, run.Code);
        Assert.Contains("damaged", run.Output);
        Assert.Equal("app 1", App);
        Assert.True(File.Exists(Path.Combine(AppDir, "only-in-1.txt")));
        Assert.Equal("1.0.0", Entry()["DisplayVersion"]);
    }
}
