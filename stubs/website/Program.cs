// A STAND-IN for the WELVALIO website, which can't be had here. It serves only what the project
// calls: api/fleet.php (account link, unlink, invites) for FleetAccount and the agent's InviteFlow,
// and api/fleet_relay.php (agent call, controller take and reply). Everything is kept in memory, so
// a run starts empty. Start: dotnet run --project stubs/website -- --urls http://127.0.0.1:8088
// and point the programs at it with OBVATRO_SITE=http://127.0.0.1:8088.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using System.Threading.Channels;

var builder = WebApplication.CreateBuilder(args);
if (builder.Configuration["urls"] is null) builder.WebHost.UseUrls("http://127.0.0.1:8088");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();

var accounts = new ConcurrentDictionary<string, string>();      // token -> account name
var links = new ConcurrentDictionary<string, Link>();           // link code -> link
var invites = new ConcurrentDictionary<string, Invite>();       // invite code -> invite
var queues = new ConcurrentDictionary<string, Channel<Call>>(); // relay chan -> calls not yet taken
var taken = new ConcurrentDictionary<long, Call>();             // call id -> call waiting for its reply
long lastCall = 0;

string NewCode(int n) => new(Enumerable.Range(0, n).Select(_ => "abcdefghijklmnopqrstuvwxyz0123456789"[RandomNumberGenerator.GetInt32(36)]).ToArray());
string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}{r.PathBase}";
IResult Json(object o, int status = 200) => Results.Json(o, statusCode: status);
IResult Fail(string error, int status) => Json(new { ok = false, error }, status);
IResult Page(string title, string body, int status = 200) => new PageResult(
    $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{title}</title></head><body><h1>{title}</h1>{body}</body></html>", status);
string? Str(JsonObject o, string k) => o[k] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
string Bearer(HttpRequest r) => r.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") ? h[7..].Trim() : "";
string? Account(HttpRequest r) => accounts.TryGetValue(Bearer(r), out var name) ? name : null;
async Task<JsonObject?> Body(HttpRequest r) {
    try { return JsonNode.Parse(await new StreamReader(r.Body).ReadToEndAsync()) as JsonObject; } catch { return null; }
}

app.MapPost("/api/fleet.php", async (HttpRequest req) => {
    if (await Body(req) is not { } o) return Fail("The request is not a JSON object.", 400);
    var code = Str(o, "code");
    switch (Str(o, "action")) {
        case "link_start": {
            var c = NewCode(16);
            links[c] = new Link(Str(o, "pc") ?? "this PC", DateTime.UtcNow.AddMinutes(10));
            return Json(new { ok = true, code = c, url = $"{Base(req)}/link/{c}" });
        }
        case "link_poll": {
            if (code is null || !links.TryGetValue(code, out var l) || l.Expires < DateTime.UtcNow) {
                if (code is not null) links.TryRemove(code, out _);
                return Json(new { ok = false, state = "gone", error = "The link is unknown or has expired." }, 410);
            }
            if (l.Token is null) return Json(new { ok = true, state = "waiting" });
            links.TryRemove(code, out _);   // handed over once
            return Json(new { ok = true, state = "linked", token = l.Token, name = l.Name });
        }
        case "unlink":
            return accounts.TryRemove(Bearer(req), out _) ? Json(new { ok = true }) : Fail("Not signed in.", 401);
        case "invite_create": {
            if (Account(req) is null) return Fail("Not signed in.", 401);
            if (Str(o, "key") is not { } key) return Fail("No key to invite with.", 400);
            string c;
            do c = NewCode(12); while (!invites.TryAdd(c, new Invite(key, Str(o, "pc") ?? "")));
            return Json(new { ok = true, url = $"{Base(req)}/invite/{c}" });
        }
        case "invite_take": {
            if (code is null || !invites.TryGetValue(code, out var i)) return Fail("This invite is unknown or has been withdrawn.", 404);
            lock (i) {
                if (i.Taken) return Fail("This invite has already been used.", 410);
                i.Taken = true;
            }
            return Json(new { ok = true, key = i.Key, from = i.From });
        }
        case "invite_done":
            return code is not null && invites.TryRemove(code, out _) ? Json(new { ok = true }) : Fail("This invite is unknown.", 404);
        default:
            return Fail("Unknown action.", 400);
    }
});

app.MapGet("/link/{code}", (string code) =>
    !links.TryGetValue(code, out var l) || l.Expires < DateTime.UtcNow ? Page("Link expired", "<p>Start linking again in ObvaTro.</p>", 404)
    : l.Token is not null ? Page("Linked", $"<p>{WebUtility.HtmlEncode(l.Pc)} is linked to {WebUtility.HtmlEncode(l.Name)}.</p>")
    : Page("Link ObvaTro to your WELVALIO account",
        $"<form method=\"post\"><p>PC: {WebUtility.HtmlEncode(l.Pc)}</p><p><label>Account name <input name=\"name\" value=\"My account\"></label></p>" +
        "<p><button type=\"submit\">Link</button></p></form>"));

app.MapPost("/link/{code}", async (string code, HttpRequest req) => {
    if (!links.TryGetValue(code, out var l) || l.Expires < DateTime.UtcNow) return Page("Link expired", "<p>Start linking again in ObvaTro.</p>", 404);
    var name = req.HasFormContentType ? (await req.ReadFormAsync())["name"].ToString().Trim() : "";
    lock (l) {
        if (l.Token is null) {
            l.Name = name.Length > 0 ? name : "My account";
            l.Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
            accounts[l.Token] = l.Name;
        }
    }
    return Page("Linked", $"<p>{WebUtility.HtmlEncode(l.Pc)} is linked to {WebUtility.HtmlEncode(l.Name)}. You can close this page.</p>");
});

app.MapGet("/invite/{code}", (string code) => invites.TryGetValue(code, out var i)
    ? Page("You are invited to join a fleet",
        $"<p>{WebUtility.HtmlEncode(i.From)} invites this PC. Invite code: <b>{code}</b></p>" +
        $"<p>On the PC to add, run <code>ObvaTro-Agent.exe --invite {code}</code>, " +
        $"or name the agent file <code>ObvaTro-Agent invite-{code}.exe</code> and start it.</p>")
    : Page("Invite not found", "<p>This invite is unknown or has been used.</p>", 404));

app.MapPost("/api/fleet_relay.php", async (HttpContext ctx) => {
    if (await Body(ctx.Request) is not { } o) return Fail("The request is not a JSON object.", 400);
    var action = Str(o, "action");
    if (action == "call") {
        if (Str(o, "chan") is not { } chan || Str(o, "cid") is not { } cid || Str(o, "body") is not { } body)
            return Fail("A call needs chan, cid and body.", 400);
        var call = new Call(Interlocked.Increment(ref lastCall), cid, body);
        queues.GetOrAdd(chan, _ => Channel.CreateUnbounded<Call>()).Writer.TryWrite(call);
        try {
            return Json(new { ok = true, body = await call.Answer.Task.WaitAsync(TimeSpan.FromSeconds(60), ctx.RequestAborted) });
        } catch (TimeoutException) {
            return Fail("The controller did not answer in time.", 504);
        } finally {
            call.Answer.TrySetCanceled();   // a take skips it from now on
            taken.TryRemove(call.Id, out _);
        }
    }
    if (action is not ("take" or "reply")) return Fail("Unknown action.", 400);
    if (Account(ctx.Request) is null) return Fail("Not signed in.", 401);
    if (action == "reply") {
        if (!long.TryParse(o["call"]?.ToString(), out var id) || Str(o, "body") is not { } body) return Fail("A reply needs call and body.", 400);
        return taken.TryRemove(id, out var c) && c.Answer.TrySetResult(body) ? Json(new { ok = true }) : Fail("No such call waits (it may have timed out).", 404);
    }
    if (Str(o, "chan") is not { } ch) return Fail("A take needs chan.", 400);
    var q = queues.GetOrAdd(ch, _ => Channel.CreateUnbounded<Call>());
    var wait = int.TryParse(o["wait"]?.ToString(), out var w) ? Math.Clamp(w, 0, 25) : 0;
    var calls = new List<object>();
    using var cts = CancellationTokenSource.CreateLinkedTokenSource(ctx.RequestAborted);
    cts.CancelAfter(TimeSpan.FromSeconds(wait));
    try {
        while (true) {
            while (q.Reader.TryRead(out var c)) {
                if (c.Answer.Task.IsCompleted) continue;   // its caller has gone
                taken[c.Id] = c;
                calls.Add(new { call = c.Id, cid = c.Cid, body = c.Body });
            }
            if (calls.Count > 0) break;
            await q.Reader.WaitToReadAsync(cts.Token);
        }
    } catch (OperationCanceledException) { }
    return Json(new { ok = true, calls });
});

app.Run();

sealed class Link {
    public Link(string pc, DateTime expires) { Pc = pc; Expires = expires; }
    public string Pc { get; }
    public DateTime Expires { get; }
    public string? Token { get; set; }
    public string Name { get; set; } = "";
}

sealed class Invite {
    public Invite(string key, string from) { Key = key; From = from; }
    public string Key { get; }
    public string From { get; }
    public bool Taken { get; set; }
}

sealed record Call(long Id, string Cid, string Body) {
    public TaskCompletionSource<string> Answer { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
}

sealed record PageResult(string Html, int Status) : IResult {
    public Task ExecuteAsync(HttpContext c) {
        c.Response.StatusCode = Status;
        c.Response.ContentType = "text/html; charset=utf-8";
        return c.Response.WriteAsync(Html);
    }
}
