#nullable enable
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using ObvaTro.Core;

namespace ObvaTro.Controller;

/// <summary>
/// The full control panel on http://127.0.0.1:&lt;UiPort&gt;/: plain server-rendered HTML with small
/// forms. The PCs and their state, the history of what was done (panel-history.json), and the
/// per-PC actions by hand. When panel-password.json exists (a salted PBKDF2 hash the App writes),
/// the page asks for the password; the App itself opens it signed in through OpenUrl.
/// </summary>
public static class WebUi
{
    private const int Kept = 500;
    private const int Iterations = 100_000;
    private static readonly ConditionalWeakTable<UiContext, Panel> Panels = new();

    private sealed class Panel
    {
        public List<Entry> History = new();
        // A history file from a newer build is left untouched: nothing is saved over it.
        public bool ReadOnly;
        // Session cookie → the password file's stamp when it was given out.
        public readonly Dictionary<string, string> Sessions = new();
        public readonly Dictionary<string, DateTimeOffset> Tickets = new();
    }

    private sealed record Entry(DateTimeOffset When, string Pc, string What, bool Ok, string Text);
    private sealed record Secret(string Salt, string Hash, int Iterations);

    private static Panel Of(UiContext ui) => Panels.GetValue(ui, _ => new Panel());
    private static string PasswordPath(string dir) => Path.Combine(dir, "panel-password.json");
    private static string HistoryPath(UiContext ui) => Path.Combine(ui.StateDir, "panel-history.json");

    public static void LoadHistory(UiContext ui)
    {
        var r = VersionedJson.Load(HistoryPath(ui), "panel-history", 1,
            (data, _) => VersionedJson.Deserialize<List<Entry>>(data) ?? new());
        if (r.Message.Length > 0) ui.Audit("STORAGE  " + r.Message);
        var p = Of(ui);
        lock (p) { p.History = r.Value ?? new(); p.ReadOnly = r.Status == LoadStatus.Incompatible; }
    }

    public static void Map(WebApplication app, UiContext ui)
    {
        // Every answered command of this fleet goes into the history, from the App or this page;
        // the numbers the App refreshes by itself (Inventory) do not.
        void Answered(Device d, FleetCommand c, FleetResult r)
        {
            if (c.Action == FleetAction.Inventory || !ui.Fleet.Devices.TryGetValue(d.Token, out var known) || known != d) return;
            var p = Of(ui);
            try
            {
                lock (p)
                {
                    p.History.Add(new(DateTimeOffset.UtcNow, d.MachineName, Describe(c), r.Ok, ControllerHost.Short(r.Output ?? "", 300)));
                    if (p.History.Count > Kept) p.History.RemoveRange(0, p.History.Count - Kept);
                    if (!p.ReadOnly) VersionedJson.Save(HistoryPath(ui), "panel-history", 1, p.History);
                }
            }
            catch (Exception e) { ui.Audit("STORAGE  the panel history was not saved: " + e.Message); }
        }
        Device.Answered += Answered;
        app.Lifetime.ApplicationStopped.Register(() => Device.Answered -= Answered);
        // Everything on the page's port is the page's, and the page is on that port only.
        app.MapWhen(ctx => ctx.Connection.LocalPort == ui.UiPort, b => b.Run(ctx => ServeAsync(ctx, ui)));
    }

    public static void SetPassword(string stateDir, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(16);
        VersionedJson.Save(PasswordPath(stateDir), "panel-password", 1, new Secret(
            Convert.ToBase64String(salt), Convert.ToBase64String(Hash(password, salt, Iterations)), Iterations));
    }

    public static void ClearPassword(string stateDir)
    {
        File.Delete(PasswordPath(stateDir));
        File.Delete(PasswordPath(stateDir) + ".bak");
    }

    public static bool HasPassword(string stateDir) => File.Exists(PasswordPath(stateDir));

    /// <summary>The page's address with a one-time ticket that signs the browser in (for two minutes).</summary>
    public static string OpenUrl(UiContext ui)
    {
        var p = Of(ui);
        string ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
        lock (p) p.Tickets[ticket] = DateTimeOffset.UtcNow.AddMinutes(2);
        return $"http://127.0.0.1:{ui.UiPort}/?ticket={ticket}";
    }

    private static byte[] Hash(string password, byte[] salt, int iterations)
        => Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 32);

    private static bool PasswordRight(string stateDir, string password)
    {
        // A damaged or unreadable file lets nobody in rather than everybody.
        var s = VersionedJson.Load(PasswordPath(stateDir), "panel-password", 1, (d, _) => VersionedJson.Deserialize<Secret>(d)).Value;
        return s is not null && CryptographicOperations.FixedTimeEquals(
            Hash(password, Convert.FromBase64String(s.Salt), s.Iterations), Convert.FromBase64String(s.Hash));
    }

    // Sessions end when the password is set, changed or cleared.
    private static string Stamp(string stateDir)
        => HasPassword(stateDir) ? Convert.ToBase64String(SHA256.HashData(File.ReadAllBytes(PasswordPath(stateDir)))) : "";

    private static async Task ServeAsync(HttpContext ctx, UiContext ui)
    {
        var req = ctx.Request;
        var p = Of(ui);
        string cookie = $"obvatro-panel-{ui.UiPort}", stamp = Stamp(ui.StateDir);
        bool signedIn;
        lock (p) signedIn = req.Cookies[cookie] is { } c && p.Sessions.TryGetValue(c, out var s) && s == stamp;
        void SignIn()
        {
            string session = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            lock (p) p.Sessions[session] = stamp;
            ctx.Response.Cookies.Append(cookie, session, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Strict, Path = "/" });
            signedIn = true;
        }

        if (req.Method == "GET" && req.Path == "/")
        {
            if (req.Query["ticket"].ToString() is { Length: > 0 } ticket)
            {
                bool valid;
                lock (p) valid = p.Tickets.Remove(ticket, out var until) && until > DateTimeOffset.UtcNow;
                if (valid) SignIn();
                ctx.Response.Redirect("/");
                return;
            }
            // Without a password this PC's browser is simply let in; the cookie still guards the forms.
            if (!signedIn && stamp.Length == 0) SignIn();
            await PageAsync(ctx, signedIn ? Home(ui, p) : Login(""), signedIn);
        }
        else if (req.Method == "POST" && req.Path == "/login")
        {
            var form = await req.ReadFormAsync();
            if (PasswordRight(ui.StateDir, form["p"].ToString())) { SignIn(); ctx.Response.Redirect("/"); }
            else
            {
                ui.Audit("PANEL  a wrong password was given");
                await PageAsync(ctx, Login("That password is not right."), false);
            }
        }
        else if (req.Method == "POST" && req.Path == "/act" && signedIn)
            await PageAsync(ctx, await ActAsync(ui, await req.ReadFormAsync()), false);
        else if (req.Method == "POST") ctx.Response.Redirect("/");
        else ctx.Response.StatusCode = 404;
    }

    private static async Task<string> ActAsync(UiContext ui, IFormCollection form)
    {
        var device = ui.Fleet.Devices.Values.FirstOrDefault(d => d.Id == form["dev"].ToString());
        string arg = form["arg"].ToString().Trim();
        FleetCommand? cmd = form["a"].ToString() switch
        {
            "check" => new(ControllerHost.NewId(), FleetAction.Ping),
            "restart" when arg.Length > 0 => new(ControllerHost.NewId(), FleetAction.RestartApp) { ServiceName = arg },
            "log" when arg.Length > 0 => new(ControllerHost.NewId(), FleetAction.ReadLog) { LogPath = arg },
            _ => null,
        };
        if (device is null || cmd is null)
            return "<p>Choose a PC, and type the service's name or the log's path for those actions.</p><p><a href=\"/\">Back</a></p>";
        ui.Audit($"PANEL  {Describe(cmd)} on {device.MachineName}");
        device.Enqueue(cmd);
        var r = await device.WaitForResultAsync(cmd.Id, TimeSpan.FromSeconds(40));
        return $"<h2>{Encode(Describe(cmd))} on {Encode(device.MachineName)}: {(r.Ok ? "done" : "failed")}</h2>"
            + $"<pre>{Encode(r.Output ?? "")}</pre><p><a href=\"/\">Back</a></p>";
    }

    private static string Home(UiContext ui, Panel p)
    {
        var html = new StringBuilder($"<p>Version {Encode(ui.Version)} · agents connect on port {ui.FleetPort} · certificate {Encode(ui.Thumbprint)}</p>");
        html.Append("<h2>PCs</h2><table><tr><th>PC</th><th>State</th><th>Actions</th></tr>");
        foreach (var d in ui.Fleet.Devices.Values.OrderBy(d => d.MachineName, StringComparer.OrdinalIgnoreCase))
        {
            string state = d.Online ? "Online" : d.LastSeen == DateTimeOffset.MinValue ? "Not seen since the controller started"
                : $"Offline, last seen {d.LastSeen.ToLocalTime():yyyy-MM-dd HH:mm:ss}";
            html.Append($"<tr><td>{Encode(d.MachineName)}<br><small>{Encode(d.Id)}</small></td><td>{state}</td><td>"
                + $"<form method=\"post\" action=\"/act\"><input type=\"hidden\" name=\"dev\" value=\"{Encode(d.Id)}\">"
                + "<button name=\"a\" value=\"check\">Check</button> <input name=\"arg\" placeholder=\"service name or log path\"> "
                + "<button name=\"a\" value=\"restart\">Restart service</button> <button name=\"a\" value=\"log\">Read log</button></form></td></tr>");
        }
        if (ui.Fleet.Devices.IsEmpty) html.Append("<tr><td colspan=\"3\">No PC is paired yet.</td></tr>");
        html.Append("</table><h2>History</h2><table><tr><th>When</th><th>PC</th><th>What</th><th>Result</th></tr>");
        lock (p)
            foreach (var e in Enumerable.Reverse(p.History).Take(100))
                html.Append($"<tr><td>{e.When.ToLocalTime():yyyy-MM-dd HH:mm:ss}</td><td>{Encode(e.Pc)}</td><td>{Encode(e.What)}</td>"
                    + $"<td>{(e.Ok ? "done" : "failed")}: {Encode(e.Text)}</td></tr>");
        return html.Append("</table>").ToString();
    }

    private static string Login(string error)
        => (error.Length > 0 ? $"<p><b>{error}</b></p>" : "") + "<form method=\"post\" action=\"/login\">"
            + "<p>This control panel has a password.</p><input type=\"password\" name=\"p\" autofocus> <button>Open</button></form>";

    private static Task PageAsync(HttpContext ctx, string body, bool refresh)
    {
        ctx.Response.ContentType = "text/html; charset=utf-8";
        return ctx.Response.WriteAsync("<!doctype html><html><head><meta charset=\"utf-8\"><title>ObvaTro control panel</title>"
            + (refresh ? "<meta http-equiv=\"refresh\" content=\"15\">" : "")
            + "<style>body{font-family:sans-serif;margin:2em}th,td{padding:.3em .6em;text-align:left;vertical-align:top}pre{white-space:pre-wrap}</style>"
            + $"</head><body><h1>ObvaTro control panel</h1>{body}</body></html>");
    }

    private static string Describe(FleetCommand c) => c.Action switch
    {
        FleetAction.Ping => "Check",
        FleetAction.RestartApp => "Restart service " + c.ServiceName,
        FleetAction.ReadLog => "Read log " + c.LogPath,
        FleetAction.RunCommand => $"Run {c.FileName} {c.Options}".TrimEnd(),
        FleetAction.ListServices => "List services",
        _ => c.Action.ToString(),
    };

    private static string Encode(string s) => WebUtility.HtmlEncode(s);
}
