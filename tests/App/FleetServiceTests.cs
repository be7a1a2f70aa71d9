/*
 * Drives FleetService, the App side, with real agents paired by Pairing and run by AgentLoop
 * inside the test process. Each service gets its own state folder under _dir and a fixed
 * controller port. Work the service posts to the window and the test's own ticks both take the
 * Window lock, so they never overlap. RunAgent switches OBVATRO_DIR before each pairing, which is
 * why agents need separate folders and why these tests share the agent collection. Until polls a
 * condition every 100 ms, and OnlineAsync keeps ticking until the expected number of PCs is
 * online.
 */
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ObvaTro.Agent;
using ObvaTro.App;
using ObvaTro.Controller;
using ObvaTro.Core;
using ObvaTro.Host;
using static ObvaTro.Tests.Controller.ControllerTests;

namespace ObvaTro.Tests.App;

/// <summary>
/// FleetService as the App joins it, with agents paired and running in the test as the agent's Program
/// runs them (Pairing, AgentLoop). OBVATRO_DIR is process-wide, hence the agent tests' collection.
/// </summary>
[Collection("Agent environment")]
public sealed class FleetServiceTests : IAsyncLifetime
{
    /// <summary>The window's thread: posted work and ticks never run at once.</summary>
    private static readonly object Window = new();
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "obvatro-app-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Every service and agent loop started is kept here so DisposeAsync can stop and dispose them
    /// all.
    /// </summary>
    private readonly List<FleetService> _services = new();
    private readonly List<Task> _agents = new();
    private readonly CancellationTokenSource _stop = new();

    /// <summary>
    /// There is nothing to set up per instance; each test starts its services with its own ports.
    /// </summary>
    public Task InitializeAsync() => Task.CompletedTask;

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Every exception, timeouts and failed loops included, is swallowed so that disposing the
        // services and deleting the folder still happen.
        try { await Task.WhenAll(_agents).WaitAsync(TimeSpan.FromSeconds(10)); } catch (Exception) { }
        foreach (var s in _services) await s.DisposeAsync();
        Environment.SetEnvironmentVariable("OBVATRO_DIR", null);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    private async Task<FleetService> StartAsync(string name, int port, int lanPort = 18398)
    {
        // The first argument is how the service posts work to the window; here that work runs at
        // once under the Window lock.
        var (svc, error) = await FleetService.StartAsync(work => { lock (Window) work(); },
            new ControllerOptions { Port = port, StateDir = Path.Combine(_dir, name), UiPort = 0 }, lanPort);
        Assert.True(svc is not null, error);
        _services.Add(svc);
        return svc;
    }

    /// <summary>Pairs an agent with a key from the App and runs its loop.</summary>
    private void RunAgent(FleetService svc, string name)
    {
        // Set before Register so this agent's pairing is saved in its own folder.
        Environment.SetEnvironmentVariable("OBVATRO_DIR", Path.Combine(_dir, name));
        // CreatePairingKey returns the key in packed text form, which Unpack turns back into a
        // PairingKey.
        Assert.True(Pairing.Register(PairingKey.Unpack(svc.CreatePairingKey("127.0.0.1"))!, out var error) is not null, error);
        _agents.Add(AgentLoop.RunAsync(_stop.Token));
    }

    private static void Tick(FleetService svc) { lock (Window) svc.Tick(); }

    private static async Task Until(Func<bool> done, int seconds = 15)
    {
        // The default 15 seconds gives 150 tries 100 ms apart; the final Assert checks again, so a
        // condition met on the last try still passes.
        for (var i = 0; i < seconds * 10 && !done(); i++) await Task.Delay(100);
        Assert.True(done());
    }

    private static async Task<List<PcViewModel>> OnlineAsync(FleetService svc, int count)
    {
        // Each round ticks first, because a tick is what updates OnlineCount.
        await Until(() => { Tick(svc); return svc.OnlineCount == count; });
        return svc.Pcs.ToList();
    }

    [Fact]
    public async Task Check_numbers_log_and_remove()
    {
        var svc = await StartAsync("controller", 18301);
        RunAgent(svc, "agent");
        var pc = Assert.Single(await OnlineAsync(svc, 1));

        var (checkedPc, ok, info) = Assert.Single(await svc.CheckAllAsync());
        // CheckAllAsync returns the same view-model instance the service lists, not a copy.
        Assert.Same(pc, checkedPc);
        Assert.True(ok, info);
        Assert.StartsWith("pong from " + Environment.MachineName, info);
        // The tick that saw it online asked for its numbers.
        await Until(() => pc.HasInfo);

        var log = Path.Combine(_dir, "app.log");
        File.WriteAllText(log, "line one\nline two\n");
        var read = await svc.ReadFileAsync(pc, log);
        Assert.True(read.Ok, read.Output);
        Assert.Contains("line two", read.Output);
        // Reading a path that does not exist fails.
        Assert.False((await svc.ReadFileAsync(pc, log + ".gone")).Ok);
        // Newest first.
        Assert.False(svc.Activity[0].Ok);
        Assert.Contains(".gone", svc.Activity[0].Text);
        Assert.True(svc.Activity[1].Ok);
        // Busy is cleared once the reads finish.
        Assert.False(pc.Busy);

        // Forget takes effect on the next tick, which empties Pcs and drops the token from the
        // saved fleet-devices.json.
        svc.Forget(pc);
        Tick(svc);
        Assert.Empty(svc.Pcs);
        Assert.DoesNotContain(pc.Device.Token, File.ReadAllText(Path.Combine(_dir, "controller", "fleet-devices.json")));
        // The agent is refused from now on and gives up its pairing.
        await _agents[0].WaitAsync(TimeSpan.FromSeconds(45));
        Assert.False(File.Exists(Path.Combine(_dir, "agent", "agent.json")));
    }

    [Fact]
    public async Task Update_gives_a_result_per_PC()
    {
        var svc = await StartAsync("controller", 18302);
        RunAgent(svc, "agent1");
        RunAgent(svc, "agent2");
        var pcs = await OnlineAsync(svc, 2);

        // Whichever PC runs it second finds it installed and fails.
        var script = Path.Combine(_dir, "setup.sh");
        // Both agents run on this machine and get the same folder path, so mkdir succeeds once and
        // the second run exits with code 3.
        File.WriteAllText(script, "mkdir \"$1\" || exit 3\necho installed\n");
        var results = await svc.RunFileAsync(pcs, script, Path.Combine(_dir, "installed"));

        // Results come back in the same order as the PCs passed in.
        Assert.Equal(pcs, results.Select(r => r.pc));
        Assert.Single(results, r => r.result.Ok && r.result.Output.Contains("installed"));
        Assert.Single(results, r => !r.result.Ok && r.result.Output.Contains("code 3"));
        // One activity entry per PC.
        Assert.Equal(2, svc.Activity.Count(a => a.Text.StartsWith("Update with setup.sh on ")));
        Assert.All(pcs, p => Assert.False(p.Busy));
    }

    [Fact]
    public async Task Lan_pairing_allowed_declined_and_cancelled()
    {
        // Both services use the same LAN port, so app finds other's beacon.
        const int lan = 18310;
        var app = await StartAsync("controller", 18303, lan);
        var other = await StartAsync("other", 18304, lan);
        PairRequest? asked = null;
        // Swapped between allow, decline and never-answer; AskToBeManaged calls it anew on each
        // request.
        Func<Task<bool>> answer = () => Task.FromResult(true);
        other.AskToBeManaged = r => { asked = r; return answer(); };
        // On Allow the agent beside the App joins with the key (--accept-pair).
        Environment.SetEnvironmentVariable("OBVATRO_DIR", Path.Combine(_dir, "joined"));
        // Join registers with the key carried in the request, saving the pairing into the joined
        // folder set just above.
        other.Join = r => Assert.NotNull(Pairing.Register(PairingKey.Unpack(r.Key)!, out _));

        // The App's own beacon is left out.
        var found = Assert.Single(await app.FindPcsAsync());
        string? code = null;
        // PairAsync returns null on success and a message otherwise; the code it reports must be
        // the one other was asked with.
        Assert.Null(await app.PairAsync(found, c => code = c, CancellationToken.None));
        Assert.Equal(code, asked!.Code);
        Tick(app);
        Assert.Single(app.Pcs);

        answer = () => Task.FromResult(false);
        Assert.Equal("The person at that PC declined.", await app.PairAsync(found, _ => { }, CancellationToken.None));
        Assert.False(app.Activity[0].Ok);

        // Nobody answers; the person at this PC gives up.
        answer = () => new TaskCompletionSource<bool>().Task;
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1));
        Assert.Equal("Cancelled.", await app.PairAsync(found, _ => { }, cancel.Token));
        // Keys of attempts that did not pair stop working.
        Assert.Empty(app.Host.Fleet.PendingSecrets);
        // The one device is the pairing from the first attempt; the declined and cancelled
        // attempts added none.
        Assert.Single(app.Host.Fleet.Devices);
    }

    [Fact]
    public async Task Linking_asks_again_after_a_dropped_poll()
    {
        // The browser that opens the link page: here a program that does nothing.
        var browser = Path.Combine(Directory.CreateDirectory(Path.Combine(_dir, "bin")).FullName, "xdg-open");
        File.WriteAllText(browser, "#!/bin/sh\n");
        File.SetUnixFileMode(browser, UnixFileMode.UserRead | UnixFileMode.UserExecute);
        var path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", Path.GetDirectoryName(browser) + ":" + path);
        var url = $"http://127.0.0.1:{FreePort()}";
        var builder = WebApplication.CreateBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        await using var site = builder.Build();
        var polls = 0;
        // One endpoint answers every action, choosing the reply by the action field.
        site.MapPost("/api/fleet.php", async (HttpContext ctx) =>
        {
            var action = (string?)(await JsonNode.ParseAsync(ctx.Request.Body))!["action"];
            // A connection of its own for each call; the first poll meets a dropped one, the next
            // hears that the link is gone.
            ctx.Response.Headers.Connection = "close";
            // The first link_poll has its connection aborted with no reply; every later one falls
            // through.
            if (action == "link_poll" && ++polls == 1) { ctx.Abort(); return; }
            // link_start returns a code and link URL; any other action hears ok false with state
            // gone.
            await ctx.Response.WriteAsync(action == "link_start" ? $"{{\"ok\":true,\"code\":\"c1\",\"url\":\"{url}/link/c1\"}}" : "{\"ok\":false,\"state\":\"gone\"}");
        });
        await site.StartAsync();
        Environment.SetEnvironmentVariable("OBVATRO_SITE", url);
        try
        {
            var account = new FleetAccount(Path.Combine(_dir, "account"));
            // LinkAsync polls again after the dropped poll and turns "gone" into this message, so
            // exactly two polls are seen.
            Assert.Equal("The link expired. Press Link account again.", await account.LinkAsync(_ => { }, CancellationToken.None));
            Assert.Equal(2, polls);
        }
        finally
        {
            // Restoring PATH and the site in finally keeps other tests from using the fake browser
            // or this site.
            Environment.SetEnvironmentVariable("PATH", path);
            Environment.SetEnvironmentVariable("OBVATRO_SITE", null);
        }
    }

    [Fact]
    public async Task Control_panel_password_needs_eight_characters()
    {
        var svc = await StartAsync("controller", 18305);
        // SetPassword returns a message when it refuses and null when it accepts; seven characters
        // are refused and eight accepted.
        Assert.NotNull(svc.SetPassword("seven77"));
        Assert.False(svc.PasswordSet);
        Assert.Null(svc.SetPassword("eight888"));
        Assert.True(svc.PasswordSet);
        svc.ClearPassword();
        Assert.False(svc.PasswordSet);
    }
}
