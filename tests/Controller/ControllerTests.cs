/*
 * Exercises ControllerHost over real HTTPS on loopback, each instance owning a temporary state
 * folder that is reused across restarts to check what persists. Agent builds an HttpClient that
 * accepts only the certificate whose hash equals the host's thumbprint, optionally with a bearer
 * device token, and RegisterAsync, PollAsync and PollCommandAsync use the /register, /poll and
 * /result routes as an agent does. Call and Answer seal and open FleetRelay frames, so the relay
 * test drives the same routes through host.Relay. The control-panel test uses a cookie-keeping
 * plain HTTP client on the UI port.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ObvaTro.Controller;
using ObvaTro.Core;

namespace ObvaTro.Tests.Controller;

/// <summary>The controller as the App starts it, spoken to over real HTTPS on 127.0.0.1 with the pinned thumbprint.</summary>
public sealed class ControllerTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory makes a new, uniquely named folder right away.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("obvatro-controller-").FullName;

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    /// <summary>
    /// Binding to port 0 lets the OS pick a free port, which is read and then released for the
    /// caller.
    /// </summary>
    internal static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    private async Task<ControllerHost> StartAsync(int uiPort = 0)
    {
        var (host, error) = await ControllerHost.StartAsync(new ControllerOptions { Port = FreePort(), StateDir = _dir, UiPort = uiPort });
        Assert.True(host is not null, error);
        return host!;
    }

    private static HttpClient Agent(ControllerHost host, string? token = null)
    {
        var http = new HttpClient(new SocketsHttpHandler
        {
            SslOptions = { RemoteCertificateValidationCallback = (_, cert, _, _) => cert?.GetCertHashString() == host.Thumbprint },
        }) { BaseAddress = new Uri($"https://127.0.0.1:{host.Port}") };
        if (token is not null) http.DefaultRequestHeaders.Authorization = new("Bearer", token);
        return http;
    }

    private static async Task<RegisterResponse> RegisterAsync(ControllerHost host, string secret, string machine = "PC-ALPHA")
    {
        using var http = Agent(host);
        var response = await http.PostAsJsonAsync("/register", new RegisterRequest(secret, machine));
        return (await response.Content.ReadFromJsonAsync<RegisterResponse>())!;
    }

    private static async Task<HttpResponseMessage> PollAsync(HttpClient agent, int wait)
    {
        using var request = new HttpRequestMessage(HttpMethod.Get, "/poll");
        // X-Fleet-Wait sets how long the controller may hold the poll open; if nothing is queued
        // by then, the reply is 204 NoContent.
        request.Headers.Add("X-Fleet-Wait", wait.ToString());
        return await agent.SendAsync(request);
    }

    private static async Task<FleetCommand> PollCommandAsync(HttpClient agent)
    {
        var response = await PollAsync(agent, 10);
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        return (await response.Content.ReadFromJsonAsync<FleetCommand>())!;
    }

    [Fact]
    public async Task AgentRoundTrip_KeysAreSingleUseAndExpire_FleetAndCertificatePersist()
    {
        var host = await StartAsync();
        var key = host.NewKey("127.0.0.1", TimeSpan.FromMinutes(10));
        var first = await RegisterAsync(host, key.Secret);
        Assert.True(first.Ok, first.Error);
        // A secret works once, and a key made with a negative lifetime has already expired.
        Assert.False((await RegisterAsync(host, key.Secret)).Ok);
        Assert.False((await RegisterAsync(host, host.NewKey("127.0.0.1", TimeSpan.FromSeconds(-1)).Secret)).Ok);
        string unused = host.NewKey("127.0.0.1", TimeSpan.FromMinutes(10)).Secret;
        // Two keys are still pending, the expired one and unused; the first was consumed by
        // registration.
        Assert.Equal(2, host.CancelUnusedKeys());
        Assert.False((await RegisterAsync(host, unused)).Ok);

        using (var stranger = Agent(host, "not-a-token"))
            Assert.Equal(HttpStatusCode.Unauthorized, (await PollAsync(stranger, 1)).StatusCode);
        using var agent = Agent(host, first.DeviceToken);
        var device = host.Fleet.ByToken(first.DeviceToken!)!;
        Assert.Equal(HttpStatusCode.NoContent, (await PollAsync(agent, 1)).StatusCode);
        // One poll is enough to mark the device online.
        Assert.True(device.Online);

        // Not awaited yet: the command stays queued until the agent polls it and posts the result.
        var sent = host.SendAsync(device, new FleetCommand(ControllerHost.NewId(), FleetAction.Ping));
        var cmd = await PollCommandAsync(agent);
        Assert.Equal(FleetAction.Ping, cmd.Action);
        (await agent.PostAsJsonAsync("/result", new FleetResult(cmd.Id, true, "pong from PC-ALPHA"))).EnsureSuccessStatusCode();
        var result = await sent;
        Assert.True(result.Ok);
        Assert.Equal("pong from PC-ALPHA", result.Output);

        // Nobody polls: the sender is told, and the command given up on is not carried out later.
        var late = await host.SendAsync(device, new FleetCommand(ControllerHost.NewId(), FleetAction.RestartApp) { ServiceName = "Spooler" }, 1);
        Assert.False(late.Ok);
        Assert.Contains("PC-ALPHA did not answer within 1 s", late.Output);
        Assert.Equal(HttpStatusCode.NoContent, (await PollAsync(agent, 1)).StatusCode);

        string thumbprint = host.Thumbprint;
        // Restarting on the same folder must bring back the same certificate and the registered
        // device.
        await host.DisposeAsync();
        var again = await StartAsync();
        try
        {
            Assert.Equal(thumbprint, again.Thumbprint);
            Assert.Equal("PC-ALPHA", again.Fleet.ByToken(first.DeviceToken!)?.MachineName);
        }
        finally { await again.DisposeAsync(); }
    }

    [Fact]
    public async Task FilePush_TwoRangedPiecesToTheOfferedDeviceOnly_ProgressAndDeleteAfter()
    {
        await using var host = await StartAsync();
        string tokenA = (await RegisterAsync(host, host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)).Secret, "PC-A")).DeviceToken!;
        string tokenB = (await RegisterAsync(host, host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)).Secret, "PC-B")).DeviceToken!;
        using var a = Agent(host, tokenA);
        using var b = Agent(host, tokenB);
        string file = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "out")).FullName, "setup.exe");
        byte[] bytes = RandomNumberGenerator.GetBytes(100_000);
        File.WriteAllBytes(file, bytes);
        var lines = new ConcurrentQueue<string>();

        // deleteAfter removes the local file once the push succeeds; progress lines arrive on
        // server threads, hence the concurrent queue.
        var push = host.SendFileAsync(host.Fleet.ByToken(tokenA)!, file, "/S", deleteAfter: true, progress: lines.Enqueue);
        var cmd = await PollCommandAsync(a);
        Assert.Equal((FleetAction.RunCommand, "setup.exe", 100_000L, "/S"), (cmd.Action, cmd.FileName, cmd.FileSize, cmd.Options));
        // The offer carries the lowercase hex SHA-256 of the file.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), cmd.Sha256);
        // Device B gets 404 for a file offered to A.
        Assert.Equal(HttpStatusCode.NotFound, (await b.GetAsync($"/file/{cmd.Id}")).StatusCode);

        var got = new MemoryStream();
        // The first range is 60,000 bytes and the second the remaining 40,000; both answer 206,
        // and 60,000 of 100,000 gives the "60 %" progress line.
        foreach (string range in new[] { "bytes=0-59999", "bytes=60000-" })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, $"/file/{cmd.Id}");
            request.Headers.TryAddWithoutValidation("Range", range);
            var piece = await a.SendAsync(request);
            Assert.Equal(HttpStatusCode.PartialContent, piece.StatusCode);
            await (await piece.Content.ReadAsStreamAsync()).CopyToAsync(got);
        }
        Assert.Equal(cmd.Sha256, Convert.ToHexString(SHA256.HashData(got.ToArray())).ToLowerInvariant());
        // Progress may be reported after the response is read, so this waits up to five seconds.
        for (int i = 0; i < 50 && !lines.Contains("setup.exe: 60 % arrived"); i++) await Task.Delay(100);
        Assert.Contains("setup.exe: 60 % arrived", lines);

        (await a.PostAsJsonAsync("/result", new FleetResult(cmd.Id, true, "exit code 0"))).EnsureSuccessStatusCode();
        Assert.True((await push).Ok);
        Assert.False(File.Exists(file));
        // After the result, the file is deleted and its route answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await a.GetAsync($"/file/{cmd.Id}")).StatusCode);
    }

    [Fact]
    public async Task Start_RefusesASecondWriterAndAFleetFileFromANewerBuild()
    {
        await using (var first = await StartAsync())
        {
            // A second start on the same folder is refused while the first still holds it.
            var (second, error) = await ControllerHost.StartAsync(new ControllerOptions { Port = FreePort(), StateDir = _dir, UiPort = 0 });
            Assert.Null(second);
            Assert.Contains("already running", error);
        }

        string path = Path.Combine(_dir, "fleet-devices.json");
        // A fleet file whose schema number is above what this build reads.
        byte[] newer = Encoding.UTF8.GetBytes("{\"kind\":\"fleet-devices\",\"schema\":99,\"data\":{\"Devices\":[],\"Future\":1}}");
        File.WriteAllBytes(path, newer);
        var (host, why) = await ControllerHost.StartAsync(new ControllerOptions { Port = FreePort(), StateDir = _dir, UiPort = 0 });
        Assert.Null(host);
        Assert.Contains("newer version", why);
        // The refused file is left byte for byte unchanged.
        Assert.Equal(newer, File.ReadAllBytes(path));
        // The refusal let go of the folder.
        using var owner = SingleWriter.TryTake(_dir, "ObvaTro controller");
        Assert.NotNull(owner);
    }

    /// <summary>
    /// Calls are sealed with 'q' and answers opened with 'r', so a call cannot be passed off as an
    /// answer; at defaults to the current FleetRelay time.
    /// </summary>
    private static byte[] Call(string secret, string chan, string cid, string method, string path, Dictionary<string, string> headers, object? body, long? at = null)
        => FleetRelay.Seal(secret, chan, cid, 'q', FleetRelay.Frame(new FleetRelay.Header(method, path, headers, null, at ?? FleetRelay.Now()),
            body is null ? null : JsonSerializer.SerializeToUtf8Bytes(body)));

    private static (FleetRelay.Header Header, byte[] Body) Answer(string secret, string chan, string cid, byte[]? sealedAnswer)
    {
        Assert.NotNull(sealedAnswer);
        var plain = FleetRelay.Open(secret, chan, cid, 'r', sealedAnswer!);
        Assert.NotNull(plain);
        // ReadFrame splits the opened bytes into the header and the body.
        return FleetRelay.ReadFrame(plain!)!.Value;
    }

    [Fact]
    public async Task Relay_AnswersSealedCallsThroughTheAgentRoutes_RefusesTamperedAndStaleOnes()
    {
        await using var host = await StartAsync();
        host.RelayChan = "chan-test";
        // k is the relay id made from the pairing secret; after registration the device uses d,
        // made from its token.
        string secret = host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)).Secret, k = FleetRelay.Cid(secret, true);
        var json = new Dictionary<string, string> { ["Content-Type"] = "application/json" };
        var register = Call(secret, "chan-test", k, "POST", "/register", json, new RegisterRequest(secret, "PC-FAR"));

        var tampered = (byte[])register.Clone();
        // Flipping one bit of the sealed bytes, or dating the call 3600 before Now, gets a null
        // answer.
        tampered[20] ^= 1;
        Assert.Null(await host.Relay.AnswerAsync(k, tampered));
        Assert.Null(await host.Relay.AnswerAsync(k, Call(secret, "chan-test", k, "POST", "/register", json,
            new RegisterRequest(secret, "PC-FAR"), FleetRelay.Now() - 3600)));

        var (head, body) = Answer(secret, "chan-test", k, await host.Relay.AnswerAsync(k, register));
        // S holds the HTTP status of the route the relayed call reached.
        Assert.Equal(200, head.S);
        var joined = JsonSerializer.Deserialize<RegisterResponse>(body, JsonSerializerOptions.Web)!;
        Assert.True(joined.Ok);
        // The register reply echoes the relay channel to the new device.
        Assert.Equal("chan-test", joined.Chan);

        string token = joined.DeviceToken!, d = FleetRelay.Cid(token, false);
        var auth = new Dictionary<string, string> { ["Authorization"] = "Bearer " + token, ["X-Fleet-Wait"] = "5" };
        var device = host.Fleet.ByToken(token)!;
        var sent = host.SendAsync(device, new FleetCommand(ControllerHost.NewId(), FleetAction.Ping));
        // The bearer token and X-Fleet-Wait travel inside the sealed frame's headers.
        var (pollHead, pollBody) = Answer(token, "chan-test", d, await host.Relay.AnswerAsync(d, Call(token, "chan-test", d, "GET", "/poll", auth, null)));
        Assert.Equal(200, pollHead.S);
        var cmd = JsonSerializer.Deserialize<FleetCommand>(pollBody, JsonSerializerOptions.Web)!;
        auth["Content-Type"] = "application/json";
        var posted = Answer(token, "chan-test", d, await host.Relay.AnswerAsync(d,
            Call(token, "chan-test", d, "POST", "/result", auth, new FleetResult(cmd.Id, true, "pong from PC-FAR"))));
        Assert.Equal(200, posted.Header.S);
        Assert.Equal("pong from PC-FAR", (await sent).Output);
        // A call sealed for the registering room does not open as the device's.
        Assert.Null(await host.Relay.AnswerAsync(d, Call(token, "chan-test", k, "GET", "/poll", auth, null)));
    }

    [Fact]
    public async Task ControlPanel_ActsAndKeepsHistory_AsksForThePassword_TicketLetsInOnce()
    {
        int uiPort = FreePort();
        var host = await StartAsync(uiPort);
        string token = (await RegisterAsync(host, host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)).Secret)).DeviceToken!;
        string id = host.Fleet.ByToken(token)!.Id;
        using var agent = Agent(host, token);
        var answering = Task.Run(async () =>
        {
            var cmd = await PollCommandAsync(agent);
            await agent.PostAsJsonAsync("/result", new FleetResult(cmd.Id, true, $"pong from PC-ALPHA ({cmd.Action})"));
        });
        // Each browser keeps its own cookies, so a login holds only for that browser.
        HttpClient Browser() => new(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri($"http://127.0.0.1:{uiPort}") };
        Task<HttpResponseMessage> Post(HttpClient browser, string path, params (string, string)[] fields)
            => browser.PostAsync(path, new FormUrlEncodedContent(fields.Select(f => new KeyValuePair<string, string>(f.Item1, f.Item2))));

        using var browser = Browser();
        Assert.Contains("PC-ALPHA", await browser.GetStringAsync("/"));
        // Posting a=check for the device sends a Ping, and the page shows the answer the
        // background agent task returns.
        Assert.Contains("pong from PC-ALPHA (Ping)", await (await Post(browser, "/act", ("dev", id), ("a", "check"))).Content.ReadAsStringAsync());
        await answering;
        using (var agentPort = Agent(host))
            Assert.Equal(HttpStatusCode.NotFound, (await agentPort.GetAsync("/")).StatusCode);

        // Setting the password in the state folder takes effect on the next page load without a
        // restart.
        WebUi.SetPassword(_dir, "correct horse");
        string page = await browser.GetStringAsync("/");
        Assert.Contains("has a password", page);
        Assert.DoesNotContain("PC-ALPHA", page);
        Assert.Contains("not right", await (await Post(browser, "/login", ("p", "wrong horse"))).Content.ReadAsStringAsync());
        Assert.Contains("PC-ALPHA", await (await Post(browser, "/login", ("p", "correct horse"))).Content.ReadAsStringAsync());

        await host.DisposeAsync();
        host = await StartAsync(uiPort);
        try
        {
            // OpenUrl gives a URL that lets the app's browser in without the password, and history
            // from before the restart is still shown.
            string url = WebUi.OpenUrl(host.Ui);
            using var app = Browser();
            page = await app.GetStringAsync(url);
            Assert.Contains("PC-ALPHA", page);
            Assert.Contains("pong from PC-ALPHA (Ping)", page);
            using var other = Browser();
            // The same URL in a fresh browser gets the password page, so it lets in only once.
            Assert.Contains("has a password", await other.GetStringAsync(url));
        }
        finally { await host.DisposeAsync(); }
    }
}
