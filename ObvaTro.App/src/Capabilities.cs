namespace ObvaTro.App;

/// <summary>What a capability needs before it works.</summary>
public enum Needs { Nothing, Permission, Install }

public sealed record Capability(string Title, string Detail, Needs Needs);

/// <summary>
/// The list of what ObvaTro can do and what each capability needs.
/// </summary>
public static class Capabilities
{
    /// <summary>
    /// ObvaTro counts as installed only when the running executable lies under Program Files or
    /// Program Files (x86). The check compares path prefixes and ignores case. An empty root is
    /// skipped because every path starts with an empty string. A null process path becomes "", so
    /// it never matches.
    /// </summary>
    public static bool IsInstalled
    {
        get
        {
            var process = Environment.ProcessPath ?? "";
            foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
                if (root.Length > 0 && process.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }
    }

    /// <summary>
    /// Only the Install label depends on where ObvaTro runs; the other two are fixed.
    /// </summary>
    public static string Label(Needs needs) => needs switch
    {
        Needs.Nothing => "Works now",
        Needs.Permission => "Asks you when needed",
        _ => IsInstalled ? "Works (installed)" : "Needs the install",
    };

    /// <summary>
    /// The lock is shown only for an Install capability on a copy that is not installed. The
    /// installed check runs again on every call.
    /// </summary>
    public static string Mark(Capability c) => c.Needs != Needs.Install || IsInstalled ? "✓" : "🔒";

    public static IReadOnlyList<Capability> All { get; } = new[]
    {
        new Capability("See your PCs, their numbers and what they did",
            "Processor, memory, disks, uptime and a plain warning when something runs low.",
            Needs.Nothing),
        new Capability("Check, update a program, restart a service, read a log",
            "On every PC that is already connected.",
            Needs.Nothing),
        new Capability("Add a PC on your network",
            "Open ObvaTro on the other PC, choose it in Add a PC and press Allow there (both show the same code). Windows asks once whether ObvaTro may use your network, and the other PC asks for an administrator approval once.",
            Needs.Permission),
        new Capability("Invite a PC with a link",
            "Link ObvaTro to your WELVALIO account once (in the browser). The person at the other PC opens the link, sees who is asking, presses Allow and runs the file it downloads. For now on the same network.",
            Needs.Nothing),
        new Capability("Restart services and run installers on a PC",
            "Needs an administrator approval on that PC, once, when it joins.",
            Needs.Permission),
        new Capability("Start with Windows and keep running in the tray",
            "A switch in Settings. Needs no install.",
            Needs.Nothing),
        new Capability("Your PCs stay reachable when nobody is signed in on this PC",
            "Needs the install: the controller then runs as a Windows service, also after a restart.",
            Needs.Install),
        new Capability("Jobs that run at a set time, for example at 2 am",
            "Needs the install, for the same reason: the controller has to be running at that time.",
            Needs.Install),
        new Capability("The firewall question answered in advance",
            "Needs the install: it adds the rule for you once.",
            Needs.Install),
        new Capability("Start menu entry, normal uninstall and Windows notifications",
            "Need the install.",
            Needs.Install),
        new Capability("ObvaTro updating itself",
            "Needs the install, so that it may replace its own files.",
            Needs.Install),
    };
}
