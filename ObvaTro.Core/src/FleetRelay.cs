using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObvaTro.Core;

/// <summary>
/// Wire format of the phone↔commander relay: room ids, keys, sealing and framing,
/// shared by the relay server and both clients.
/// </summary>
public static class FleetRelay
{
    /// <summary>
    /// The binary frame is u32be(headerLen) ++ header ++ body; this is the largest whole
    /// frame (9 MiB) that may be sent.
    /// </summary>
    public const int MaxFrameBytes = 9 * 1024 * 1024;

    /// <summary>The timestamp age the Fresh check below accepts (15 min).</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(15);

    /// <summary>Connection room: a cid ordinary with the secret, a separate cid at registration.</summary>
    public static string Cid(string secret, bool registering)
    {
        // The registering and ordinary ids share the same 15 hash digits and differ only in the
        // "k" or "d" prefix, so each id is 16 characters.
        var d = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"obvatro-cid\0{secret}"))).ToLowerInvariant();
        return (registering ? "k" : "d") + d[..15];
    }

    /// <summary>The stable channel: the first 24 hex of the commander's thumbprint.</summary>
    public static string Chan(string thumbprint)
    {
        var f = thumbprint.ToLowerInvariant();
        // Lowercasing keeps differently cased thumbprints on one channel. A 40-hex thumbprint
        // gives 24 characters, and one shorter than 8 is kept whole.
        return f.Length < 8 ? f : f[..Math.Min(24, f.Length)];
    }

    private static (byte[] Enc, byte[] Mac) Keys(string secret)
    {
        // SHA-256 over the labelled secret.
        var k = SHA256.HashData(Encoding.UTF8.GetBytes($"obvatro-relay/v1\0{secret}"));
        // Both keys come from one root key under different labels, so they differ and are 32 bytes
        // each, which makes the cipher AES-256.
        using var h = new HMACSHA256(k);
        return (h.ComputeHash(Encoding.ASCII.GetBytes("enc")), h.ComputeHash(Encoding.ASCII.GetBytes("mac")));
    }

    /// <summary>
    /// AES-CBC + HMAC-SHA256 over aad = chan|cid|direction with a fresh random iv — so no
    /// nonce can repeat across messages. Envelope = iv ++ ciphertext ++ tag.
    /// </summary>
    public static byte[] Seal(string secret, string chan, string cid, char direction, byte[] plain)
    {
        var (encKey, macKey) = Keys(secret);
        using var aes = Aes.Create();
        aes.Key = encKey; aes.GenerateIV(); aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
        var ct = aes.CreateEncryptor().TransformFinalBlock(plain, 0, plain.Length);
        // The tag binds chan, cid and direction, so an envelope replayed into another room or the
        // other direction fails in Open.
        var tag = Tag(macKey, $"{chan}|{cid}|{direction}", aes.IV, ct);
        // For example, a 5-byte plaintext pads to a 16-byte block, giving 16 + 16 + 32 = 64 bytes.
        var env = new byte[16 + ct.Length + 32];
        aes.IV.CopyTo(env, 0); ct.CopyTo(env, 16); tag.CopyTo(env, 16 + ct.Length);
        return env;
    }

    public static byte[]? Open(string secret, string chan, string cid, char direction, byte[] sealedBytes)
    {
        // 64 bytes is the smallest valid envelope: the iv, one padded block and the tag.
        if (sealedBytes.Length < 16 + 32 + 16) return null;
        var (encKey, macKey) = Keys(secret);
        var iv = sealedBytes[..16];
        var ct = sealedBytes[16..^32];
        var tag = sealedBytes[^32..];
        // The tag is checked in constant time before any decryption, and padding errors also
        // return null, so callers only ever see null on failure.
        if (!CryptographicOperations.FixedTimeEquals(tag, Tag(macKey, $"{chan}|{cid}|{direction}", iv, ct))) return null;
        try
        {
            using var aes = Aes.Create();
            aes.Key = encKey; aes.IV = iv; aes.Mode = CipherMode.CBC; aes.Padding = PaddingMode.PKCS7;
            return aes.CreateDecryptor().TransformFinalBlock(ct, 0, ct.Length);
        }
        catch (CryptographicException) { return null; }
    }

    private static byte[] Tag(byte[] macKey, string aad, byte[] iv, byte[] cipher)
    {
        using var mac = new HMACSHA256(macKey);
        var a = Encoding.UTF8.GetBytes(aad);
        // Seal and Open must feed aad, iv and ciphertext in this same order.
        mac.TransformBlock(a, 0, a.Length, null, 0);
        mac.TransformBlock(iv, 0, iv.Length, null, 0);
        mac.TransformFinalBlock(cipher, 0, cipher.Length);
        return mac.Hash!;
    }

    /// <summary>u32be(headerLen) ++ header ++ body — the exact frame the relay forwards.</summary>
    public static byte[] Frame(Header header, byte[]? body)
    {
        var h = JsonSerializer.SerializeToUtf8Bytes(header);
        var b = body ?? Array.Empty<byte>();
        var f = new byte[4 + h.Length + b.Length];
        // The length is written big-endian, matching ReadFrame.
        f[0] = (byte)(h.Length >> 24); f[1] = (byte)(h.Length >> 16); f[2] = (byte)(h.Length >> 8); f[3] = (byte)h.Length;
        h.CopyTo(f, 4); b.CopyTo(f, 4 + h.Length);
        return f;
    }

    public static (Header Header, byte[] Body)? ReadFrame(byte[] frame)
    {
        if (frame.Length < 4) return null;
        var len = (frame[0] << 24) | (frame[1] << 16) | (frame[2] << 8) | frame[3];
        // 2 bytes is the smallest JSON object, "{}". The body is whatever follows the header and
        // may be empty.
        if (len < 2 || len > 65536 || 4 + len > frame.Length) return null;
        try
        {
            var header = JsonSerializer.Deserialize<Header>(frame.AsSpan(4, len));
            return header is null ? null : (header, frame[(4 + len)..]);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>Unix seconds: what goes into Header.T.</summary>
    public static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// The check accepts timestamps up to 900 s in the past or in the future.
    /// </summary>
    public static bool Fresh(long t) => Math.Abs(Now() - t) <= (long)MaxAge.TotalSeconds;

    public sealed record Header(
        string M, string P, Dictionary<string, string> H, int? S, long T);
}
