/*
 * Tests FleetRelay's building blocks. The first is a 16-character id derived from a secret. The
 * second is sealing and opening envelopes that are bound to a secret, a channel, that id and a
 * direction letter. The third is a frame of a JSON header plus a body with a length prefix, and
 * the last is a clock-skew check on timestamps. Seal and Open are tried with each bound input
 * changed in turn, and Open must return null, not throw, for every mismatch.
 */
using System.Text;
using ObvaTro.Core;

namespace ObvaTro.Tests.Core;

public class RelayTests
{
    private const string Secret = "s3cret", Chan = "abcdef0123456789abcdef01";
    /// <summary>
    /// Cid with false is the id shared by all the tests below.
    /// </summary>
    private static readonly string Cid = FleetRelay.Cid(Secret, false);

    [Fact]
    public void CidsShareDigitsAndDifferByPrefix()
    {
        var reg = FleetRelay.Cid(Secret, true);
        Assert.Equal(16, Cid.Length);
        // The bool sets only the first character, 'k' for true and 'd' for false. The other 15
        // characters depend on the secret alone.
        Assert.Equal(("d", "k"), (Cid[..1], reg[..1]));
        Assert.Equal(Cid[1..], reg[1..]);
        Assert.NotEqual(Cid, FleetRelay.Cid("other", false));
    }

    [Fact]
    public void SealedOpensOnlyWithSameSecretRoomAndDirection()
    {
        var plain = Encoding.UTF8.GetBytes("hello");
        var env = FleetRelay.Seal(Secret, Chan, Cid, 'q', plain);
        // Five bytes of plaintext seal to 64 bytes, so an envelope is much longer than its
        // message.
        Assert.Equal(64, env.Length);
        Assert.Equal(plain, FleetRelay.Open(Secret, Chan, Cid, 'q', env));
        // Sealing the same input twice gives different bytes, as each seal carries a fresh iv.
        Assert.NotEqual(env, FleetRelay.Seal(Secret, Chan, Cid, 'q', plain));
        Assert.Null(FleetRelay.Open(Secret, Chan, Cid, 'r', env));
        Assert.Null(FleetRelay.Open(Secret, Chan, FleetRelay.Cid(Secret, true), 'q', env));
        Assert.Null(FleetRelay.Open(Secret, "otherchan", Cid, 'q', env));
        Assert.Null(FleetRelay.Open("wrong", Chan, Cid, 'q', env));
        // Dropping the final byte must also be refused.
        Assert.Null(FleetRelay.Open(Secret, Chan, Cid, 'q', env[..63]));
    }

    [Theory]
    [InlineData(0)]    // iv
    [InlineData(20)]   // ciphertext
    public void TamperedByteIsRefused(int at)
    {
        // Flipping one bit at offset 0 or 20 must make Open fail, so tampering is caught instead
        // of yielding altered plaintext.
        var env = FleetRelay.Seal(Secret, Chan, Cid, 'q', new byte[5]);
        env[at] ^= 1;
        Assert.Null(FleetRelay.Open(Secret, Chan, Cid, 'q', env));
    }

    [Fact]
    public void FrameReadsBack()
    {
        var h = new FleetRelay.Header("POST", "/result", new() { ["X-Id"] = "7" }, 200, FleetRelay.Now());
        var f = FleetRelay.Frame(h, new byte[] { 1, 2, 3 });
        var (back, body) = FleetRelay.ReadFrame(f)!.Value;
        Assert.Equal((h.M, h.P, h.S, h.T, "7"), (back.M, back.P, back.S, back.T, back.H["X-Id"]));
        Assert.Equal(new byte[] { 1, 2, 3 }, body);
        // A null body frames as an empty one.
        Assert.Empty(FleetRelay.ReadFrame(FleetRelay.Frame(h, null))!.Value.Body);
        // The header is far under 16 MB, so the top byte of the big-endian length is 0.
        Assert.Equal(0, f[0]);   // big-endian length
    }

    [Fact]
    public void ReadFrameRefusesBadFrames()
    {
        var f = FleetRelay.Frame(new FleetRelay.Header("GET", "/", new(), null, 0), null);
        // Three bytes cannot even hold the four-byte length prefix.
        Assert.Null(FleetRelay.ReadFrame(f[..3]));
        Assert.Null(FleetRelay.ReadFrame(f[..^1]));                           // header cut short
        Assert.Null(FleetRelay.ReadFrame(new byte[] { 0, 0, 0, 1, (byte)'{' })); // under 2 bytes
        // Setting bytes 1 and 3 gives a big-endian length of 65537. It is refused even though that
        // many bytes follow.
        var big = new byte[4 + 65537]; big[1] = 1; big[3] = 1;                   // 65537-byte header
        Assert.Null(FleetRelay.ReadFrame(big));
        // A JSON array or a literal null is refused, so the header must be a JSON object.
        Assert.Null(FleetRelay.ReadFrame(new byte[] { 0, 0, 0, 2, (byte)'[', (byte)']' }));
        Assert.Null(FleetRelay.ReadFrame(new byte[] { 0, 0, 0, 4, (byte)'n', (byte)'u', (byte)'l', (byte)'l' }));
    }

    [Fact]
    public void FreshAcceptsFifteenMinutesEitherWay()
    {
        var now = FleetRelay.Now();
        // Timestamps are in seconds. At 890 seconds the offset is inside the 900-second window on
        // either side, and at 910 it is outside.
        Assert.True(FleetRelay.Fresh(now - 890));
        Assert.True(FleetRelay.Fresh(now + 890));
        Assert.False(FleetRelay.Fresh(now - 910));
        Assert.False(FleetRelay.Fresh(now + 910));
    }
}
