#nullable enable
namespace ObvaTro.Controller;

/// <summary>How the App starts the controller.</summary>
public sealed class ControllerOptions
{
    /// <summary>The HTTPS port agents reach on every interface.</summary>
    public int Port { get; init; } = 7733;
    /// <summary>Null: ControllerHost.DefaultStateDir.</summary>
    public string? StateDir { get; init; }
    /// <summary>The control panel's loopback port: 0 = no page; null = OBVATRO_UI_PORT, else Port + 1.</summary>
    public int? UiPort { get; init; }
    /// <summary>The agent served at /agent.exe; null = ObvaTro-Agent.exe beside the program.</summary>
    public string? AgentFile { get; init; }
}
