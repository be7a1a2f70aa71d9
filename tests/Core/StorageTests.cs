/*
 * Tests storage helpers. OldWindows reads a version out of an OS description and judges whether it
 * is old. VersionedJson wraps data with a kind and a schema number, keeps the previous save as a
 * .bak, and reports a LoadStatus on loading. AtomicFile.CleanStaleTemp removes leftover temp
 * files. Each test instance gets its own temp directory, which Dispose deletes.
 */
using ObvaTro.Core;

namespace ObvaTro.Tests.Core;

public sealed class StorageTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("obvatro-core-").FullName;
    private string P => Path.Combine(_dir, "fleet.json");
    public void Dispose() => Directory.Delete(_dir, true);

    /// <summary>
    /// Load expects kind "fleet" at schema 2. The callback only deserializes the data part and
    /// ignores the version it is given.
    /// </summary>
    private LoadResult<string[]> Load() => VersionedJson.Load(P, "fleet", 2, (d, v) => VersionedJson.Deserialize<string[]>(d)!);

    [Theory]
    [InlineData("Microsoft Windows NT 6.1.7601 Service Pack 1", true)]
    [InlineData("Microsoft Windows 10.0.19045", false)]
    [InlineData("Linux", false)]                   // no version: unknown, not old
    [InlineData("Windows 99999999999.0.1", false)] // too large to parse
    public void OldWindowsIsDecidedByTheVersion(string os, bool old) => Assert.Equal(old, OldWindows.IsOld(os));

    [Fact]
    public void VersionOfTakesTheFirstThreeNumbers()
    {
        // A fourth number such as ".1" is dropped.
        Assert.Equal(new Version(10, 0, 22621), OldWindows.VersionOf("Windows 10.0.22621.1 x64"));
        Assert.Null(OldWindows.VersionOf(null));
    }

    [Fact]
    public void SaveKeepsThePreviousCopyAndLoadsBack()
    {
        Assert.Equal(LoadStatus.Missing, Load().Status);
        VersionedJson.Save(P, "fleet", 2, new[] { "a" });
        // The second save moves the first one to fleet.json.bak.
        VersionedJson.Save(P, "fleet", 2, new[] { "b" });
        Assert.Equal(new[] { "b" }, Load().Value);
        Assert.Equal(LoadStatus.Ok, Load().Status);
        Assert.Contains("\"a\"", File.ReadAllText(P + ".bak"));
        Assert.Single(Directory.GetFiles(_dir), f => f.EndsWith(".bak"));
        // Only the file and its .bak remain, so saving leaves no temp file behind.
        Assert.Equal(2, Directory.GetFiles(_dir).Length);
    }

    [Fact]
    public void DamagedFileFallsBackToTheBak()
    {
        VersionedJson.Save(P, "fleet", 2, new[] { "a" });
        VersionedJson.Save(P, "fleet", 2, new[] { "b" });
        // Broken JSON reports Damaged but still returns the value from the .bak.
        File.WriteAllText(P, "{ half");
        var r = Load();
        Assert.Equal((LoadStatus.Damaged, "a"), (r.Status, r.Value![0]));
        // A file of the wrong kind is also Damaged.
        File.WriteAllText(P, "{\"kind\":\"other\",\"schema\":1,\"data\":[]}");
        Assert.Equal(LoadStatus.Damaged, Load().Status);
        File.Delete(P + ".bak");
        r = Load();
        // With no .bak left, nothing can be loaded, but a message explains why.
        Assert.Equal((LoadStatus.Damaged, null), (r.Status, r.Value));
        Assert.NotEmpty(r.Message);
    }

    [Fact]
    public void NewerSchemaIsIncompatibleAndLeftAlone()
    {
        // Schema 3 is newer than the 2 that Load expects.
        VersionedJson.Save(P, "fleet", 3, new[] { "new" });
        var bytes = File.ReadAllBytes(P);
        var r = Load();
        Assert.Equal((LoadStatus.Incompatible, null), (r.Status, r.Value));
        // The file is unchanged and no .bak exists, so an Incompatible load writes nothing.
        Assert.Equal(bytes, File.ReadAllBytes(P));
        Assert.False(File.Exists(P + ".bak"));
    }

    [Fact]
    public void CleanStaleTempRemovesOnlyLeftoverTemps()
    {
        var sub = Directory.CreateDirectory(Path.Combine(_dir, "sub")).FullName;
        File.WriteAllText(P, "keep");
        File.WriteAllText(P + ".1234abcd.atomic.tmp", "");
        File.WriteAllText(Path.Combine(sub, "x.json.5678abcd.atomic.tmp"), "");
        // Passing true makes the clean reach into subdirectories, as the emptied sub shows. Files
        // without the temp pattern, such as fleet.json, are kept.
        AtomicFile.CleanStaleTemp(_dir, true);
        Assert.Equal(new[] { P }, Directory.GetFiles(_dir));
        Assert.Empty(Directory.GetFiles(sub));
        // A directory that does not exist must not throw.
        AtomicFile.CleanStaleTemp(Path.Combine(_dir, "none"), true);
    }
}
