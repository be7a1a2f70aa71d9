using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text.Json;
using ObvaTro.App;
using ObvaTro.Controller;
using ObvaTro.Core;

namespace ObvaTro.Host;

/// <summary>
/// What the main window works through: the controller on this PC's state folder, the PCs it manages
/// (kept in step with the controller's fleet on every Tick), the recent activity, the LAN search and
/// pairing, the control panel, and the WELVALIO account with the website relay. Work that changes the
/// window's lists from another thread is handed to <c>post</c>, which runs it on the window's thread.
/// </summary>
public sealed class FleetService : IAsyncDisposable
{
    static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>A pairing key works once and for 10 minutes, as every window tells the user.</summary>
    static readonly TimeSpan KeyLife = TimeSpan.FromMinutes(10);
    /// <summary>A PC's numbers older than this are asked for again on the next tick.</summary>
    static readonly TimeSpan InfoAge = TimeSpan.FromSeconds(30);

    readonly Action<Action> _post;
    readonly int _lanPort;
    readonly LanBeacon? _beacon;
    readonly CancellationTokenSource _stop = new();
    /// <summary>The PCs whose numbers are being asked for right now.</summary>
    readonly ConcurrentDictionary<string, bool> _asking = new();
    bool _ticked;

    public ControllerHost Host { get; }
    /// <summary>The WELVALIO account link, kept in the state folder.</summary>
    public FleetAccount Account { get; }
    public ObservableCollection<PcViewModel> Pcs { get; } = new();
    /// <summary>Newest first.</summary>
    public ObservableCollection<ActivityItem> Activity { get; } = new();

    /// <summary>Asks the person at this PC whether another PC may manage it; no answer means no.</summary>
    public Func<PairRequest, Task<bool>>? AskToBeManaged { get; set; }

    /// <summary>Joins the PC that asked, after the person allowed it: the agent beside the App does the work.</summary>
    internal Action<PairRequest> Join { get; set; } = StartAgent;

    FleetService(ControllerHost host, Action<Action> post, int lanPort)
    {
        Host = host;
        _post = post;
        _lanPort = lanPort;
        Account = new FleetAccount(host.StateDir);
        // Other PCs find this one while the App runs; without the port this PC is simply not found.
        try { _beacon = new LanBeacon(AskAsync, host.Audit, lanPort); }
        catch (Exception e) { host.Audit("LAN  other PCs cannot find this one: " + e.Message); }
        // Off the window's thread, so relay calls never wait for it.
        _ = Task.Run(() => RelayLoopAsync(_stop.Token));
    }

    /// <summary>Starts the controller on its state folder (ControllerHost.DefaultStateDir).</summary>
    public static Task<(FleetService? Service, string? Error)> StartAsync(Action<Action> post)
        => StartAsync(post, new ControllerOptions { StateDir = ControllerHost.DefaultStateDir }, LanPairing.Port);

    internal static async Task<(FleetService? Service, string? Error)> StartAsync(Action<Action> post, ControllerOptions options, int lanPort)
    {
        ControllerHost? host;
        string? error;
        // What the controller did not expect is a start failure too, shown like the others.
        try { (host, error) = await ControllerHost.StartAsync(options); }
        catch (Exception e) { (host, error) = (null, e.Message); }
        return host is null ? (null, error) : (new FleetService(host, post, lanPort), null);
    }

    // ---------------------------------------------------------------------
    // The list

    public int OnlineCount => Pcs.Count(p => p.Online);
    public int OfflineCount => Pcs.Count(p => !p.Online);
    /// <summary>Offline PCs are counted apart, so a warning counts only on a PC that is online.</summary>
    public int WarningCount => Pcs.Count(p => p.Online && p.HasWarning);

    /// <summary>Brings the list in step with the controller's fleet and asks online PCs for stale numbers.</summary>
    public void Tick()
    {
        var devices = Host.Fleet.Devices.Values.ToList();
        foreach (var gone in Pcs.Where(p => !devices.Any(d => d.Token == p.Device.Token)).ToList()) Pcs.Remove(gone);
        foreach (var device in devices.Where(d => !Pcs.Any(p => p.Device.Token == d.Token)).OrderBy(d => d.MachineName))
        {
            Pcs.Add(new PcViewModel(device));
            // The PCs there at start are not news.
            if (_ticked) Log(true, device.MachineName + " joined.");
        }
        _ticked = true;
        foreach (var pc in Pcs)
        {
            pc.Refresh();
            if (pc.Online && DateTimeOffset.UtcNow - pc.InfoAt > InfoAge && _asking.TryAdd(pc.Device.Token, true))
                _ = AskInfoAsync(pc);
        }
    }

    async Task AskInfoAsync(PcViewModel pc)
    {
        PcInfo? info = null;
        try
        {
            var r = await Host.SendAsync(pc.Device, Command(FleetAction.Inventory), 20);
            if (r.Ok) info = JsonSerializer.Deserialize<PcInfo>(r.Output, Json);
        }
        catch (Exception) { /* no numbers: treated as no answer */ }
        _post(() =>
        {
            if (info is null) pc.InfoTried(); else pc.Info = info;
            _asking.TryRemove(pc.Device.Token, out _);
        });
    }

    void Log(bool ok, string text)
    {
        var item = new ActivityItem(DateTime.Now.ToString("HH:mm"), ok, text.Replace("\r", " ").Replace("\n", " "));
        _post(() =>
        {
            Activity.Insert(0, item);
            while (Activity.Count > 100) Activity.RemoveAt(Activity.Count - 1);
        });
    }

    static FleetCommand Command(FleetAction action) => new(ControllerHost.NewId(), action);

    static string Short(string text) => text.Length > 200 ? text[..200] + "…" : text;

    // ---------------------------------------------------------------------
    // What is done on the PCs

    async Task<FleetResult> RunAsync(PcViewModel pc, FleetCommand command, string what, int waitSeconds)
    {
        pc.Busy = true;
        FleetResult r;
        try { r = await Host.SendAsync(pc.Device, command, waitSeconds); }
        catch (Exception e) { r = new FleetResult(command.Id, false, e.Message); }
        pc.Busy = false;
        Log(r.Ok, what + " on " + pc.Name + (r.Ok ? "" : ": " + Short(r.Output)));
        return r;
    }

    /// <summary>The agent answers "pong from &lt;machine&gt;".</summary>
    public Task<FleetResult> PingAsync(PcViewModel pc) => RunAsync(pc, Command(FleetAction.Ping), "Check", 20);

    /// <summary>Checks every online PC at once.</summary>
    public async Task<List<(PcViewModel Pc, bool Ok, string Info)>> CheckAllAsync()
    {
        var pcs = Pcs.Where(p => p.Online).ToList();
        var results = await Task.WhenAll(pcs.Select(PingAsync));
        return pcs.Select((pc, i) => (pc, results[i].Ok, results[i].Output)).ToList();
    }

    /// <summary>The PC's services, by display name; throws with the reason when the PC does not list them.</summary>
    public async Task<List<ServiceInfo>> ListServicesAsync(PcViewModel pc)
    {
        var r = await Host.SendAsync(pc.Device, Command(FleetAction.ListServices), 60);
        if (!r.Ok) throw new InvalidOperationException(pc.Name + " did not list its services: " + r.Output);
        return (JsonSerializer.Deserialize<List<ServiceInfo>>(r.Output, Json) ?? new())
            .OrderBy(s => s.Display, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    public Task<FleetResult> RestartServiceAsync(PcViewModel pc, string serviceName)
        => RunAsync(pc, Command(FleetAction.RestartApp) with { ServiceName = serviceName }, "Restart " + serviceName, 90);

    /// <summary>The last part of a file on the PC.</summary>
    public Task<FleetResult> ReadFileAsync(PcViewModel pc, string path)
        => RunAsync(pc, Command(FleetAction.ReadLog) with { LogPath = path }, "Read " + path, 60);

    /// <summary>Sends the file to each PC, where it is checked and run with the options; one result per PC.</summary>
    public async Task<List<(PcViewModel pc, FleetResult result)>> RunFileAsync(List<PcViewModel> pcs, string file, string options, IProgress<string>? progress = null)
    {
        var name = Path.GetFileName(file);
        var results = await Task.WhenAll(pcs.Select(async pc =>
        {
            pc.Busy = true;
            FleetResult r;
            try { r = await Host.SendFileAsync(pc.Device, file, options, false, progress is null ? null : progress.Report); }
            catch (Exception e) { r = new FleetResult("", false, e.Message); }
            pc.Busy = false;
            Log(r.Ok, "Update with " + name + " on " + pc.Name + (r.Ok ? "" : ": " + Short(r.Output)));
            return (pc, r);
        }));
        return results.ToList();
    }

    /// <summary>The PC leaves the fleet: its token stops working, and the agent there gives up its pairing.</summary>
    public void Forget(PcViewModel pc)
    {
        Host.Fleet.Devices.TryRemove(pc.Device.Token, out _);
        Host.Fleet.Save();
        Pcs.Remove(pc);
        Host.Audit($"REMOVED  device={pc.Id}  machine=\"{pc.Name}\"");
        Log(true, pc.Name + " was removed.");
    }

    // ---------------------------------------------------------------------
    // Adding PCs

    /// <summary>The PCs on the network that run ObvaTro, this one left out.</summary>
    public async Task<List<FoundPc>> FindPcsAsync()
    {
        using var finder = new LanFinder(_lanPort);
        return await finder.FindAsync(TimeSpan.FromSeconds(2), _beacon?.Id);
    }

    /// <summary>
    /// Asks the found PC to join with a fresh key; showCode gets the code the other PC shows too.
    /// Null once the PC joined, else why not ("Cancelled." when ct was cancelled).
    /// </summary>
    public async Task<string?> PairAsync(FoundPc pc, Action<string> showCode, CancellationToken ct)
    {
        var key = Host.NewKey(LanPairing.LocalAddressFor(pc.Endpoint.Address), KeyLife);
        var packed = key.Pack();
        showCode(LanPairing.CodeOf(packed));
        var before = Host.Fleet.Devices.Keys.ToHashSet();
        using var finder = new LanFinder(_lanPort);
        using var listen = CancellationTokenSource.CreateLinkedTokenSource(ct);
        try
        {
            await finder.SendPairAsync(pc, Environment.MachineName, packed);
            var refusal = finder.WaitForRefusalAsync(pc, listen.Token);
            var used = 0;
            while (DateTimeOffset.UtcNow < key.ExpiresAt)
            {
                if (Host.Fleet.Devices.Keys.Any(t => !before.Contains(t)) && !Host.Fleet.PendingSecrets.ContainsKey(key.Secret)) return null;
                if (refusal.IsCompleted && refusal.Result is { } reason) { Log(false, "Pairing with " + pc.Name + ": " + reason); return reason; }
                // A key gone without a new PC was cancelled (Settings).
                if (!Host.Fleet.PendingSecrets.ContainsKey(key.Secret) && ++used > 3) return "The pairing key was cancelled.";
                await Task.Delay(300, ct);
            }
            return pc.Name + " did not join within 10 minutes.";
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested) { return "Cancelled."; }
        finally
        {
            listen.Cancel();
            // An unused key stops working with the attempt.
            Host.Fleet.PendingSecrets.TryRemove(key.Secret, out _);
        }
    }

    public string[] Addresses => ControllerHost.LocalAddresses();

    /// <summary>A packed pairing key for the address the other PC reaches this one at.</summary>
    public string CreatePairingKey(string address) => Host.NewKey(address, KeyLife).Pack();

    /// <summary>An invite link through the linked account, for a key to this address.</summary>
    public Task<(string? Url, string? Error)> CreateInviteAsync(string address)
        => Account.InviteAsync(CreatePairingKey(address), CancellationToken.None);

    public int CancelUnusedKeys() => Host.CancelUnusedKeys();

    /// <summary>The beacon's question, asked on the window's thread; on Allow the agent joins.</summary>
    Task<bool> AskAsync(PairRequest request)
    {
        var answer = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        _post(async () =>
        {
            try
            {
                var yes = AskToBeManaged is { } ask && await ask(request);
                if (yes) Join(request);
                Log(yes, request.From + (yes ? " may manage this PC: joining." : " was not allowed to manage this PC."));
                answer.SetResult(yes);
            }
            catch (Exception e) { answer.SetException(e); }
        });
        return answer.Task;
    }

    /// <summary>The agent beside the App joins with administrator rights (Windows asks for them).</summary>
    static void StartAgent(PairRequest request)
    {
        var agent = Path.Combine(AppContext.BaseDirectory, "ObvaTro-Agent.exe");
        if (!File.Exists(agent)) throw new FileNotFoundException("ObvaTro-Agent.exe is missing beside the App.");
        Process.Start(new ProcessStartInfo(agent, $"--accept-pair \"{request.Key}\" --from \"{request.From.Replace("\"", "")}\"")
        {
            UseShellExecute = true, Verb = "runas", WorkingDirectory = AppContext.BaseDirectory,
        })?.Dispose();
    }

    // ---------------------------------------------------------------------
    // The control panel

    public bool HasPanel => Host.Ui is not null;

    public void OpenControlPanel()
    {
        if (Host.Ui is null) return;
        try { Process.Start(new ProcessStartInfo(WebUi.OpenUrl(Host.Ui)) { UseShellExecute = true })?.Dispose(); }
        catch (Exception e) { Log(false, "Could not open the control panel: " + e.Message); }
    }

    public bool PasswordSet => WebUi.HasPassword(Host.StateDir);

    /// <summary>Null when set, else the reason.</summary>
    public string? SetPassword(string password)
    {
        if (password.Length < 8) return "The password needs at least 8 characters.";
        WebUi.SetPassword(Host.StateDir, password);
        return null;
    }

    public void ClearPassword() => WebUi.ClearPassword(Host.StateDir);

    // ---------------------------------------------------------------------
    // The website relay

    /// <summary>While the account is linked, calls agents made through the website are taken, answered and replied.</summary>
    async Task RelayLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                if (!Account.IsLinked) { await Task.Delay(2000, ct); continue; }
                var chan = FleetRelay.Chan(Host.Thumbprint);
                if (Host.RelayChan != chan) Host.RelayChan = chan;
                var calls = await Account.RelayTakeAsync(chan, 25, ct);
                if (calls is null) { await Task.Delay(5000, ct); continue; }
                // Each on its own: a held poll must not hold up the others.
                foreach (var call in calls) _ = AnswerAsync(call, ct);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
            catch (Exception)
            {
                // The website is out of reach for now.
                try { await Task.Delay(5000, ct); } catch (OperationCanceledException) { break; }
            }
        }
    }

    async Task AnswerAsync(FleetAccount.RelayCall call, CancellationToken ct)
    {
        try
        {
            var answer = await Host.Relay.AnswerAsync(call.Cid, call.Sealed, ct);
            // Null: not ours, stale or tampered; dropped.
            if (answer is not null) await Account.RelayReplyAsync(call.Call, answer, ct);
        }
        catch (Exception e) when (!ct.IsCancellationRequested) { Host.Audit("RELAY  a call was not answered: " + e.Message); }
        catch (Exception) { }
    }

    public async ValueTask DisposeAsync()
    {
        _stop.Cancel();
        _beacon?.Dispose();
        await Host.DisposeAsync();
    }
}
