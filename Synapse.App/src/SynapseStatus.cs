using System;
using Synapse.Core;
using Synapse.Core.Config;

namespace Synapse.App;

/// <summary>
/// Read-only connector status shown by the tray and status window. All fields are safe
/// for display; no secret is ever carried here. Immutable; the status coordinator
/// publishes snapshots to the UI thread, so a reader never observes a half-written one.
/// </summary>
public sealed record SynapseStatus(
    AutoCountState AutoCount,
    VelmeVexState VelmeVex,
    string? AutoCountError,
    string? LastError,
    string? AccountBook,
    string? Server,
    string? AutoCountUser,
    string? SdkVersion,
    string? VelmeVexBaseUrl,
    string? ConnectorId,
    string? TenantId,
    int ProtocolVersion,
    int QueueDepth,
    bool ReadOnly,
    DateTimeOffset? StartedAt)
{
    /// <summary>Status before any connection attempt, seeded from configuration.</summary>
    public static SynapseStatus Initial(SynapseConfig config, DateTimeOffset? startedAt = null)
        => new(
            AutoCount: AutoCountState.Unknown,
            VelmeVex: VelmeVexState.Disconnected,
            AutoCountError: null,
            LastError: null,
            AccountBook: NullIfBlank(config.AutoCountBook),
            Server: NullIfBlank(config.AutoCountServer),
            AutoCountUser: NullIfBlank(config.AutoCountUsername),
            SdkVersion: null,
            VelmeVexBaseUrl: NullIfBlank(config.VelmeVexBaseUrl),
            ConnectorId: NullIfBlank(config.ConnectorId),
            TenantId: NullIfBlank(config.TenantId),
            ProtocolVersion: SynapseInfo.ProtocolVersion,
            QueueDepth: 0,
            ReadOnly: config.ReadOnly || !config.AllowWrites,
            StartedAt: startedAt);

    /// <summary>
    /// Blank or whitespace-only config values show as absent rather than as empty text, so "  "
    /// becomes null. Any other value is kept exactly as given, surrounding spaces included. Every
    /// text field seeded from configuration goes through this.
    /// </summary>
    private static string? NullIfBlank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
