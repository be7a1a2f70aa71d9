#nullable enable
using System.Collections.Concurrent;
using System.Security.Cryptography;
using ObvaTro.Core;

namespace ObvaTro.Controller;

/// <summary>
/// Files offered to one machine each: /file/{id} serves them in ranges, and each Range the agent
/// asks for tells how much has landed there, which keeps the wait alive and feeds the progress.
/// </summary>
public static class FileTransfers
{
    // Ten minutes after the offer, or after the last piece, for the agent to check and run the file.
    private static readonly TimeSpan Idle = TimeSpan.FromMinutes(10);
    private static readonly ConcurrentDictionary<string, Offer> Offers = new();

    public sealed class Offer
    {
        internal Offer(string deviceId, string path, long size) { DeviceId = deviceId; Path = path; Size = size; }
        public string DeviceId { get; }
        public string Path { get; }
        public long Size { get; }
        internal long Landed;
        internal DateTimeOffset Active = DateTimeOffset.UtcNow;
    }

    /// <summary>Hashes the file and offers it to <paramref name="device"/>; the command runs it with <paramref name="args"/>.</summary>
    public static async Task<FleetCommand> OfferAsync(Device device, string path, string args)
    {
        long size;
        string sha;
        using (var stream = File.OpenRead(path))
        using (var hash = SHA256.Create())
        {
            size = stream.Length;
            sha = Convert.ToHexString(await hash.ComputeHashAsync(stream)).ToLowerInvariant();
        }
        var cmd = new FleetCommand(ControllerHost.NewId(), FleetAction.RunCommand)
        {
            FileName = System.IO.Path.GetFileName(path), FileSize = size, Sha256 = sha, Options = args,
        };
        Offers[cmd.Id] = new Offer(device.Id, path, size);
        return cmd;
    }

    public static Offer? Find(string id) => Offers.TryGetValue(id, out var o) ? o : null;

    /// <summary>The agent's Range says <paramref name="bytes"/> have landed.</summary>
    public static void Confirm(string id, long bytes)
    {
        if (Find(id) is not { } o) return;
        lock (o) { o.Landed = Math.Max(o.Landed, Math.Min(bytes, o.Size)); o.Active = DateTimeOffset.UtcNow; }
    }

    /// <summary>Reports "name: N % arrived" whenever more has landed, until cancelled or the offer ends.</summary>
    public static async Task WatchAsync(string id, Action<string> progress, CancellationToken ct)
    {
        int shown = -1;
        try
        {
            while (Find(id) is { } o)
            {
                int percent = o.Size == 0 ? 100 : (int)(100 * Interlocked.Read(ref o.Landed) / o.Size);
                if (percent != shown) progress($"{System.IO.Path.GetFileName(o.Path)}: {percent} % arrived");
                shown = percent;
                await Task.Delay(500, ct);
            }
        }
        catch (OperationCanceledException) { }
    }

    /// <summary>
    /// Waits for the agent's result while the file keeps arriving, then ends the offer and, when
    /// <paramref name="deleteAfter"/>, deletes the local file.
    /// </summary>
    public static async Task<FleetResult> WaitAsync(Device device, FleetCommand cmd, string path, bool deleteAfter, Action<string> audit)
    {
        var offer = Find(cmd.Id) ?? new Offer(device.Id, path, 0);
        try
        {
            return await device.WaitForResultAsync(cmd.Id, () => { lock (offer) return offer.Active + Idle; });
        }
        finally
        {
            Offers.TryRemove(cmd.Id, out _);
            if (deleteAfter)
            {
                try { File.Delete(path); }
                catch (Exception e) { audit($"FILE  could not delete {path}: {e.Message}"); }
            }
        }
    }
}
