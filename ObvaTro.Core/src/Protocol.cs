using System.Text.Json.Serialization;

namespace ObvaTro.Core;

/// <summary>What an agent sends to /register with the secret of its pairing key.</summary>
public sealed record RegisterRequest(string Secret, string MachineName);

/// <summary>The controller's answer to /register; Chan is the website relay channel, when there is one.</summary>
public sealed record RegisterResponse(bool Ok, string? DeviceToken, string? Error, string? Chan = null);

/// <summary>
/// What the controller asks an agent to do. Restarting a service is RestartApp and running a
/// pushed installer is RunCommand, so the agent's journal records both before they run.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum FleetAction
{
    Ping,
    Inventory,
    ListServices,
    ReadLog,
    RestartApp,
    RunCommand,
    WindowsUpdate,
}

/// <summary>
/// One command for one agent. A pushed file (RunCommand) carries its name, size and SHA-256, and
/// the options to run it with; the agent fetches it from /file/{Id}.
/// </summary>
public sealed record FleetCommand(string Id, FleetAction Action)
{
    public string? ServiceName { get; init; }
    public string? LogPath { get; init; }
    public string? FileName { get; init; }
    public long FileSize { get; init; }
    public string? Sha256 { get; init; }
    public string? Options { get; init; }
}

/// <summary>The agent's answer to one command, posted to /result.</summary>
public sealed record FleetResult(string Id, bool Ok, string Output);

/// <summary>The controller's UDP announcement on port 7734.</summary>
public sealed record FleetBeacon(int V, string Thumbprint, int Port);

/// <summary>A PC's numbers, as the agent reports them for Inventory.</summary>
public sealed record PcInfo(string Os, int CpuPercent, long RamTotalMb, long RamFreeMb, List<DiskInfo> Disks, long UptimeSeconds);

public sealed record DiskInfo(string Name, long TotalGb, long FreeGb);

/// <summary>One Windows service, as the agent lists them.</summary>
public sealed record ServiceInfo(string Name, string Display, string Status);
