/*
 * Tests pairing between PCs. A PairingKey is packed to text and unpacked back, and
 * LanPairing.CodeOf turns packed text into a short code. LanPairing.Decode filters raw message
 * bytes. A LanBeacon and a LanFinder talk to each other: the finder discovers the beacon, sends it
 * a packed key under its own name, and waits for a refusal while the beacon's callback sees the
 * request. Each network test uses a port of its own, so the two tests can run side by side.
 */
using System.Text;
using System.Text.RegularExpressions;
using ObvaTro.Core;

namespace ObvaTro.Tests.Core;

public class PairingTests
{
    [Fact]
    public void KeyPacksAndUnpacks()
    {
        var key = PairingKey.Create("10.0.0.5", 7733, "ABCDEF0123", TimeSpan.FromMinutes(10), "chan1");
        // The added space and newline check that Unpack tolerates whitespace around pasted text.
        var back = PairingKey.Unpack(" " + key.Pack() + "\n");
        Assert.Equal(key, back);
        // The secret is 48 characters no matter what token is passed, so it is produced by Create
        // rather than taken from the arguments.
        Assert.Equal(48, key.Secret.Length);
        Assert.False(back!.Expired);
        // The packed text may hold none of '+', '/' or '=', so it does not use plain base64's
        // alphabet or padding.
        Assert.DoesNotMatch("[+/=]", key.Pack());
    }

    [Fact]
    public void KeyExpires()
    {
        // A negative lifetime makes a key that is already past its expiry, and that expiry must
        // survive packing.
        var key = PairingKey.Create("h", 1, "t", TimeSpan.FromSeconds(-1));
        Assert.True(PairingKey.Unpack(key.Pack())!.Expired);
    }

    [Theory]
    [InlineData("hello")]          // 4n+1 characters: not base64
    [InlineData("abcd")]           // base64, but not JSON
    public void TextThatIsNoKeyGivesNull(string text) => Assert.Null(PairingKey.Unpack(text));

    [Fact]
    public void CodeIsSixDigitsSplitInTwo()
    {
        var packed = PairingKey.Create("h", 1, "t", TimeSpan.FromMinutes(1)).Pack();
        // The whole code is three digits, a space and three more digits.
        Assert.Matches(new Regex(@"^\d{3} \d{3}$"), LanPairing.CodeOf(packed));
    }

    [Fact]
    public void DecodeRefusesWhatThisAppDoesNotSpeak()
    {
        // D hands Decode UTF-8 bytes, since Decode takes bytes rather than a string.
        static LanPairing.Msg? D(string s) => LanPairing.Decode(Encoding.UTF8.GetBytes(s));
        Assert.Equal("find", D("{\"t\":\"find\",\"v\":1}")!.T);
        Assert.Null(D(""));
        // A name of 4100 characters pushes the message over Decode's size limit, so an otherwise
        // valid message is refused.
        Assert.Null(D("{\"t\":\"find\",\"v\":1,\"name\":\"" + new string('x', 4100) + "\"}"));
        // A single leading space is refused, so Decode is stricter than an ordinary JSON parse.
        Assert.Null(D(" {\"t\":\"find\",\"v\":1}"));
        // Only version 1 is accepted. Missing "t" and cut-off JSON also give null rather than an
        // exception.
        Assert.Null(D("{\"t\":\"find\",\"v\":2}"));
        Assert.Null(D("{\"v\":1}"));
        Assert.Null(D("{\"t\":"));
    }

    [Fact]
    public async Task FinderFindsBeaconAndBothShowTheSameCode()
    {
        var asked = new TaskCompletionSource<PairRequest>();
        // The callback records the request and answers false, which declines it.
        using var beacon = new LanBeacon(r => { asked.TrySetResult(r); return Task.FromResult(false); }, port: 19517) { Name = "Beacon PC" };
        using var finder = new LanFinder(19517);
        // Other PCs on the network may answer too, so only the entry with the beacon's Id is
        // asserted.
        var pc = Assert.Single(await finder.FindAsync(TimeSpan.FromSeconds(1)), p => p.Id == beacon.Id);
        Assert.Equal("Beacon PC", pc.Name);
        // ignoreId drops the beacon from the results even though it still answers.
        Assert.DoesNotContain(await finder.FindAsync(TimeSpan.FromMilliseconds(500), ignoreId: beacon.Id), p => p.Id == beacon.Id);

        var packed = PairingKey.Create("h", 1, "t", TimeSpan.FromMinutes(5)).Pack();
        await finder.SendPairAsync(pc, "Finder PC", packed);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        // The beacon's false answer reaches the finder as this refusal text.
        Assert.Equal("The person at that PC declined.", await finder.WaitForRefusalAsync(pc, cts.Token));
        var req = await asked.Task;
        Assert.Equal("Finder PC", req.From);
        // Both sides derive the same code from the same packed key.
        Assert.Equal(LanPairing.CodeOf(packed), req.Code);
    }

    [Fact]
    public async Task BeaconIgnoresExpiredKey()
    {
        var asked = false;
        using var beacon = new LanBeacon(_ => { asked = true; return Task.FromResult(false); }, port: 19518);
        using var finder = new LanFinder(19518);
        var pc = Assert.Single(await finder.FindAsync(TimeSpan.FromSeconds(1)), p => p.Id == beacon.Id);
        await finder.SendPairAsync(pc, "Finder PC", PairingKey.Create("h", 1, "t", TimeSpan.FromSeconds(-1)).Pack());
        using var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(700));
        // An expired key gets no answer at all, so the wait ends by the 700 ms cancellation and
        // yields null instead of throwing.
        Assert.Null(await finder.WaitForRefusalAsync(pc, cts.Token));
        Assert.False(asked);
    }
}
