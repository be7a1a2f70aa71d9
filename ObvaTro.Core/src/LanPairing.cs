using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvaTro.Core;

/// <summary>
/// LAN pairing — protocol and math.
///
/// Both sides derive the SAME six digits from the key they appeared to use:
///   the PC prints them, the phone asks the person standing in front of it to type them.
/// </summary>
public static class LanPairing
{
    public const int Port = 47835;
    private const int MaxDatagram = 4096;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    /// <summary>One pairing datagram, as UTF-8 JSON.</summary>
    internal sealed record Msg(
        [property: JsonPropertyName("t")] string T,
        [property: JsonPropertyName("v")] int V = 1,
        [property: JsonPropertyName("id")] string? Id = null,
        [property: JsonPropertyName("name")] string? Name = null,
        [property: JsonPropertyName("os")] string? Os = null,
        [property: JsonPropertyName("from")] string? From = null,
        [property: JsonPropertyName("key")] string? Key = null,
        [property: JsonPropertyName("ok")] bool? Ok = null,
        [property: JsonPropertyName("reason")] string? Reason = null);

    // ─────────────── code ───────────────

    /// <summary>
    /// Six digits from SHA-256 of the packed key, written as "123 456".
    /// </summary>
    public static string CodeOf(string packedKey)
    {
        // The first 4 hash bytes are read in machine byte order, so both sides must share it. For
        // example, n = 42 gives "000 042".
        var n = BitConverter.ToUInt32(SHA256.HashData(Encoding.UTF8.GetBytes(packedKey)), 0) % 1_000_000u;
        var code = n.ToString("000000");
        return code[..3] + " " + code[3..];
    }

    // ─────────────── packet (UTF-8 JSON) ───────────────

    internal static byte[] Encode(Msg m) => JsonSerializer.SerializeToUtf8Bytes(m, Json);

    /// <summary>Null on anything this app was not spoken to with.</summary>
    internal static Msg? Decode(byte[] data)
    {
        // This rejects empty or oversized datagrams and anything not starting as a JSON object
        // before parsing.
        if (data.Length == 0 || data.Length > MaxDatagram || data[0] != '{') return null;
        // Only version 1 with a non-empty type is accepted.
        try { var m = JsonSerializer.Deserialize<Msg>(data, Json); return m?.V == 1 && m.T is { Length: > 0 } ? m : null; }
        catch (JsonException) { return null; }
    }

    // ─────────────── networks ───────────────

    /// <summary>
    /// The subnets this machine is actually on — never a guessed list (guessed lists misfire).
    /// Loopback is always offered, so a phone inside the emulator can find the PC it is next to.
    /// </summary>
    public static List<IPEndPoint> BroadcastTargets(int port = Port)
    {
        // Limited broadcast and loopback always come first, even with no usable interface.
        var outs = new List<IPEndPoint> { new(IPAddress.Broadcast, port), new(IPAddress.Loopback, port) };
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            // Loopback interfaces are skipped because loopback is already in the list.
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
            foreach (var ua in ni.GetIPProperties().UnicastAddresses)
            {
                if (ua.Address.AddressFamily != AddressFamily.InterNetwork || ua.IPv4Mask is null) continue;
                var ip = ua.Address.GetAddressBytes(); var mask = ua.IPv4Mask.GetAddressBytes();
                var b = new byte[4];
                for (var i = 0; i < 4; i++) b[i] = (byte)(ip[i] | ~mask[i]); // the subnet's own top
                outs.Add(new IPEndPoint(new IPAddress(b), port));
            }
        }
        // Several addresses on one subnet produce the same broadcast address, and DistinctBy keeps
        // only the first.
        return outs.DistinctBy(e => e.ToString()).ToList();
    }

    /// <summary>Which of our addresses the network actually uses for <paramref name="remote"/> — no packet is sent.</summary>
    public static string LocalAddressFor(IPAddress remote)
    {
        if (IPAddress.IsLoopback(remote)) return "127.0.0.1";
        using var s = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        // Connecting a UDP socket makes the OS choose the route and local address. The socket is
        // IPv4, so remote must be IPv4.
        s.Connect(remote, 9);
        return ((IPEndPoint)s.LocalEndPoint!).Address.ToString();
    }
}

/// <summary>One PC heard on the LAN. The UDP source gives the exact address to open.</summary>
public sealed record FoundPc(string Id, string Name, string Os, IPEndPoint Endpoint);
