using System.Security.Cryptography;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Logging;
using ObvaTro.Core;

namespace ObvaTro.Controller;

// The controller as a library, not a console app: ObvaTro.exe starts and stops it inside
// its own window, shows the LIVE log (subscribe to AuditLine), and keeps the SAME state
// folder as fleet.py (AppData\ObvaTro\Controller). Nothing here prints to a console or
// touches the console, so it is equally usable from a headless host.
public sealed class ControllerHost : IAsyncDisposable
{
    // One controller per folder. Two on the same folder destroy the fleet (last writer wins),
    // so the second one refuses to start. Held from creation to Dispose, exactly like fleet.py.
    private readonly SingleWriter _owner;
    private readonly WebApplication _app;
    private readonly CancellationTokenSource _stop = new();
    private readonly X509Certificate2 _cert;

    public Fleet Fleet { get; }
    public UiContext Ui { get; }
    public int Port { get; }
    public int UiPort { get; }
    public string Thumbprint { get; }
    public string StateDir { get; }
    public string LogPath { get; }
    public string AgentFile { get; }
    public string Version { get; }

    // Every audited line also goes here when set (the window subscribes).
    public event Action<string> AuditLine;

    private ControllerHost(SingleWriter owner, WebApplication app, X509Certificate2 cert,
        Fleet fleet, UiContext ui, int port, int uiPort, string stateDir, string logPath,
        string agentFile, string version)
    {
        _owner = owner;
        _app = app;
        _cert = cert;
        Fleet = fleet;
        Ui = ui;
        Port = port;
        UiPort = uiPort;
        Thumbprint = cert.Thumbprint;
        StateDir = stateDir;
        LogPath = logPath;
        AgentFile = agentFile;
        Version = version;
    }

    // Identity folder, same as fleet.py (OBVATRO_CONTROLLER_DIR env var in place of the
    // console script's --dir; the env var wins, LocalApplicationData is the fallback).
    public static string DefaultStateDir =>
        Environment.GetEnvironmentVariable("OBVATRO_CONTROLLER_DIR")
        is { Length: > 0 } env ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "ObvaTro", "Controller");

    public static async Task<(ControllerHost Host, string Error)> StartAsync(ControllerOptions options, Action<string> earlyLog = null)
    {
        int port = options.Port;
        string stateDir = options.StateDir ?? DefaultStateDir;
        Directory.CreateDirectory(stateDir);
        var owner = SingleWriter.TryTake(stateDir, "ObvaTro controller");
        if (owner is null)
            return (null, "Another ObvaTro controller is already running with the data folder "
                + $"{stateDir}. Close it first (two controllers must never share one folder).");

        try
        {
            AtomicFile.CleanStaleTemp(stateDir, true);
            // One-time migration: a state folder left beside the program still has its
            // devices and identity. Copy, never move: the old copy stays where an older
            // build expects it.
            foreach (string name in new[] { "fleet-devices.json", "fleet-controller.pfx", "fleet-controller.log" })
            {
                string old = Path.Combine(AppContext.BaseDirectory, name);
                string now = Path.Combine(stateDir, name);
                try
                {
                    // Copied only when the state folder lacks the file, so its own copy is never
                    // overwritten.
                    if (File.Exists(old) && !File.Exists(now)) File.Copy(old, now);
                }
                catch (IOException) { /* a held log simply is not carried over */ }
            }
            string logPath = Path.Combine(stateDir, "fleet-controller.log");
            // GuiLog reads self when it runs. Until the host exists (after the listener starts),
            // lines go to earlyLog; after that, to AuditLine. The file gets them either way.
            ControllerHost self = null;
            // A broken window must never silence the control plane: the log still goes to file.
            void GuiLog(string line)
            {
                string stamped = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss} UTC  {line}";
                try { File.AppendAllText(logPath, stamped + Environment.NewLine); } catch { }
                if (self is not null) self.AuditLine?.Invoke(stamped);
                else earlyLog?.Invoke(stamped);
            }

            // A failed load must not be silent, and must not become the empty state either:
            // Fleet.Save rewrites the file, which would overwrite and destroy the good copy
            // that an older build is still reading. Refuse to start instead, leaving every
            // byte on disk untouched until a person resolves it.
            Fleet fleet = new();
            var loaded = fleet.LoadFrom(Path.Combine(stateDir, "fleet-devices.json"));
            // Every non-empty load message is logged; only Incompatible stops the start.
            if (loaded.Message.Length > 0) GuiLog("STORAGE  " + loaded.Message);
            if (loaded.Status == LoadStatus.Incompatible)
            {
                // The caller gets no host to dispose on this path, so the lock is released here.
                owner.Dispose();
                return (null, loaded.Message);
            }

            X509Certificate2 cert = MakeCertificate(Path.Combine(stateDir, "fleet-controller.pfx"));
            GuiLog("Identity folder: " + stateDir);
            // The settings page needs its own port on this PC. If it is busy, the fleet still
            // starts (it is the point of the exercise); the page can be moved to another port
            // with OBVATRO_UI_PORT.
            int uiPort = options.UiPort ?? (int.TryParse(Environment.GetEnvironmentVariable("OBVATRO_UI_PORT"), out int uiEnv) ? uiEnv : port + 1);
            if (uiPort > 0)
            {
                // The probe binds and releases at once. It only shows the port was free at this
                // moment.
                try { var probe = new TcpListener(IPAddress.Loopback, uiPort); probe.Start(); probe.Stop(); }
                catch (Exception) { GuiLog($"The settings page needs port {uiPort} on this PC and it is in use; the controller runs without the page. (Set OBVATRO_UI_PORT to another port.)"); uiPort = 0; }
            }

            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                // The content root is the folder next to the EXE, so the web assets resolve
                // without depending on the working directory.
                ContentRootPath = AppContext.BaseDirectory
            });
            builder.Logging.ClearProviders();               // no ASP.NET console chatter
            builder.WebHost.ConfigureKestrel(k =>
            {
                // Machines connect over HTTPS on every interface. The settings page below is plain
                // HTTP and listens on loopback only.
                k.ListenAnyIP(port, o => o.UseHttps(new HttpsConnectionAdapterOptions { ServerCertificate = cert }));
                // The settings page only ever listens on the loopback interface of this PC.
                if (uiPort > 0) k.Listen(IPAddress.Loopback, uiPort);
                // Agent zips carry fleet-web with its bundled .NET runtime: about 27 MB.
                k.Limits.MaxRequestBodySize = 30_000_000;
            });
            var app = builder.Build();

            // Three parts, such as 1.4.2; "0" when the assembly carries no version.
            string version = typeof(ControllerHost).Assembly.GetName().Version?.ToString(3) ?? "0";
            var ui = uiPort > 0 ? new UiContext(fleet, GuiLog, port, uiPort, cert.Thumbprint, stateDir, logPath, version) : null;
            if (ui is not null) { WebUi.LoadHistory(ui); WebUi.Map(app, ui); }
            MapAgentRoutes(app, fleet, GuiLog,
                options.AgentFile ?? Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.exe"));

            try { await app.StartAsync(); }
            catch (Exception e)
            {
                // Same as above: no host is returned, so the lock, the built app and the
                // certificate must be freed before returning.
                await app.DisposeAsync();
                cert.Dispose();
                owner.Dispose();
                return (null, $"The controller could not listen on port {port}: {e.Message} (is another program using it?)");
            }

            self = new ControllerHost(owner, app, cert, fleet, ui, port, uiPort, stateDir, logPath,
                options.AgentFile ?? Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.exe"), version);
            // Not awaited. The beacon runs until StopAsync cancels _stop.
            AnnounceAsync(port, cert.Thumbprint, self._stop.Token);
            // The listening line first, then the machines that were paired before.
            GuiLog($"ObvaTro controller listening on port {port}  (certificate thumbprint {cert.Thumbprint})");
            if (fleet.Devices.Count > 0)
                GuiLog($"{fleet.Devices.Count} machine(s) paired before are still trusted (loaded from fleet-devices.json): "
                    + string.Join(", ", fleet.Devices.Values.Select(d => $"{d.Id} ({d.MachineName})")));
            if (ui is not null) GuiLog($"Settings page: http://127.0.0.1:{uiPort}/  (this PC only)");
            return (self, null);
        }
        catch
        {
            // An exception skips the caller's Dispose: release the single-writer lock on the
            // way out, or it stays held for the rest of the process.
            owner.Dispose();
            throw;
        }
    }

    // Queue one command for a machine and wait for the answer (same contract as the Python
    // Controller.send).
    public Task<FleetResult> SendAsync(Device device, FleetCommand command, int waitSeconds = 40)
    {
        // The command is queued before the wait starts, so a poll already in progress can pick it
        // up.
        device.Enqueue(command);
        return device.WaitForResultAsync(command.Id, TimeSpan.FromSeconds(waitSeconds));
    }

    // A file, uploaded in pieces the agent can resume: offer it, queue the command the
    // machine is already polling, then answer its Range pulls until the .part is sealed.
    // deleteAfter removes the LOCAL file once the machine has it - fleet-update's package.
    public async Task<FleetResult> SendFileAsync(Device device, string path, string args,
        bool deleteAfter = false, Action<string> progress = null)
    {
        FleetCommand cmd;
        try { cmd = await FileTransfers.OfferAsync(device, path, args); }
        catch (Exception e)
        {
            // deleteAfter is honoured on a failed offer too, so the local package is not left
            // behind.
            if (deleteAfter) { try { File.Delete(path); } catch { } }
            return new FleetResult("", false, e.Message);
        }
        device.Enqueue(cmd);
        using var watch = new CancellationTokenSource();
        // Not awaited. Cancelling in the finally ends the progress watch however the wait ends.
        if (progress is not null) FileTransfers.WatchAsync(cmd.Id, progress, watch.Token);
        try { return await FileTransfers.WaitAsync(device, cmd, path, deleteAfter, Audit); }
        finally { watch.Cancel(); }
    }

    // An 8-byte random hex id (the Python controller's uuid[:16]).
    public static string NewId() => Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    // The relay channel that will be handed to machines at pairing (before the restart).
    public string RelayChan { get => Fleet.RelayChan; set => Fleet.RelayChan = value; }
    private RelayExecutor _relay;
    public RelayExecutor Relay => _relay ??= new RelayExecutor(this);

    // The pairing key a machine needs to join: ours, this controller's identity, the key's
    // lifetime, and the relay channel (so the machine adopts the same location).
    public PairingKey NewKey(string host, TimeSpan lifetime)
    {
        var key = PairingKey.Create(host, Port, Thumbprint, lifetime, RelayChan);
        // A secret stays usable until its expiry, until /register consumes it, or until
        // CancelUnusedKeys clears the whole set.
        Fleet.PendingSecrets[key.Secret] = key.ExpiresAt;
        Audit($"KEY ISSUED  for {host}:{Port}  (expires {key.ExpiresAt:HH:mm:ss} UTC, single use)");
        return key;
    }

    // Forget every unused pairing key (the Python "h" command): any issued key stops working
    // immediately, whatever its own expiry. Returns how many were forgotten.
    public int CancelUnusedKeys()
    {
        // Counted before clearing, because the count is the return value.
        int n = Fleet.PendingSecrets.Count;
        Fleet.PendingSecrets.Clear();
        if (n > 0) Audit($"KEYS CANCELLED  {n} unused pairing key(s)");
        return n;
    }

    public void Audit(string line)
    {
        string stamped = $"{DateTimeOffset.UtcNow:yyyy-MM-dd HH:mm:ss} UTC  {line}";
        try { File.AppendAllText(LogPath, stamped + Environment.NewLine); }
        catch { /* a held log must never break the control plane */ }
        AuditLine?.Invoke(stamped);
    }

    public static string[] LocalAddresses()
    {
        var ips = new List<string>();
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                if (addr.Address.AddressFamily == AddressFamily.InterNetwork && !addr.Address.ToString().StartsWith("169.254."))
                    ips.Add(addr.Address.ToString());
        }
        // The same address can appear on more than one interface.
        return ips.Distinct().ToArray();
    }

    public async Task StopAsync()
    {
        // Cancelling first ends the beacon loop, so the LAN stops hearing about a controller that
        // is shutting down.
        _stop.Cancel();
        try
        {
            // A wedged machine connection must not hold up Exit: abort the drain shortly after.
            using var limit = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            await _app.StopAsync(limit.Token);
        }
        catch (Exception) { /* stopping is best effort */ }
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        try { await _app.DisposeAsync(); } catch (Exception) { }
        // The lock is released only after the web app is disposed, so a second controller on this
        // folder cannot start while this one still serves.
        _owner.Dispose();
        _cert.Dispose();
    }

    // ---- the agent-facing protocol (same routes and JSON shapes as fleet.py) ----

    private static void MapAgentRoutes(WebApplication app, Fleet fleet, Action<string> audit, string agentFile)
    {
        Device Authed(HttpContext ctx)
        {
            string auth = ctx.Request.Headers.Authorization.ToString();
            // The "Bearer " prefix is matched case-sensitively. Any other header yields null, and
            // the route answers 401.
            return auth.StartsWith("Bearer ") ? fleet.ByToken(auth["Bearer ".Length..]) : null;
        }
        void Touch(Device device)
        {
            var gap = DateTimeOffset.UtcNow - device.LastSeen;
            // LastSeen is MinValue until the first contact, so that gap is always over 90 s and
            // the first request is always logged. After that, only a silence longer than 90 s logs
            // again.
            if (gap > TimeSpan.FromSeconds(90))
                audit($"CONNECTED  device={device.Id}  machine=\"{device.MachineName}\"  "
                    + (device.LastSeen == DateTimeOffset.MinValue ? "(first contact since this controller started)" : $"(silent for {(int)gap.TotalSeconds} s)"));
            device.LastSeen = DateTimeOffset.UtcNow;
        }

        app.MapPost("/register", async (HttpContext ctx) =>
        {
            var req = await ctx.Request.ReadFromJsonAsync<RegisterRequest>();
            if (req is null) return Results.BadRequest();
            if (!fleet.PendingSecrets.TryGetValue(req.Secret, out DateTimeOffset expires) || DateTimeOffset.UtcNow > expires)
            {
                audit($"REGISTER REFUSED  machine=\"{req.MachineName}\"  (the pairing key was wrong, already used, or has expired)");
                return Results.Json(new RegisterResponse(false, null, "That pairing key is wrong, already used, or has expired. Ask for a new one."));
            }
            // Removing the secret on success is what makes a key single use. A wrong or expired
            // key is refused and nothing is removed.
            fleet.PendingSecrets.TryRemove(req.Secret, out _);
            // A 64-hex-character bearer token. Devices are keyed by it, which is how ByToken finds
            // the caller on every request.
            string token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
            string id = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
            var device = new Device(id, req.MachineName, token);
            fleet.Devices[token] = device;
            fleet.Save();
            audit($"PAIRED  device={id}  machine=\"{req.MachineName}\"");
            return Results.Json(new RegisterResponse(true, token, null,
                fleet.RelayChan.Length > 0 ? fleet.RelayChan : null));
        });

        app.MapGet("/poll", async (HttpContext ctx, CancellationToken ct) =>
        {
            var device = Authed(ctx);
            if (device is null) return Results.Unauthorized();
            Touch(device);
            // A missing or unparsable X-Fleet-Wait means 25 s; other values are held to 1..25 s,
            // so 60 becomes 25 and 0 becomes 1.
            int wait = int.TryParse(ctx.Request.Headers["X-Fleet-Wait"], out int asked) ? Math.Clamp(asked, 1, 25) : 25;
            var cmd = await device.NextAsync(TimeSpan.FromSeconds(wait), ct);
            if (cmd is not null)
                audit($"SEND  device={device.Id}  action={cmd.Action}"
                    + (cmd.ServiceName is null ? "" : "  service=" + cmd.ServiceName)
                    + (cmd.LogPath is null ? "" : "  path=" + cmd.LogPath)
                    + (cmd.FileName is null ? "" : "  file=" + cmd.FileName));
            // 204 when nothing was queued within the wait; the machine simply polls again.
            return cmd is null ? Results.NoContent() : Results.Json(cmd);
        });

        // A pushed file: resume-friendly downloads served with range support.
        app.MapGet("/file/{id}", (HttpContext ctx, string id) =>
        {
            var device = Authed(ctx);
            if (device is null) return Results.Unauthorized();
            var offer = FileTransfers.Find(id);
            // Another device's file id, a finished transfer, or a controller restart: do not say which.
            if (offer is null || offer.DeviceId != device.Id || !File.Exists(offer.Path))
            {
                audit($"FILE REFUSED  device={device.Id}  command={id}  "
                    + (offer is null ? "no such offer (it ended, or the controller was restarted)" : (offer.DeviceId != device.Id ? "offered to another PC" : "the file is gone from the controller")));
                return Results.NotFound();
            }

            // A retry (a dead connection in the middle) confirms how many bytes already landed.
            var range = System.Text.RegularExpressions.Regex.Match(ctx.Request.Headers.Range.ToString(), @"^bytes=(\d+)-");
            if (range.Success && long.TryParse(range.Groups[1].Value, out long done))
                FileTransfers.Confirm(id, done);
            Touch(device);

            string asked = ctx.Request.Headers.Range.ToString();
            // Logged only for the first request (no Range, or starting at 0), so resumed pieces do
            // not repeat the line.
            if (asked.Length == 0 || asked.StartsWith("bytes=0-", StringComparison.Ordinal))
                audit($"FILE  device={device.Id}  sending {Path.GetFileName(offer.Path)} ({offer.Size:N0} bytes) in pieces");
            return Results.File(offer.Path, "application/octet-stream", enableRangeProcessing: true);
        });

        app.MapPost("/result", async (HttpContext ctx) =>
        {
            var device = Authed(ctx);
            if (device is null) return Results.Unauthorized();
            var res = await ctx.Request.ReadFromJsonAsync<FleetResult>();
            if (res is null) return Results.BadRequest();
            Touch(device);
            audit($"RESULT  device={device.Id}  ok={res.Ok}  output=\"{Short(res.Output, 300)}\"");
            device.Resolve(res);
            return Results.Ok();
        });

        app.MapGet("/agent.exe", (HttpContext ctx) =>
        {
            // LAN only, as with Python's 127.0.0.1/rfc1918 gate: audit what is sent and to whom.
            var ip = ctx.Connection.RemoteIpAddress;
            // Private IPv4 ranges 10/8, 172.16/12 and 192.168/16, plus loopback. The address is
            // compared in its IPv4 form, so a client reached over an IPv4-mapped IPv6 socket still
            // matches; any other IPv6 address is not one of these ranges.
            bool lan = ip is not null && (IPAddress.IsLoopback(ip) || (ip.AddressFamily == AddressFamily.InterNetwork || ip.IsIPv4MappedToIPv6)
                && ip.MapToIPv4() is { } v4 && (v4.GetAddressBytes()[0] == 10
                || (v4.GetAddressBytes()[0] == 172 && v4.GetAddressBytes()[1] >= 16 && v4.GetAddressBytes()[1] <= 31)
                || (v4.GetAddressBytes()[0] == 192 && v4.GetAddressBytes()[1] == 168)));
            if (!lan || !File.Exists(agentFile)) return Results.NotFound();
            audit($"AGENT FILE SENT  to {ip}");
            return Results.File(agentFile, "application/octet-stream", "ObvaTro-Agent.exe");
        });
    }

    private static X509Certificate2 MakeCertificate(string path)
    {
        // Like fleet.py: one self-signed certificate, persistent so machines keep working.
        if (File.Exists(path))
        {
            // No password is used, matching how the file is written below. Exportable lets the
            // certificate be exported again.
            try { return new X509Certificate2(File.ReadAllBytes(path), (string)null, X509KeyStorageFlags.Exportable); }
            catch (CryptographicException) { /* unreadable by this runtime: make a fresh one */ }
        }
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest("CN=ObvaTro Controller", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Valid from a day earlier, so a machine whose clock runs behind still accepts it, and for
        // ten years after.
        using var self = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // Export carrying the private key and import again: a persistable certificate, so the
        // thumbprint machines pinned stays valid across restarts.
        var cert = new X509Certificate2(self.Export(X509ContentType.Pfx), (string)null, X509KeyStorageFlags.Exportable);
        // If this write fails, the next start finds no file, makes a new certificate, and so gets
        // a new thumbprint.
        try { AtomicFile.WriteAllBytes(path, cert.Export(X509ContentType.Pfx)); }
        catch (IOException) { /* the certificate still holds for this run */ }
        return cert;
    }

    // The on-LAN beacon (same string/port as before): machines find this controller without
    // a key and remember it as a fallback endpoint.
    private static async Task AnnounceAsync(int port, string thumbprint, CancellationToken stop)
    {
        // Built once: the thumbprint and port do not change while the loop runs.
        byte[] payload = JsonSerializer.SerializeToUtf8Bytes(new FleetBeacon(1, thumbprint, port));
        using var udp = new UdpClient { EnableBroadcast = true };
        // Interfaces are re-read every round (about every 5 s), so a NIC that comes up later also
        // gets the beacon.
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // The limited broadcast (255.255.255.255) plus the broadcast address of every
                // interface's subnet, so the beacon also reaches machines on a second NIC.
                var targets = new HashSet<IPAddress> { IPAddress.Broadcast };
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var a in nic.GetIPProperties().UnicastAddresses)
                    {
                        if (a.Address.AddressFamily != AddressFamily.InterNetwork || a.IPv4Mask is null) continue;
                        byte[] ip = a.Address.GetAddressBytes(), mask = a.IPv4Mask.GetAddressBytes();
                        targets.Add(new IPAddress(ip.Select((b, i) => (byte)(b | ~mask[i])).ToArray()));
                    }
                }
                foreach (var target in targets)
                    try { await udp.SendAsync(payload, new IPEndPoint(target, 7734)); }
                    catch (Exception) { /* one interface refusing must not stop the others */ }
            }
            catch (Exception) { /* announcing is best effort */ }
            // Cancellation ends the loop here rather than surfacing as an exception.
            try { await Task.Delay(TimeSpan.FromSeconds(5), stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    // Cuts a text to at most n characters for an audit line.
    internal static string Short(string s, int n)
    {
        // With n = 300, a 400-character output keeps the first 300 characters and adds "…".
        return s.Length > n ? s[..n] + "…" : s;
    }
}
