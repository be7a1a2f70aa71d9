using System.Net;
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using ObvaTro.Core;

namespace ObvaTro.Agent;

/// <summary>
/// Carries the agent's calls to its controller through the website's relay channel: each request
/// is framed and sealed with the secret (the pairing key's while registering, else the device
/// token), posted to the website, and the controller's sealed answer is opened into a response.
/// The website sees only sealed bytes.
/// </summary>
internal sealed class RelayHandler : HttpMessageHandler
{
    private static readonly HttpClient Site = new() { Timeout = Timeout.InfiniteTimeSpan };
    private readonly string _url, _chan, _secret, _cid;

    public RelayHandler(string site, string chan, string secret, bool offer)
    {
        _url = site.TrimEnd('/') + "/api/fleet_relay.php";
        _chan = chan; _secret = secret;
        _cid = FleetRelay.Cid(secret, offer);
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        var headers = request.Headers.ToDictionary(h => h.Key, h => string.Join(", ", h.Value));
        byte[]? body = null;
        if (request.Content is not null)
        {
            body = await request.Content.ReadAsByteArrayAsync(ct);
            if (request.Content.Headers.ContentType is { } type) headers["Content-Type"] = type.ToString();
        }
        var frame = FleetRelay.Frame(new FleetRelay.Header(request.Method.Method, request.RequestUri!.PathAndQuery, headers, null, FleetRelay.Now()), body);
        var sealedCall = FleetRelay.Seal(_secret, _chan, _cid, 'q', frame);

        using var r = await Site.PostAsJsonAsync(_url, new { action = "call", chan = _chan, cid = _cid, body = Convert.ToBase64String(sealedCall) }, ct);
        JsonObject? answer;
        try { answer = JsonNode.Parse(await r.Content.ReadAsStringAsync(ct))?.AsObject(); }
        catch (Exception) { answer = null; }
        if (answer is null) throw new HttpRequestException($"The website gave an answer that could not be read ({(int)r.StatusCode}).");
        if ((bool?)answer["ok"] != true) throw new HttpRequestException((string?)answer["error"] ?? "The website refused the call.");

        var opened = FleetRelay.Open(_secret, _chan, _cid, 'r', Convert.FromBase64String((string?)answer["body"] ?? ""));
        if ((opened is null ? null : FleetRelay.ReadFrame(opened)) is not (var h, var b))
            throw new HttpRequestException("The answer through the website could not be opened.");
        if (!FleetRelay.Fresh(h.T)) throw new HttpRequestException("The answer through the website is too old.");

        var response = new HttpResponseMessage((HttpStatusCode)(h.S ?? 502)) { Content = new ByteArrayContent(b), RequestMessage = request };
        foreach (var (name, value) in h.H)
            if (!name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase) && !response.Headers.TryAddWithoutValidation(name, value))
                response.Content.Headers.TryAddWithoutValidation(name, value);
        return response;
    }
}
