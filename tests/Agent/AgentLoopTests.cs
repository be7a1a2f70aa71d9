/*
 * Runs the agent's real pairing and poll loop against a ControllerHost started on loopback, in a
 * fresh temporary folder whose agent subfolder OBVATRO_DIR points to. InitializeAsync starts the
 * controller. Pair registers with a new key and can start AgentLoop on the shared stop token,
 * which DisposeAsync cancels before it disposes the host and waits for the loop. Script writes
 * shell files with a huge comment line so the transfer spans several pieces, and their bodies
 * append to ran.txt so runs can be counted. Website stands in for the relay site when
 * UnreachableKey aims the key at a closed port.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using ObvaTro.Agent;
using ObvaTro.Controller;
using ObvaTro.Core;
using static ObvaTro.Tests.Controller.ControllerTests;

namespace ObvaTro.Tests.Agent;

/// <summary>OBVATRO_DIR and OBVATRO_SITE are process-wide: these tests run alone.</summary>
[CollectionDefinition("Agent environment", DisableParallelization = true)]
public sealed class AgentEnvironment { }

/// <summary>The agent as Program joins it (Pairing, AgentLoop) against a real controller on 127.0.0.1.</summary>
[Collection("Agent environment")]
public sealed class AgentLoopTests : IAsyncLifetime
{
    /// <summary>
    /// A random folder per instance holds the agent state, controller state, scripts and ran.txt,
    /// so DisposeAsync can remove all of it with one recursive delete.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obvatro-agent-" + Guid.NewGuid().ToString("N"));
    private ControllerHost _host = null!;
    private readonly CancellationTokenSource _stop = new();
    /// <summary>
    /// Starts as a completed task, so DisposeAsync can await it even when a test never started the
    /// loop.
    /// </summary>
    private Task _loop = Task.CompletedTask;

    private string AgentDir => Path.Combine(_dir, "agent");

    public async Task InitializeAsync()
    {
        Environment.SetEnvironmentVariable("OBVATRO_DIR", AgentDir);
        // Cleared so that only tests that call Website send agent traffic through a relay site.
        Environment.SetEnvironmentVariable("OBVATRO_SITE", null);
        var (host, error) = await ControllerHost.StartAsync(new ControllerOptions { Port = FreePort(), StateDir = Path.Combine(_dir, "controller"), UiPort = 0 });
        // When start fails, the host is null and error becomes the assertion message.
        Assert.True(host is not null, error);
        _host = host;
    }

    public async Task DisposeAsync()
    {
        // Stopping the controller ends the poll under way.
        _stop.Cancel();
        await _host.DisposeAsync();
        // If the loop has not ended within 10 seconds, WaitAsync throws TimeoutException and
        // disposal fails instead of hanging.
        await _loop.WaitAsync(TimeSpan.FromSeconds(10));
        Environment.SetEnvironmentVariable("OBVATRO_DIR", null);
        Environment.SetEnvironmentVariable("OBVATRO_SITE", null);
        // Only IOException is swallowed, so a folder still in use is left behind without failing
        // the run.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private Device Pair(bool run = true)
    {
        Assert.True(Pairing.Register(_host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)), out var error) is not null, error);
        if (run) _loop = AgentLoop.RunAsync(_stop.Token);
        // Single throws unless exactly one device is paired, so each test pairs once before it
        // uses the device.
        return _host.Fleet.Devices.Values.Single();
    }

    private string Script(string name, string body)
    {
        var path = Path.Combine(_dir, name);
        // Over 4 MiB, so the file comes in more than one piece.
        File.WriteAllText(path, "#" + new string('x', 5_000_000) + "\n" + body + "\n");
        return path;
    }

    /// <summary>
    /// Every script run appends one line here, so the line count is the run count.
    /// </summary>
    private string Ran => Path.Combine(_dir, "ran.txt");

    [Fact]
    public async Task Check_log_and_a_pushed_file_run_once()
    {
        var device = Pair();
        var ping = await _host.SendAsync(device, new FleetCommand("p1", FleetAction.Ping));
        Assert.True(ping.Ok);
        Assert.StartsWith("pong from " + Environment.MachineName, ping.Output);

        // Only the last 64 KB of the file, the path's variables expanded on the PC.
        File.WriteAllText(Path.Combine(AgentDir, "big.log"), "START" + new string('-', 100_000) + "END");
        // The agent expands %OBVATRO_DIR% to AgentDir before it reads the file.
        var log = await _host.SendAsync(device, new FleetCommand("l1", FleetAction.ReadLog) { LogPath = "%OBVATRO_DIR%/big.log" });
        Assert.True(log.Ok, log.Output);
        // 100,008 ASCII characters are written and only the last 65,536 come back, ending with
        // END.
        Assert.Equal(64 * 1024, log.Output.Length);
        Assert.EndsWith("END", log.Output);

        var file = Script("setup.sh", $"echo ran \"$@\"; echo x >> '{Ran}'");
        // The options reach the script as arguments, so echo prints "ran --quiet now".
        var run = await _host.SendFileAsync(device, file, "--quiet now");
        Assert.True(run.Ok, run.Output);
        Assert.Contains("exited with code 0", run.Output);
        Assert.Contains("ran --quiet now", run.Output);

        // The same command id again: answered from the journal, not fetched or run a second time.
        var again = await _host.SendAsync(device, new FleetCommand(run.Id, FleetAction.RunCommand) { FileName = "setup.sh", FileSize = new FileInfo(file).Length, Sha256 = "0" });
        Assert.Equal((true, run.Output), (again.Ok, again.Output));
        Assert.Single(File.ReadAllLines(Ran));
    }

    [Fact]
    public async Task A_file_changed_on_the_way_is_refused_and_not_run()
    {
        var device = Pair();
        var file = Script("setup.sh", $"echo x >> '{Ran}'");
        // The offer records the file's hash first; changing byte 100 afterwards (inside the #
        // padding) makes the served bytes differ from that hash.
        var cmd = await FileTransfers.OfferAsync(device, file, "");
        var bytes = File.ReadAllBytes(file);
        bytes[100] = (byte)'y';
        File.WriteAllBytes(file, bytes);

        var result = await _host.SendAsync(device, cmd);
        Assert.False(result.Ok);
        Assert.Contains("did not arrive unchanged", result.Output);
        // The script never ran, because ran.txt was never created.
        Assert.False(File.Exists(Ran));
    }

    [Fact]
    public async Task A_pc_the_controller_removed_deletes_its_pairing()
    {
        // The loop is not started here, so the test can await it directly after the device is
        // removed.
        var device = Pair(run: false);
        AgentConfig.Load()!.Save(); // a second save keeps a copy one save back, as a new pairing does
        // Removing the device by token makes the controller treat this agent as unknown.
        _host.Fleet.Devices.TryRemove(device.Token, out _);
        // The loop must end on its own within 20 seconds; otherwise TimeoutException fails the
        // test.
        await AgentLoop.RunAsync(_stop.Token).WaitAsync(TimeSpan.FromSeconds(20));
        // Load returns null, so the copy kept by the second save did not bring the pairing back.
        Assert.Null(AgentConfig.Load());
    }

    /// <summary>Plays the website's relay: each call is answered by the controller's RelayExecutor.</summary>
    private HttpListener Website(List<string> cids, bool tamper = false)
    {
        // A listener on a free loopback port; setting OBVATRO_SITE sends the agent's relay calls
        // here.
        var url = $"http://127.0.0.1:{FreePort()}";
        var site = new HttpListener();
        site.Prefixes.Add(url + "/");
        site.Start();
        Environment.SetEnvironmentVariable("OBVATRO_SITE", url);
        // Accepting runs in the background and each request gets its own task, so a held poll does
        // not block the next call.
        _ = Task.Run(async () =>
        {
            while (site.IsListening)
            {
                var ctx = await site.GetContextAsync();
                _ = Task.Run(async () =>
                {
                    // Each call is JSON holding a cid and a base64 sealed body.
                    var call = JsonNode.Parse(ctx.Request.InputStream)!;
                    var cid = (string)call["cid"]!;
                    // The lock is needed because request tasks add entries concurrently and the
                    // test reads the list under the same lock.
                    lock (cids) cids.Add(cid);
                    // A null answer means the controller's relay refused the call, and it is
                    // passed on as ok false.
                    var answer = await _host.Relay.AnswerAsync(cid, Convert.FromBase64String((string)call["body"]!));
                    // With tamper set, flipping the low bit of byte 20 of the sealed answer makes
                    // it fail to open on the agent.
                    if (answer is not null && tamper) answer[20] ^= 1;
                    var reply = answer is null ? new JsonObject { ["ok"] = false, ["error"] = "refused" } : new JsonObject { ["ok"] = true, ["body"] = Convert.ToBase64String(answer) };
                    var bytes = Encoding.UTF8.GetBytes(reply.ToJsonString());
                    await ctx.Response.OutputStream.WriteAsync(bytes);
                    ctx.Response.Close();
                });
            }
        });
        return site;
    }

    private PairingKey UnreachableKey()
    {
        // A relay channel derived from the thumbprint goes into the key, and the port is replaced
        // with a free one nothing listens on, so direct contact fails.
        _host.RelayChan = FleetRelay.Chan(_host.Thumbprint);
        return _host.NewKey("127.0.0.1", TimeSpan.FromMinutes(5)) with { Port = FreePort() };
    }

    [Fact]
    public async Task Pairs_and_works_through_the_website_when_the_controller_cannot_be_reached()
    {
        var cids = new List<string>();
        using var site = Website(cids);
        // Holding the beacon port leaves the website as the only way in.
        UdpClient? beacon = null;
        // Binding fails if something else already holds the port; either way the beacon cannot be
        // used, and held releases the socket if this test made one.
        try { beacon = new UdpClient(new IPEndPoint(IPAddress.Any, 7734)); } catch (SocketException) { }
        using var held = beacon;

        var cfg = Pairing.Register(UnreachableKey(), out var error);
        Assert.True(cfg is not null, error);
        // The saved config keeps the key's relay channel.
        Assert.Equal(_host.RelayChan, cfg.RelayChan);
        _loop = AgentLoop.RunAsync(_stop.Token);
        var ping = await _host.SendAsync(_host.Fleet.Devices.Values.Single(), new FleetCommand("p1", FleetAction.Ping));
        Assert.True(ping.Ok, ping.Output);
        lock (cids)
        {
            // The first relay call must start with k and a later one with d, as FleetRelay.Cid
            // produces for the registration secret and for the device token in the controller
            // tests.
            Assert.StartsWith("k", cids[0]);
            Assert.Contains(cids, c => c.StartsWith('d'));
        }
    }

    [Fact]
    public void An_answer_changed_on_the_website_is_refused()
    {
        using var site = Website(new List<string>(), tamper: true);
        // With the answers altered, registration fails with "could not be opened" and no config
        // file is written.
        Assert.Null(Pairing.Register(UnreachableKey(), out var error));
        Assert.Contains("could not be opened", error);
        Assert.False(File.Exists(AgentConfig.FilePath));
    }
}
