using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
namespace ObvaTro.Core;

/// <summary>One PC asking this one to pair.</summary>
public sealed record PairRequest(string From, IPAddress FromAddress, string Key, string Code, IPEndPoint ReplyTo);

/// <summary>
/// What a PC says about itself when another PC looks for machines to control on this network.
/// Answers searches with its id, name and OS, and passes pair requests on to the person at this PC.
/// </summary>
public sealed class LanBeacon : IDisposable
{
    /// <summary>
    /// A fresh random id every time a beacon is made: 8 bytes, shown as 16 hex characters. Two
    /// beacons on one PC answer with two different ids.
    /// </summary>
    public string Id { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
    public string Name { get; init; } = Environment.MachineName;
    public string Os { get; init; } = System.Runtime.InteropServices.RuntimeInformation.OSDescription;

    private readonly UdpClient _listen;   // on the shared port, for finds
    private readonly UdpClient _own;      // on an ephemeral port, for answers
    private readonly Func<PairRequest, Task<bool>> _ask;
    private readonly Action<string>? _log;
    private int _asking;
    private readonly CancellationTokenSource _stop = new();

    public LanBeacon(Func<PairRequest, Task<bool>> ask, Action<string>? log = null, int port = LanPairing.Port)
    {
        _ask = ask;
        _log = log;
        // Several of these can run on one PC, or one per server tab.
        _listen = new UdpClient { ExclusiveAddressUse = false };
        // Must be set before Bind. Without it a second beacon on this PC cannot bind the shared
        // port.
        _listen.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
        _listen.Client.Bind(new IPEndPoint(IPAddress.Any, port));
        // Answers to finds go out from this socket, so the finder sends its "pair" to this port.
        // That reaches exactly this beacon even when several share the listen port.
        _own = new UdpClient(new IPEndPoint(IPAddress.Any, 0));
        // Both loops start only after both sockets exist. They run until Dispose cancels them.
        _ = ListenFindsAsync();
        _ = ListenRequestsAsync();
    }

    private async Task ListenFindsAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _listen.ReceiveAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            var msg = LanPairing.Decode(got.Buffer);
            if (msg is null || msg.T != "find") continue;
            // Only say where we are and who we are.
            try
            {
                await _own.SendAsync(LanPairing.Encode(new LanPairing.Msg("here", 1, Id, Name, Os)), got.RemoteEndPoint, _stop.Token);
            }
            catch (Exception) { }
        }
    }

    private async Task ListenRequestsAsync()
    {
        while (!_stop.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _own.ReceiveAsync(_stop.Token); }
            catch (Exception) when (_stop.IsCancellationRequested) { break; }
            catch (SocketException) { continue; }
            var msg = LanPairing.Decode(got.Buffer);
            if (msg is null || msg.T != "pair") continue;
            // Only one person is asked at a time, and only about a valid key
            // that has not expired.
            if (msg.Key is not { Length: > 0 and < 2000 }) continue;
            if (msg.From is not { Length: > 0 and < 100 }) continue;
            var key = PairingKey.Unpack(msg.Key);
            if (key is null || key.Expired) continue;
            // Do not show the same person twice because a packet got sent twice.
            var reply = got.RemoteEndPoint;
            // Exchange returns the old value, so only the caller that turns 0 into 1 goes on.
            // Every other request gets the busy answer until the finally block sets it back to 0.
            if (Interlocked.Exchange(ref _asking, 1) == 1)
            {
                await Answer(reply, "This PC is already answering another request. Try again in a moment.");
                continue;
            }
            var request = new PairRequest(msg.From!, reply.Address, msg.Key!, LanPairing.CodeOf(msg.Key!), reply);
            // Writing who asked us is the only record of it. Without this an
            // unanswered request just vanishes and there is nothing to debug.
            _log?.Invoke($"LAN PAIR REQUEST  from \"{msg.From}\" at {reply.Address}  code {request.Code}");
            // Runs apart from the receive loop, so packets keep being read while the person
            // decides. A repeat of the same request lands in the busy branch.
            _ = Task.Run(async () =>
            {
                try
                {
                    var yes = await _ask(request);
                    _log?.Invoke($"LAN PAIR REQUEST  from \"{msg.From}\"  {(yes ? "allowed" : "declined")}");
                    // Only a refusal is sent back. The finder's WaitForRefusalAsync acts on
                    // nothing else.
                    if (!yes) await Answer(reply, "The person at that PC declined.");
                }
                catch (Exception ex) { await Answer(reply, "That PC could not start the pairing: " + ex.Message); }
                finally { Interlocked.Exchange(ref _asking, 0); }
            });
        }
    }

    private async Task Answer(IPEndPoint to, string reason)
    {
        try { await _own.SendAsync(LanPairing.Encode(new LanPairing.Msg("answer", 1, null, null, null, null, null, false, reason)), to); }
        catch (Exception) { }
    }

    public void Dispose()
    {
        // Cancel comes first so the loops see the stop flag when the disposed sockets make their
        // receives fail.
        _stop.Cancel();
        _listen.Dispose();
        _own.Dispose();
    }
}

/// <summary>Looking for machines to control on this network.</summary>
public sealed class LanFinder : IDisposable
{
    private readonly int _port;
    /// <summary>
    /// Find, pair, the "here" replies and the answers all go through this one socket, so replies
    /// come back to it.
    /// </summary>
    private readonly UdpClient _udp = new(new IPEndPoint(IPAddress.Any, 0)) { EnableBroadcast = true };

    public LanFinder(int port = LanPairing.Port) { _port = port; }

    /// <param name="ignoreId">An id to leave out of the results.
    /// Every tab on one PC runs its own listener with one identity, so PCs are told
    /// apart by that identity rather than by IP address.</param>
    public async Task<List<FoundPc>> FindAsync(TimeSpan wait, string? ignoreId = null, CancellationToken ct = default)
    {
        var found = new Dictionary<string, FoundPc>();
        var find = LanPairing.Encode(new LanPairing.Msg("find", 1, null, null, null));
        // A failed send to one target does not stop the others.
        foreach (var target in LanPairing.BroadcastTargets(_port))
        {
            try { await _udp.SendAsync(find, target); }
            catch (SocketException) { }
        }
        // The window ends at `wait` or when the caller cancels, whichever comes first.
        using var window = CancellationTokenSource.CreateLinkedTokenSource(ct);
        window.CancelAfter(wait);
        while (!window.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(window.Token); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) { continue; }
            var msg = LanPairing.Decode(got.Buffer);
            if (msg is null || msg.T != "here") continue;
            if (msg.Id is not { Length: > 0 } || msg.Name is not { Length: > 0 }) continue;
            if (msg.Id == ignoreId) continue;
            // An entry first heard over loopback is replaced when the same id answers from another
            // address. Once a non-loopback entry is stored, it is kept.
            if (found.TryGetValue(msg.Id, out var seen) && !IPAddress.IsLoopback(seen.Endpoint.Address)) continue;
            found[msg.Id] = new FoundPc(msg.Id,
                msg.Name.Length > 100 ? msg.Name[..100] : msg.Name, msg.Os ?? "", got.RemoteEndPoint);
        }
        return found.Values.OrderBy(p => p.Name, StringComparer.OrdinalIgnoreCase).ToList();
    }

    public async Task SendPairAsync(FoundPc pc, string fromName, string packedKey)
        => await _udp.SendAsync(LanPairing.Encode(new LanPairing.Msg("pair", 1, null, null, null, fromName, packedKey)), pc.Endpoint);

    /// <returns>The reason they gave, or null if nothing came back in time.</returns>
    public async Task<string?> WaitForRefusalAsync(FoundPc pc, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            UdpReceiveResult got;
            try { got = await _udp.ReceiveAsync(ct); }
            catch (OperationCanceledException) { return null; }
            catch (SocketException) { continue; }
            // Only the PC we asked, and the verdict is only a refusal.
            // A yes arriving late would otherwise hand over a real trust.
            if (!got.RemoteEndPoint.Equals(pc.Endpoint)) continue;
            var msg = LanPairing.Decode(got.Buffer);
            // A missing Ok is not counted as a refusal.
            if (msg is not null && msg.T == "answer" && msg.Ok == false) return msg.Reason ?? "The other PC said no.";
        }
        return null;
    }

    public void Dispose() => _udp.Dispose();
}
