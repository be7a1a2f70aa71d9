/*
 * Takes this PC through joining a controller: an already installed service ends the run at once as
 * success, and on old Windows the person must agree first, outside test mode. Then
 * Pairing.Register stores the configuration and ServiceSetup.Install adds the background service.
 * Every outcome goes through Tell, into the log and, outside test mode, a message box. The return
 * value is the process exit code: 0 for joined or already managed, 1 for declined or failed
 * pairing, otherwise the installer's code.
 */
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// The whole join for the shortcut double-click: pairs this PC with the controller
/// named by the key, then installs the background service.
/// </summary>
internal static class JoinFlow
{
    public static int Run(PairingKey key, string controllerName)
    {
        ApplicationConfiguration.Initialize();

        if (ServiceSetup.IsInstalled)
        {
            Tell("This PC is already managed by ObvaTro. Nothing was changed. " +
                 "(To manage it from another controller, remove it first with its tray icon, then pair it from the other controller.)",
                 ok: true);
            return 0;
        }

        // On old Windows the person decides; the answer goes in the log.
        if (OldWindows.ThisPcIsOld && !AgentConfig.IsTest)
        {
            // Button2 makes No the default, so pressing Enter declines.
            var ask = MessageBox.Show(OldWindows.Notice + "\n\nLet " + controllerName + " manage this PC anyway?",
                "ObvaTro: unsafe on " + OldWindows.ThisPcName, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            AgentLog.Write("Join: old Windows notice (" + OldWindows.ThisPcName + ") " + (ask == DialogResult.Yes ? "accepted" : "declined"));
            if (ask != DialogResult.Yes) return 1;
        }

        var cfg = Pairing.Register(key, out var error);
        if (cfg is null)
        {
            Tell("This PC could not join: " + error, ok: false);
            return 1;
        }

        // Pairing has already saved agent.json here, so a failed install leaves the PC paired but
        // without its service.
        var code = ServiceSetup.Install();
        if (code != 0)
        {
            Tell("This PC paired with " + controllerName + ", but the background service could not be installed " +
                 "(see the log in " + AgentConfig.MachineFolder + "). Run this file again as administrator.", ok: false);
            return code;
        }

        Tell("Done. This PC is now managed from " + controllerName + " and keeps working in the background, " +
             "also when nobody is signed in. Its tray icon shows that it is managed, and you can stop it from there at any time.",
             ok: true);
        return 0;
    }

    internal static void Tell(string text, bool ok)
    {
        AgentLog.Write("Join: " + text);
        if (AgentConfig.IsTest) return;
        MessageBox.Show(text, "ObvaTro", MessageBoxButtons.OK, ok ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
    }
}
