namespace ObvaTro.Core;

/// <summary>
/// Everything that treats an old Windows differently, decided in one place.
///
/// ObvaTro still runs on Windows 7, 8 and 8.1, but the runtime those PCs can run now is .NET 6,
/// which stops getting Microsoft security fixes in November 2024. A program that controls other PCs
/// is the worst thing to leave unpatched, so every place that shows such a PC says so.
/// </summary>
public static class OldWindows
{
    /// <summary>"10.0.22621". Returns null when it does not say.</summary>
    public static Version? VersionOf(string? os)
    {
        // Takes the first three-number group. For example, "Microsoft Windows 10.0.19045" gives
        // 10.0.19045. Parts too large for an int make TryParse fail, which gives null.
        var match = System.Text.RegularExpressions.Regex.Match(os ?? "", @"(\d+)\.(\d+)\.(\d+)");
        return match.Success && Version.TryParse(match.Value, out var v) ? v : null;
    }

    /// <summary>
    /// 6.1 (Windows 7) counts as old. An unknown version (null) does not.
    /// </summary>
    public static bool IsOld(Version? v) => v is not null && v.Major < 10;
    public static bool IsOld(string? os) => IsOld(VersionOf(os));

    /// <summary>
    /// The OS the OBVATRO_TEST_WINDOWS_VERSION variable names, for testing how the program reports an old PC.
    /// </summary>
    public static bool ThisPcIsOld => IsOld(ThisPcVersion);

    private static Version? ThisPcVersion
        => Version.TryParse(Environment.GetEnvironmentVariable("OBVATRO_TEST_WINDOWS_VERSION"), out var v) ? v : Environment.OSVersion.Version;

    public static string Name(Version? v) => v is null ? "an old Windows" : (v.Major, v.Minor) switch
    {
        (6, 0) => "Windows Vista",
        (6, 1) => "Windows 7",
        (6, 2) => "Windows 8",
        (6, 3) => "Windows 8.1",
        _ => v.Major < 10 ? $"Windows {v.Major}.{v.Minor}" : "Windows",
    };

    public static string ThisPcName => Name(ThisPcVersion);

    /// <summary>Shown next to a managed PC that runs an old Windows.</summary>
    public static string PcWarning(string? os) => Name(VersionOf(os)) + ": no security updates from Microsoft. Unsafe to manage; move this PC to Windows 10 or newer.";

    public static string Banner => "Unsafe: this PC runs " + ThisPcName + ", which gets no security updates from Microsoft. ObvaTro works here, but a PC that controls other PCs should not run on it. Move to Windows 10 or newer as soon as you can.";

    public static string Notice => "This PC runs " + ThisPcName + ". Microsoft stopped its security updates, and the .NET 6 runtime this version of ObvaTro is built on is out of support too, so security holes found from now on are not fixed." +
        "\n\nWELVALIO Fleet can restart services, read files and run installers on the PCs it manages. On a PC that is no longer protected, someone who breaks into it could use ObvaTro the same way." +
        "\n\nUse it only on a network you trust, keep this PC off the internet where you can, and move to Windows 10 or newer as soon as you can. You use it on " + ThisPcName + " at your own risk.";
}
