using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace ObvaTro.App;

// The account link. The agent opens the user's own browser on a link page
// and then simply ASKS the site until the link is pressed there, so a
// dropped moment is retried on its own. The agent never stores the password.
// What is kept is this PC's sign-in token, protected under this Windows
// user's login; the website hands over a short-lived sign-in each time one
// is needed.
public sealed class FleetAccount {

    public sealed record RelayCall(long Call, string Cid, byte[] Sealed);

    /// <summary>
    /// One shared client for every call. The 30-second timeout also covers the relay take wait, so
    /// a wait running past it ends as a cancellation.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    static string Site {
        get {
            var s = Environment.GetEnvironmentVariable("OBVATRO_SITE");
            // The trailing slash is trimmed because every path is appended starting with "/".
            return (s is { Length: > 0 } ? s : "https://fleet-portal.example").TrimEnd('/');
        }
    }
    readonly string _file;
    string? _token;

    public FleetAccount(string stateDir) {
        _file = Path.Combine(stateDir, "account.bin");
        try {
            if (File.Exists(_file)) {
                // Any failure here (a file from another Windows user, a damaged file, bad JSON)
                // leaves the PC unlinked instead of stopping start-up.
                var o = JsonNode.Parse(Encoding.UTF8.GetString(Unprotect(File.ReadAllBytes(_file))))!.AsObject();
                _token = (string?)o["token"];
                Name = (string?)o["name"] ?? "";
            }
        } catch {
            _token = null;
            Name = "";
        }
    }

    public bool IsLinked => _token is not null;
    public string Name { get; private set; } = "";

    private void Save() {
        // With no token, the file is removed rather than written, so an unlinked PC keeps nothing
        // on disk. A failed delete is ignored.
        if (_token is null) {
            try { File.Delete(_file); } catch { }
            return;
        }
        var o = new JsonObject { ["token"] = _token, ["name"] = Name };
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllBytes(_file, Protect(Encoding.UTF8.GetBytes(o.ToJsonString())));
    }

    static async Task<JsonObject> CallAsync(object body, string? token, CancellationToken ct) {
        using var req = new HttpRequestMessage(HttpMethod.Post, Site + "/api/fleet.php") { Content = JsonContent.Create(body) };
        if (token is not null) req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var r = await Http.SendAsync(req, ct);
        var text = await r.Content.ReadAsStringAsync(ct);
        try {
            var o = JsonNode.Parse(text)!.AsObject();
            // The HTTP status is added to the answer so callers can tell a 401 from other
            // failures. A body that is not JSON becomes an ok=false answer. Network errors and
            // timeouts still throw.
            o["_status"] = (int)r.StatusCode;
            return o;
        } catch {
            return new JsonObject { ["ok"] = false, ["error"] = "The website gave an answer that could not be read (" + (int)r.StatusCode + ")." , ["_status"] = (int)r.StatusCode };
        }
    }

    // Asks for a link and waits for the person to press it in the browser.
    // status tells the window how the wait is going.
    public async Task<string?> LinkAsync(Action<string> status, CancellationToken ct) {
        var start = await CallAsync(new { action = "link_start", pc = Environment.MachineName }, null, ct);
        if ((bool?)start["ok"] != true)
            return (string?)start["error"] ?? "The website could not start linking.";
        var code = (string?)start["code"];
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo((string)start["url"]!) { UseShellExecute = true }); }
        catch { return "Could not open the browser."; }
        status("Waiting for you to press Link in the browser...");
        var deadline = DateTime.UtcNow.AddMinutes(10);
        while (DateTime.UtcNow < deadline) {
            // With a 2-second pause, the 10-minute deadline allows about 300 polls. Cancelling
            // throws out of the delay.
            await Task.Delay(2000, ct);
            JsonObject p;
            // A network error or a timed-out call is a dropped moment too: ask again.
            try { p = await CallAsync(new { action = "link_poll", code }, null, ct); }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { continue; }
            switch ((string?)p["state"]) {
                case "linked":
                    _token = (string?)p["token"];
                    Name = (string?)p["name"] ?? "";
                    Save();
                    // Save has already deleted the file when no token came back, so this failure
                    // leaves nothing stored.
                    return _token is null ? "The website did not hand over the link." : null;
                case "gone":
                    return "The link expired. Press Link account again.";
                default:
                    // An answer with ok true or no ok at all keeps the wait going. Only ok=false
                    // without state "waiting" ends it.
                    if ((bool?)p["ok"] != false) continue;  // a dropped moment, ask again
                    if ((string?)p["state"] == "waiting") continue;
                    return "The link expired. Press Link account again.";
            }
        }
        return "Nobody pressed Link within 10 minutes. Press Link account again.";
    }

    // A short-lived sign-in from the website for the named PC.
    public async Task<(string? Token, string? Error)> BridgeTokenAsync(string pcName, CancellationToken ct) {
        if (_token is null) return (null, "Link ObvaTro to your WELVALIO account first.");
        var o = await CallAsync(new { action = "bridge_token", pc = pcName }, _token, ct);
        if ((int?)o["_status"] == 401) return (null, "The link to your account has ended. Link your account again.");
        var t = (string?)o["token"];
        return ((bool?)o["ok"] == true && t != null) ? (t, null) : (null, (string?)o["error"] ?? "The website did not give a sign-in.");
    }

    public async Task UnlinkAsync() {
        var t = _token;
        // The local link is cleared and saved before the website is told, so a failed or
        // unreachable unlink call still leaves this PC unlinked.
        _token = null;
        Name = "";
        Save();
        if (t is not null) { try { await CallAsync(new { action = "unlink" }, t, CancellationToken.None); } catch { } }
    }

    // Gives the website the packed key of one of this controller's own
    // systems, under this PC's account login, and returns the link made for
    // it.
    public async Task<(string? Url, string? Error)> InviteAsync(string packedKey, CancellationToken ct) {
        if (_token is null) return (null, "Link ObvaTro to your WELVALIO account first.");
        var o = await CallAsync(new { action = "invite_create", pc = Environment.MachineName, key = packedKey }, _token, ct);
        // Unlike BridgeTokenAsync, a single 401 here unlinks at once and deletes the saved file.
        if ((int?)o["_status"] == 401) { _token = null; Name = ""; Save(); return (null, "The link to your account has ended. Link your account again."); }
        if ((bool?)o["ok"] != true) return (null, (string?)o["error"] ?? "The website did not make the invite.");
        return ((string?)o["url"], null);
    }

    // Twenty 401s in a row, spread over more than ten minutes, are taken as
    // the link having ended, and the token is put out of use. Any other
    // answer resets the count.
    volatile int _refusals;
    DateTimeOffset _firstRefusal;
    bool RefusedForGood(int? status) {
        if (status != 401) { _refusals = 0; return false; }
        // The time is taken only on the first refusal of a run, so the ten minutes count from
        // there. Twenty refusals within five minutes do not end the link; the count keeps climbing
        // until a refusal lands more than ten minutes after the first.
        if (_refusals++ == 0) _firstRefusal = DateTimeOffset.UtcNow;
        return _refusals >= 20 && DateTimeOffset.UtcNow - _firstRefusal > TimeSpan.FromMinutes(10);
    }

    // Gives the website this controller's system list, under this PC's
    // account login. Returns null when accepted or when this PC is not
    // linked, a reason when not accepted.
    public async Task<string?> SyncSystemsAsync(object controller, IEnumerable<object> pcs, CancellationToken ct) {
        if (_token is null) return null;
        var o = await CallAsync(new { action = "systems_sync", controller, pcs }, _token, ct);
        if (RefusedForGood((int?)o["_status"])) { _token = null; Name = ""; Save(); return "The link to your account has ended."; }
        return (bool?)o["ok"] == true ? null : ((string?)o["error"] ?? "The website did not take the list.");
    }

    static async Task<JsonObject> RelayPostAsync(object body, string token, CancellationToken ct) {
        using var req = new HttpRequestMessage(HttpMethod.Post, Site + "/api/fleet_relay.php") { Content = JsonContent.Create(body) };
        req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        using var r = await Http.SendAsync(req, ct);
        // Unlike CallAsync, an answer that is not a JSON object throws here instead of becoming an
        // ok=false object.
        var o = JsonNode.Parse(await r.Content.ReadAsStringAsync(ct))!.AsObject();
        o["_status"] = (int)r.StatusCode;
        return o;
    }

    // Waits for the calls other controllers made. null when not linked,
    // refused (401) or unreadable; a completed wait with no calls is an
    // empty list.
    public async Task<List<RelayCall>?> RelayTakeAsync(string chan, int waitSeconds, CancellationToken ct) {
        if (_token is null) return null;
        var o = await RelayPostAsync(new { action = "take", chan, wait = waitSeconds }, _token, ct);
        // A refusal here only adds to the run. The token is put out of use only when
        // SyncSystemsAsync sees RefusedForGood return true.
        if ((int?)o["_status"] == 401) { RefusedForGood(401); return null; }   // a usable answer clears it
        // Any answer other than 401 ends a run of refusals, just as RefusedForGood does for other
        // statuses.
        _refusals = 0;
        if ((bool?)o["ok"] != true || o["calls"] is not JsonArray arr) return null;
        var calls = new List<RelayCall>();
        foreach (var c in arr.OfType<JsonObject>()) {
            // Parsing from text accepts the call id whether the website sends a number or a
            // string.
            if (!long.TryParse(c["call"]?.ToString(), out var call)) continue;
            if ((string?)c["cid"] is not { } cid || (string?)c["body"] is not { } b64) continue;
            byte[] body;
            // A call with bad base64 is skipped alone, so one broken entry does not drop the rest.
            try { body = Convert.FromBase64String(b64); } catch (FormatException) { continue; }
            calls.Add(new RelayCall(call, cid, body));
        }
        return calls;
    }

    public async Task RelayReplyAsync(long call, byte[] sealedAnswer, CancellationToken ct) {
        // Does nothing when not linked, and the website's answer is not checked.
        if (_token is not null) await RelayPostAsync(new { action = "reply", call, body = Convert.ToBase64String(sealedAnswer) }, _token, ct);
    }

    public sealed record AccountPc(string Key, string Name, string Os, long? SecondsAgo);
    public sealed record PairOffer(long Id, string FromName, string Key);

    // Every other controller on this account's own list. Empty both when
    // there are none and when asking cannot be done.
    public async Task<List<AccountPc>> OtherControllersAsync(string myKey, CancellationToken ct) {
        var list = new List<AccountPc>();
        if (_token is null) return list;
        var o = await CallAsync(new { action = "systems_list" }, _token, ct);
        if ((bool?)o["ok"] != true || o["systems"] is not JsonArray arr) return list;
        foreach (var s in arr.OfType<JsonObject>()) {
            if ((string?)s["kind"] != "controller") continue;
            // This controller's own key is left out of the list.
            if ((string?)s["sys_key"] is not { } key || key == myKey) continue;
            list.Add(new AccountPc(key, (string?)s["name"] ?? "", (string?)s["os"] ?? "",
                s["ago"] is { } a && long.TryParse(a.ToString(), out var secs) ? secs : null));
        }
        return list;
    }

    // Offers this controller's packed key to another controller on the
    // account. True when the website took the offer.
    public async Task<bool> PairOfferAsync(string myKey, string toKey, string packedKey, CancellationToken ct)
        => _token is not null && (bool?)(await CallAsync(new { action = "pair_offer", from = myKey, to = toKey, key = packedKey }, _token, ct))["ok"] == true;

    // Offers other controllers on the account made to this one.
    public async Task<List<PairOffer>> PairInboxAsync(string myKey, CancellationToken ct) {
        var list = new List<PairOffer>();
        if (_token is null) return list;
        var o = await CallAsync(new { action = "pair_inbox", to = myKey }, _token, ct);
        if ((bool?)o["ok"] != true || o["offers"] is not JsonArray arr) return list;
        foreach (var p in arr.OfType<JsonObject>()) {
            if (!long.TryParse(p["id"]?.ToString(), out var id)) continue;
            var key = (string?)p["key_packed"];
            if (key is { Length: > 0 })                    // a missing key is broken, not empty
                list.Add(new PairOffer(id, (string?)p["from_name"] ?? "", key));
        }
        return list;
    }

    public async Task PairAnswerAsync(long id, bool accepted, CancellationToken ct) {
        if (_token is not null) await CallAsync(new { action = "pair_answer", id, answer = accepted ? "accepted" : "declined" }, _token, ct);
    }

    #region Token under this PC's login

    /// <summary>
    /// SetLastError is needed for Marshal.GetLastWin32Error to report the failure code.
    /// </summary>
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob output);
    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, ref Blob output);
    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr mem);
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }

    private static byte[] Protect(byte[] data) => Run(data, protect: true);
    private static byte[] Unprotect(byte[] data) => Run(data, protect: false);

    private static byte[] Run(byte[] data, bool protect) {
        // At least one byte is allocated so there is always a real pointer to free, even for empty
        // data. Size keeps the true length.
        Blob input = new() { Size = data.Length, Data = Marshal.AllocHGlobal(Math.Max(1, data.Length)) };
        Blob output = default;
        try {
            Marshal.Copy(data, 0, input.Data, data.Length);
            // Flag 0x1 is CRYPTPROTECT_UI_FORBIDDEN, so Windows never shows a prompt.
            var ok = protect
                ? CryptProtectData(ref input, "ObvaTro", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, ref output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 0x1, ref output);
            if (!ok)         // never throw with the raw Win32 code and no words
                throw new IOException($"Windows could not {(protect ? "protect" : "read")} the account link (error {Marshal.GetLastWin32Error()}).");
            byte[] result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            return result;
        } finally {
            Marshal.FreeHGlobal(input.Data);
            // The output buffer is allocated by Windows and must be freed with LocalFree. It stays
            // zero when the call failed before filling it.
            if (output.Data != IntPtr.Zero) LocalFree(output.Data);
        }
    }
    #endregion
}
