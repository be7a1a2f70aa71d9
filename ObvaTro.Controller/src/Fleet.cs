#nullable enable
using System.Collections.Concurrent;
using System.Threading.Channels;
using ObvaTro.Core;

namespace ObvaTro.Controller;

/// <summary>
/// The machines this controller trusts (keyed by their bearer token), the pairing secrets not
/// used yet, and the relay channel. Devices and the channel persist in fleet-devices.json.
/// </summary>
public sealed class Fleet
{
    private const string Kind = "fleet-devices";
    private const int Schema = 1;
    private readonly object _saving = new();
    private string? _path;

    public ConcurrentDictionary<string, Device> Devices { get; } = new();
    public ConcurrentDictionary<string, DateTimeOffset> PendingSecrets { get; } = new();
    public string RelayChan { get; set; } = "";

    private sealed record Stored(List<StoredDevice> Devices, string? RelayChan);
    private sealed record StoredDevice(string Id, string MachineName, string Token);

    /// <summary>Reads the file (remembered for Save). Value is this fleet when something was read.</summary>
    public LoadResult<Fleet> LoadFrom(string path)
    {
        _path = path;
        var r = VersionedJson.Load(path, Kind, Schema,
            (data, _) => VersionedJson.Deserialize<Stored>(data) ?? throw new FormatException("no data"));
        if (r.Value is not { } s) return new(null, r.Status, r.Message);
        RelayChan = s.RelayChan ?? "";
        foreach (var d in s.Devices ?? new()) Devices[d.Token] = new Device(d.Id, d.MachineName, d.Token);
        return new(this, r.Status, r.Message);
    }

    public void Save()
    {
        if (_path is null) return;
        lock (_saving)
            VersionedJson.Save(_path, Kind, Schema, new Stored(
                Devices.Values.Select(d => new StoredDevice(d.Id, d.MachineName, d.Token)).ToList(), RelayChan));
    }

    public Device? ByToken(string token) => Devices.TryGetValue(token, out var d) ? d : null;
}

/// <summary>One paired machine: its command queue and the answers somebody waits for.</summary>
public sealed class Device
{
    // A poll is held up to 25 s and the agent polls again at once, so 40 s of silence means gone.
    private static readonly TimeSpan PollWindow = TimeSpan.FromSeconds(40);
    private readonly Channel<FleetCommand> _queue = Channel.CreateUnbounded<FleetCommand>();
    private readonly ConcurrentDictionary<string, (FleetCommand? Cmd, TaskCompletionSource<FleetResult> Done)> _pending = new();
    private int _polling;

    /// <summary>Every answer (or timeout) of a queued command, for the control panel's history.</summary>
    internal static event Action<Device, FleetCommand, FleetResult>? Answered;

    public Device(string id, string machineName, string token)
    {
        Id = id;
        MachineName = machineName;
        Token = token;
    }

    public string Id { get; }
    public string MachineName { get; }
    public string Token { get; }
    public DateTimeOffset LastSeen { get; set; } = DateTimeOffset.MinValue;
    public bool Online => Volatile.Read(ref _polling) > 0 || DateTimeOffset.UtcNow - LastSeen < PollWindow;

    public void Enqueue(FleetCommand command)
    {
        _pending[command.Id] = (command, new(TaskCreationOptions.RunContinuationsAsynchronously));
        _queue.Writer.TryWrite(command);
    }

    /// <summary>The next command, or null when none came within <paramref name="wait"/>.</summary>
    public async Task<FleetCommand?> NextAsync(TimeSpan wait, CancellationToken ct)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(wait);
        Interlocked.Increment(ref _polling);
        try
        {
            while (true)
            {
                var cmd = await _queue.Reader.ReadAsync(cts.Token);
                // A command whose sender gave up (timed out) is not carried out later by surprise.
                if (_pending.ContainsKey(cmd.Id)) return cmd;
            }
        }
        catch (OperationCanceledException) { return null; }
        finally { Interlocked.Decrement(ref _polling); }
    }

    public Task<FleetResult> WaitForResultAsync(string id, TimeSpan timeout)
    {
        var end = DateTimeOffset.UtcNow + timeout;
        return WaitForResultAsync(id, () => end);
    }

    /// <summary>Waits until the answer comes or <paramref name="until"/> (read again each few seconds) passes.</summary>
    internal async Task<FleetResult> WaitForResultAsync(string id, Func<DateTimeOffset> until)
    {
        var start = DateTimeOffset.UtcNow;
        var done = _pending.GetOrAdd(id, _ => (null, new(TaskCreationOptions.RunContinuationsAsynchronously))).Done.Task;
        for (TimeSpan left; (left = until() - DateTimeOffset.UtcNow) > TimeSpan.Zero;)
        {
            try { return await done.WaitAsync(left < TimeSpan.FromSeconds(5) ? left : TimeSpan.FromSeconds(5)); }
            catch (TimeoutException) { }
        }
        // Not removed here means Resolve took it a moment ago: its answer is on the way.
        if (!_pending.TryRemove(id, out var gone)) return await done;
        var late = new FleetResult(id, false,
            $"{MachineName} did not answer within {Math.Round((DateTimeOffset.UtcNow - start).TotalSeconds)} s.");
        if (gone.Cmd is not null) Answered?.Invoke(this, gone.Cmd, late);
        return late;
    }

    public void Resolve(FleetResult result)
    {
        if (!_pending.TryRemove(result.Id, out var p)) return;
        p.Done.TrySetResult(result);
        if (p.Cmd is not null) Answered?.Invoke(this, p.Cmd, result);
    }
}
