using System.Diagnostics;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// The agent's side of the protocol, the same in the user's tray (TrayApp) and in the service:
/// polls the controller, carries out each command and posts its result. The controller is reached
/// at its paired address, else at the last address its beacon came from with the pinned
/// thumbprint, else through the website relay channel stored at pairing.
/// </summary>
internal sealed class AgentLoop
{
    private const int Piece = 4 * 1024 * 1024;
    private const int Tail = 64 * 1024;
    private const int MaxOutput = 8_000;

    private readonly AgentConfig _cfg;
    private readonly CancellationTokenSource _cts;
    private readonly HttpClient _direct;
    private readonly HttpClient? _relay;
    private volatile HttpClient? _beacon, _good;
    private string _beaconAt = "";
    private DateTime _goodSince;
    private volatile bool _removed;

    /// <summary>The controller answered 401: it no longer knows this PC.</summary>
    private sealed class Removed : Exception { }

    private AgentLoop(AgentConfig cfg, CancellationTokenSource cts)
    {
        _cfg = cfg;
        _cts = cts;
        _direct = Client(cfg.Host, cfg.Port);
        if (cfg.RelayChan.Length > 0)
            _relay = new HttpClient(new RelayHandler(cfg.RelaySite, cfg.RelayChan, cfg.DeviceToken, offer: false))
            { BaseAddress = new Uri("https://relay.invalid"), Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>
    /// Runs until <paramref name="ct"/> is cancelled. Returns at once when this PC is not paired,
    /// and when the controller removed it (401), with the pairing deleted.
    /// </summary>
    public static async Task RunAsync(CancellationToken ct)
    {
        var cfg = AgentConfig.Load();
        if (cfg is not { DeviceToken.Length: > 0 }) { AgentLog.Write("Not paired: the agent has nothing to do."); return; }
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var loop = new AgentLoop(cfg, cts);
        new Thread(() => loop.Listen(cts.Token)) { IsBackground = true }.Start();
        AgentLog.Write($"Agent started for the controller at {cfg.Host}:{cfg.Port}.");
        await loop.PollAsync(cts.Token);
        cts.Cancel();
        if (loop._removed)
        {
            AgentLog.Write("The controller removed this PC (401): the pairing is deleted.");
            AgentConfig.Delete();
        }
    }

    private HttpClient Client(string host, int port) => new(new SocketsHttpHandler
    {
        ConnectTimeout = TimeSpan.FromSeconds(10),
        // Only the certificate pinned at pairing is accepted, as in Pairing.Register.
        SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == _cfg.CertThumbprint },
    })
    { BaseAddress = new Uri($"https://{host}:{port}"), Timeout = TimeSpan.FromSeconds(90) };

    private async Task PollAsync(CancellationToken ct)
    {
        int delay = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var r = await SendAsync(() => { var m = Req(HttpMethod.Get, "/poll"); m.Headers.Add("X-Fleet-Wait", "25"); return m; }, ct);
                if (delay > 0) AgentLog.Write("The controller answers again.");
                delay = 0;
                if (ct.IsCancellationRequested) return;
                if (r.StatusCode == HttpStatusCode.OK && await r.Content.ReadFromJsonAsync<FleetCommand>() is { } cmd)
                    _ = Task.Run(() => HandleAsync(cmd, ct));
                else if (r.StatusCode != HttpStatusCode.NoContent) await Task.Delay(5000, ct);
            }
            catch (Removed) { _removed = true; return; }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
            catch (Exception e)
            {
                if (delay == 0) AgentLog.Write(e.Message);
                delay = Math.Min(60, delay == 0 ? 5 : delay * 2);
                try { await Task.Delay(TimeSpan.FromSeconds(delay), ct); } catch (OperationCanceledException) { return; }
            }
        }
    }

    private HttpRequestMessage Req(HttpMethod method, string path)
    {
        var m = new HttpRequestMessage(method, path);
        m.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.DeviceToken);
        return m;
    }

    /// <summary>
    /// Sends through the route that worked last, then the paired address, the beacon's address and
    /// the website. The route that worked is kept for 5 minutes, then the paired address comes first again.
    /// A call under way is not cancelled (under Wine that crashes the process): a poll ends within its wait.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(Func<HttpRequestMessage> make, CancellationToken ct)
    {
        var fresh = DateTime.UtcNow - _goodSince < TimeSpan.FromMinutes(5);
        Exception? last = null;
        foreach (var http in new[] { fresh ? _good : null, _direct, _beacon, _relay }.OfType<HttpClient>().Distinct())
        {
            try
            {
                var r = await http.SendAsync(make(), HttpCompletionOption.ResponseHeadersRead, CancellationToken.None);
                if (r.StatusCode == HttpStatusCode.Unauthorized) { r.Dispose(); throw new Removed(); }
                if (http != _good) AgentLog.Write("Reached the controller " + (http == _direct ? $"at {_cfg.Host}:{_cfg.Port}" : http == _relay ? "through the website" : "at " + _beaconAt + " (heard from its beacon)"));
                if (http != _good || !fresh) (_good, _goodSince) = (http, DateTime.UtcNow);
                return r;
            }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException && !ct.IsCancellationRequested) { last = e; }
        }
        throw new HttpRequestException($"Cannot reach the controller at {_cfg.Host}:{_cfg.Port}: " + (last?.InnerException?.Message ?? last?.Message), last);
    }

    /// <summary>
    /// Remembers the address of the controller's UDP beacon when it carries the pinned thumbprint.
    /// Waits by polling, so the socket is never closed under a pending receive (which Wine does not survive).
    /// </summary>
    private void Listen(CancellationToken ct)
    {
        try
        {
            using var udp = new UdpClient();
            udp.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            udp.Client.Bind(new IPEndPoint(IPAddress.Any, 7734));
            var from = new IPEndPoint(IPAddress.Any, 0);
            while (!ct.IsCancellationRequested)
            {
                if (!udp.Client.Poll(1_000_000, SelectMode.SelectRead)) continue;
                var data = udp.Receive(ref from);
                FleetBeacon? b;
                try { b = JsonSerializer.Deserialize<FleetBeacon>(data); } catch (JsonException) { continue; }
                if (b is null || !string.Equals(b.Thumbprint, _cfg.CertThumbprint, StringComparison.OrdinalIgnoreCase)) continue;
                var at = $"{from.Address}:{b.Port}";
                if (at != _beaconAt) (_beaconAt, _beacon) = (at, Client(from.Address.ToString(), b.Port));
            }
        }
        catch (Exception e) { AgentLog.Write("Not listening for the controller's beacon: " + e.Message); }
    }

    private async Task HandleAsync(FleetCommand cmd, CancellationToken ct)
    {
        FleetResult result;
        try { result = await ExecuteAsync(cmd, ct); }
        catch (Removed) { _removed = true; _cts.Cancel(); return; }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return; }
        catch (Exception e) { result = new FleetResult(cmd.Id, false, e.Message); }
        for (int i = 1; i <= 5; i++)
        {
            try
            {
                using var r = await SendAsync(() => { var m = Req(HttpMethod.Post, "/result"); m.Content = JsonContent.Create(result); return m; }, ct);
                return;
            }
            catch (Removed) { _removed = true; _cts.Cancel(); return; }
            catch (Exception) when (!ct.IsCancellationRequested)
            {
                // A result that cannot be posted is not lost for changing actions: the journal answers a repeat.
                try { await Task.Delay(TimeSpan.FromSeconds(5 * i), ct); } catch (OperationCanceledException) { return; }
            }
            catch (Exception) { return; }
        }
    }

    private async Task<FleetResult> ExecuteAsync(FleetCommand cmd, CancellationToken ct)
    {
        // Carried out before (or interrupted while running): answered from the journal, not run again.
        if (Journal.Find(cmd.Id) is { } seen)
            return seen.State == "done" ? new FleetResult(cmd.Id, seen.Ok, seen.Output)
                : new FleetResult(cmd.Id, false, "This was started before and interrupted (the agent stopped); it is not run a second time.");
        if (cmd.Action == FleetAction.RunCommand)
        {
            var file = await DownloadAsync(cmd, ct);
            return Journaled(cmd, () => Run(file, cmd.Options));
        }
        string Json(object o) => JsonSerializer.Serialize(o);
        return cmd.Action switch
        {
            FleetAction.Ping => new FleetResult(cmd.Id, true, "pong from " + Environment.MachineName),
            FleetAction.Inventory => new FleetResult(cmd.Id, true, Json(LocalPc.Inventory())),
            FleetAction.ListServices => new FleetResult(cmd.Id, true, Json(LocalPc.Services())),
            FleetAction.ReadLog => ReadTail(cmd),
            FleetAction.RestartApp => Journaled(cmd, () => LocalPc.Restart(cmd.ServiceName ?? "")),
            _ => new FleetResult(cmd.Id, false, cmd.Action + " is not supported by this agent."),
        };
    }

    /// <summary>A changing action: recorded before it runs and its result afterwards.</summary>
    private static FleetResult Journaled(FleetCommand cmd, Func<(bool Ok, string Output)> work)
    {
        Journal.Started(cmd.Id, cmd.Action.ToString());
        (bool Ok, string Output) r;
        try { r = work(); }
        catch (Exception e) { r = (false, e.Message); }
        Journal.Done(cmd.Id, r.Ok, r.Output);
        return new FleetResult(cmd.Id, r.Ok, r.Output);
    }

    private static FleetResult ReadTail(FleetCommand cmd)
    {
        var path = Environment.ExpandEnvironmentVariables(cmd.LogPath ?? "");
        if (!File.Exists(path)) return new FleetResult(cmd.Id, false, "There is no file " + path);
        using var f = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        f.Seek(-Math.Min(f.Length, Tail), SeekOrigin.End);
        return new FleetResult(cmd.Id, true, new StreamReader(f, Encoding.UTF8).ReadToEnd());
    }

    /// <summary>
    /// Fetches a pushed file in pieces into a .part file, resuming from what is there
    /// (Range: bytes=N-), and returns it once its size and SHA-256 match; else it is deleted and refused.
    /// </summary>
    private async Task<string> DownloadAsync(FleetCommand cmd, CancellationToken ct)
    {
        var name = Path.GetFileName(cmd.FileName ?? "") is { Length: > 0 } n ? n : "file";
        var dir = Path.Combine(AgentConfig.Folder, "files", Path.GetFileName(cmd.Id));
        Directory.CreateDirectory(dir);
        var part = Path.Combine(dir, name + ".part");
        File.Open(part, FileMode.OpenOrCreate).Dispose();
        long have;
        int failures = 0;
        string why = "";
        while ((have = new FileInfo(part).Length) < cmd.FileSize)
        {
            try
            {
                using var r = await SendAsync(() =>
                {
                    var m = Req(HttpMethod.Get, "/file/" + cmd.Id);
                    m.Headers.Range = new RangeHeaderValue(have, Math.Min(cmd.FileSize, have + Piece) - 1);
                    return m;
                }, ct);
                if (r.StatusCode == HttpStatusCode.NotFound) throw new InvalidOperationException("The controller no longer offers " + name + ".");
                r.EnsureSuccessStatusCode();
                // 206 continues the piece; a whole answer (200) starts the file again.
                using var f = new FileStream(part, r.StatusCode == HttpStatusCode.PartialContent ? FileMode.Append : FileMode.Create);
                await (await r.Content.ReadAsStreamAsync()).CopyToAsync(f);
            }
            catch (Exception e) when (e is HttpRequestException or IOException or TaskCanceledException && !ct.IsCancellationRequested) { why = e.Message; }
            if (new FileInfo(part).Length > have) failures = 0;
            else if (++failures >= 5) throw new IOException(name + " could not be fetched: " + why);
            else await Task.Delay(TimeSpan.FromSeconds(2 * failures), ct);
        }
        string hash;
        using (var f = File.OpenRead(part)) using (var sha = SHA256.Create()) hash = Convert.ToHexString(sha.ComputeHash(f)).ToLowerInvariant();
        if (have != cmd.FileSize || hash != cmd.Sha256?.ToLowerInvariant())
        {
            try { Directory.Delete(dir, true); } catch (IOException) { }
            throw new InvalidDataException($"{name} did not arrive unchanged ({have:N0} bytes, SHA-256 {hash}); it was not run.");
        }
        var file = Path.Combine(dir, name);
        File.Move(part, file, overwrite: true);
        return file;
    }

    /// <summary>Runs the pushed file with its options and reports the exit code and output.</summary>
    private static (bool, string) Run(string file, string? options)
    {
        // Elsewhere than Windows (the tests) the pushed file is a shell script.
        var psi = OperatingSystem.IsWindows() ? new ProcessStartInfo(file, options ?? "") : new ProcessStartInfo("/bin/sh", $"\"{file}\" {options}");
        psi.UseShellExecute = false; psi.CreateNoWindow = true;
        psi.RedirectStandardOutput = psi.RedirectStandardError = true;
        psi.WorkingDirectory = Path.GetDirectoryName(file)!;
        var output = new StringBuilder();
        try
        {
            using var p = Process.Start(psi)!;
            DataReceivedEventHandler add = (_, e) => { if (e.Data is not null) lock (output) output.AppendLine(e.Data); };
            p.OutputDataReceived += add; p.ErrorDataReceived += add;
            p.BeginOutputReadLine(); p.BeginErrorReadLine();
            if (!p.WaitForExit((int)TimeSpan.FromHours(1).TotalMilliseconds))
                return (false, Path.GetFileName(file) + " is still running after an hour; it was left running.");
            p.WaitForExit();
            var text = $"{Path.GetFileName(file)} exited with code {p.ExitCode}." + (output.Length > 0 ? "\n" + output.ToString().TrimEnd() : "");
            return (p.ExitCode == 0, text.Length > MaxOutput ? text[..MaxOutput] + "…" : text);
        }
        finally { try { Directory.Delete(Path.GetDirectoryName(file)!, true); } catch (Exception) { } }
    }
}
