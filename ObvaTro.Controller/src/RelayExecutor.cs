#nullable enable
using ObvaTro.Core;

namespace ObvaTro.Controller;

/// <summary>
/// Answers the calls agents make through the website relay: opens the sealed call with the secret
/// its cid names (a pending pairing secret for "k…", a device token for "d…"), replays it against
/// this controller's own agent routes, and seals the answer for the way back.
/// </summary>
public sealed class RelayExecutor
{
    // Headers that belong to one hop, not to the framed answer.
    private static readonly HashSet<string> HopHeaders = new(StringComparer.OrdinalIgnoreCase)
        { "Host", "Connection", "Transfer-Encoding", "Content-Length", "Keep-Alive" };
    private readonly ControllerHost _host;
    private readonly HttpClient _http;

    public RelayExecutor(ControllerHost host)
    {
        _host = host;
        _http = new HttpClient(new SocketsHttpHandler
        {
            // Only this controller's own certificate: the call never leaves this PC.
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert is not null && cert.GetCertHashString() == host.Thumbprint },
        })
        { Timeout = TimeSpan.FromMinutes(2) };
    }

    /// <summary>The sealed answer, or null when the call cannot be opened (unknown cid, tampered, stale).</summary>
    public async Task<byte[]?> AnswerAsync(string cid, byte[] sealedCall, CancellationToken ct = default)
    {
        string? secret = cid.StartsWith('k') ? _host.Fleet.PendingSecrets.Keys.FirstOrDefault(s => FleetRelay.Cid(s, true) == cid)
            : cid.StartsWith('d') ? _host.Fleet.Devices.Keys.FirstOrDefault(t => FleetRelay.Cid(t, false) == cid)
            : null;
        if (secret is null) return null;
        string chan = _host.RelayChan;
        if (FleetRelay.Open(secret, chan, cid, 'q', sealedCall) is not { } plain
            || FleetRelay.ReadFrame(plain) is not { } frame
            || !FleetRelay.Fresh(frame.Header.T) || !frame.Header.P.StartsWith('/'))
            return null;
        var (call, body) = frame;

        using var request = new HttpRequestMessage(new HttpMethod(call.M), $"https://127.0.0.1:{_host.Port}{call.P}");
        if (body.Length > 0 || call.M is "POST" or "PUT") request.Content = new ByteArrayContent(body);
        foreach (var (name, value) in call.H ?? new())
        {
            if (HopHeaders.Contains(name)) continue;
            if (!request.Headers.TryAddWithoutValidation(name, value)) request.Content?.Headers.TryAddWithoutValidation(name, value);
        }

        int status;
        byte[] answer;
        var headers = new Dictionary<string, string>();
        try
        {
            using var response = await _http.SendAsync(request, ct);
            status = (int)response.StatusCode;
            answer = await response.Content.ReadAsByteArrayAsync(ct);
            foreach (var (name, values) in response.Headers.Concat<KeyValuePair<string, IEnumerable<string>>>(response.Content.Headers))
                if (!HopHeaders.Contains(name)) headers[name] = string.Join(", ", values);
        }
        catch (HttpRequestException e)
        {
            status = 502;
            answer = System.Text.Encoding.UTF8.GetBytes(e.Message);
        }
        var reply = FleetRelay.Frame(new FleetRelay.Header(call.M, call.P, headers, status, FleetRelay.Now()), answer);
        return FleetRelay.Seal(secret, chan, cid, 'r', reply);
    }
}
