using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ObvaTro.Core;

/// <summary>
/// What one side hands to the other so they can fall in with each other:
/// where to connect, and which certificate to expect.
/// </summary>
/// <param name="Chan">The tab it was made from. Only older builds go without it.</param>
public sealed record PairingKey(string Host, int Port, string CertThumbprint, string Secret, DateTimeOffset ExpiresAt, string? Chan = null)
{
    /// <summary>
    /// Both sides are UTC instants, so the local time zone does not matter.
    /// </summary>
    public bool Expired => DateTimeOffset.UtcNow > ExpiresAt;

    /// <summary>
    /// Unpadded base64url of the JSON, so the text holds every field, Secret included.
    /// </summary>
    public string Pack()
        => Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(this))).TrimEnd('=')
            .Replace('+', '-').Replace('/', '_');

    public static PairingKey? Unpack(string text)
    {
        try
        {
            var s = text.Trim().Replace('-', '+').Replace('_', '/');
            // Restores the padding. A length of 10 gets two '=' and a length of 12 gets none. A
            // length of 4n+1 gets three, and FromBase64String rejects that.
            s += new string('=', (4 - s.Length % 4) % 4);
            return JsonSerializer.Deserialize<PairingKey>(Encoding.UTF8.GetString(Convert.FromBase64String(s)));
        }
        catch { return null; }
    }

    public static PairingKey Create(string host, int port, string certThumbprint, TimeSpan validFor, string? chan = null)
        => new(host, port, certThumbprint, RandomSecret(), DateTimeOffset.UtcNow.Add(validFor), string.IsNullOrEmpty(chan) ? null : chan);

    /// <summary>
    /// 24 random bytes, shown as 48 hex characters.
    /// </summary>
    private static string RandomSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
}
