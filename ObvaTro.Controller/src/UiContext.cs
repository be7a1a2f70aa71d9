/*
 * Bundles a fleet, an audit callback, two ports, a thumbprint, two paths and a version into one
 * record.
 */
using System.Security.Cryptography.X509Certificates;
using ObvaTro.Core;
using Microsoft.AspNetCore.Http;

namespace ObvaTro.Controller;

/// <summary>
/// Equality compares all eight members, and a with-expression copies the record with chosen members
/// changed.
/// </summary>
public sealed record UiContext(
    Fleet Fleet,
    Action<string> Audit,
    int FleetPort,
    int UiPort,
    string Thumbprint,
    string StateDir,
    string LogPath,
    string Version);
