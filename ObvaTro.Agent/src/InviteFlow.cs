using System.Net.Http.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// The install link in an email, or the standalone invite EXE: it picks its own code
/// out of its file name and sends it to the website, which returns the pairing key
/// the person would otherwise have to copy across by hand.
///
/// The file name is the only thing read, never the contents: a renamed or
/// otherwise-tampered file just fails the check.
/// </summary>
internal static class InviteFlow
{
    private static string Site => (Environment.GetEnvironmentVariable("OBVATRO_SITE") is { Length: > 0 } s ? s : "https://website.example").TrimEnd('/');

    /// <summary>The code in the invitation's file name, or null for any other file.</summary>
    public static string? CodeFromFileName(string? path = null)
    {
        var name = Path.GetFileNameWithoutExtension(path ?? Environment.ProcessPath ?? "");
        // Matches anywhere in the name and takes only the 12 letters or digits after "invite-".
        // For example, "Setup invite-AB12CD34EF56 (1)" gives "ab12cd34ef56".
        var m = Regex.Match(name, @"invite-([a-z0-9]{12})", RegexOptions.IgnoreCase);
        return m.Success ? m.Groups[1].Value.ToLowerInvariant() : null;
    }

    private static JsonObject Call(HttpClient http, string action, string code)
    {
        using var r = http.PostAsJsonAsync(Site + "/api/fleet.php", new { action, code }).GetAwaiter().GetResult();
        var body = r.Content.ReadAsStringAsync().GetAwaiter().GetResult();
        // Any body that is not a JSON object becomes ok=false with the HTTP status, so callers
        // always read one shape.
        try { return JsonNode.Parse(body)!.AsObject(); }
        catch (Exception) { return new JsonObject { ["ok"] = false, ["error"] = "The website gave an answer that could not be read (" + (int)r.StatusCode + ")." }; }
    }

    /// <summary>Returns the process exit code, like JoinFlow.Run.</summary>
    public static int Run(string code)
    {
        AgentLog.Write("Invite: started with an invite");
        // Taking the key is the only step that needs the website.
        string? packed = null, from = null, reason = null;
        try
        {
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
            var tr = Call(http, "invite_take", code);
            // A missing or non-true "ok" counts as a refusal.
            if ((bool?)tr["ok"] == true) { packed = (string?)tr["key"]; from = (string?)tr["from"]; }
            else reason = (string?)tr["error"] ?? "The website did not accept this invite.";
        }
        catch (Exception e) { reason = "Could not reach the WELVALIO website: " + e.Message; }

        // A key that cannot be unpacked ends the same way as a refusal, logged as "bad key".
        var key = packed is not null ? PairingKey.Unpack(packed) : null;
        if (key is null)
        {
            AgentLog.Write("Invite: could not take the key: " + (reason ?? "bad key"));
            if (!AgentConfig.IsTest)
            {
                ApplicationConfiguration.Initialize();
                MessageBox.Show("This PC could not join: " + (reason ?? "the invite held no usable key.") +
                    "\n\nNothing was changed on this PC.",
                    "ObvaTro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            return 1;
        }

        // The website's "from" names the controller in the prompts. Without it, the key's host is
        // used.
        var result = JoinFlow.Run(key, from ?? key.Host);
        if (result == 0)
        {
            // Reporting the invite as used is best-effort. A failure here does not change the exit
            // code.
            try { using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) }; Call(http, "invite_done", code); }
            catch (Exception) { }
            AgentLog.Write("Invite: joined");
        }
        return result;
    }
}
