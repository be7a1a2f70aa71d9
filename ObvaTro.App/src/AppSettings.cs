using System.Text.Json;
using ObvaTro.Core;
using Microsoft.Win32;

namespace ObvaTro.App;

/// <summary>
/// Local settings of ObvaTro, kept in the state folder. Whether ObvaTro starts with Windows is a Windows setting
/// (the Run-entry), not part of this JSON file.
/// </summary>
public sealed class AppSettings
{
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunName = "ObvaTro";

    public int Schema { get; set; } = 1;

    /// <summary>Closing the window keeps ObvaTro running in the tray (and in the task manager) instead of quitting.</summary>
    public bool RunInBackground { get; set; } = true;

    public bool HidePermanentNote { get; set; }

    public bool OldWindowsNoticeAccepted { get; set; }

    static string FilePath(string stateDir) => Path.Combine(stateDir, "app-settings.json");

    /// <summary>
    /// If Load returns no value, the defaults are used.
    /// </summary>
    public static AppSettings Load(string stateDir) =>
        VersionedJson.Load(FilePath(stateDir), "app-settings", 1, (doc, _) => VersionedJson.Deserialize<AppSettings>(doc)).Value
        ?? new AppSettings();

    public void Save(string stateDir)
    {
        try { VersionedJson.Save(FilePath(stateDir), "app-settings", 1, this); } catch { /* the app must never fall over because of a setting */ }
    }

    public static bool StartsWithWindows
    {
        get
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey);
                // Only the presence of the value counts, not which program it points to.
                return key?.GetValue(RunName) is not null;
            }
            catch { return false; }
        }
        set
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
                // If the Run key does not exist, nothing is written and autostart stays off.
                if (key is null) return;
                if (value)
                {
                    // --background so a login start does not pop up the window (the tray icon shows up instead).
                    key.SetValue(RunName, "\"" + Environment.ProcessPath + "\" --background");
                }
                else key.DeleteValue(RunName, false);
            }
            catch { /* locked-down profile: simply no autostart */ }
        }
    }
}
