/*
 * Shows an icon in the notification area: a left click or the first menu item calls open, and the
 * other items call panel or quit. If the icon file can't be loaded, the system shield icon is used
 * instead.
 */
using System.IO;
using System.Windows.Forms;

namespace ObvaTro.App;

/// <summary>
/// The icon in the notification area and its right-click menu.
/// </summary>
public sealed class Tray : IDisposable
{
    private readonly NotifyIcon _icon;

    public Tray(Action open, Action panel, Action quit)
    {
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open ObvaTro", null, (_, _) => open());
        menu.Items.Add("Open full control panel", null, (_, _) => panel());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Quit (your PCs stop being reachable until you start it again)", null, (_, _) => quit());

        _icon = new NotifyIcon
        {
            Icon = LoadIcon(),
            Text = "ObvaTro",
            Visible = true,
            ContextMenuStrip = menu
        };
        _icon.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) open(); };
    }

    private static System.Drawing.Icon LoadIcon()
    {
        try { return new System.Drawing.Icon(Path.Combine(AppContext.BaseDirectory, "Assets", "fleet.ico"), SystemInformation.SmallIconSize); }
        catch (Exception) { return System.Drawing.SystemIcons.Shield; }
    }

    /// <summary>
    /// Tooltip text is cut to its first 63 characters, so a 70-character status shows characters 0
    /// to 62.
    /// </summary>
    public void SetText(string text) => _icon.Text = text.Length > 63 ? text[..63] : text;

    public void ShowHint(string text) => _icon.ShowBalloonTip(3000, "ObvaTro", text, ToolTipIcon.Info);

    public void Dispose()
    {
        // The icon is hidden before it is disposed, so it leaves the notification area at once.
        _icon.Visible = false;
        _icon.Dispose();
    }
}
