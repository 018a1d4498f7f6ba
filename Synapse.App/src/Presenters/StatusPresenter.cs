/*
 * Converts a runtime status snapshot into the display strings of a StatusView. Build picks a tone
 * and a headline and hands each row to a small formatter. Only the uptime depends on the clock,
 * which the caller passes in as now. Tone and FormatUptime are public static, so callers can use
 * them without an instance.
 */
using Synapse.Core;
using Synapse.Core.Runtime;

namespace Synapse.App.Presenters;

public sealed record StatusView(
    StatusTone Tone,
    string Headline,
    string AutoCountText,
    string VelmeVexText,
    string ConnectorText,
    string QueueText,
    string LastErrorText,
    string UptimeText,
    bool HasError);

public sealed class StatusPresenter
{
    /// <summary>Turns a status record into display texts.</summary>
    public StatusView Build(SynapseStatus status, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(status);

        // Tone and headline are worked out separately, so they can differ: VelmeVex Paused with
        // AutoCount Connected gives the headline "Paused" with the AutoCountOnly tone.
        var tone = Tone(status);
        // The headline follows the VelmeVex state first. The AutoCount state only changes the
        // wording when VelmeVex is online or in an unlisted state.
        var headline = status.VelmeVex switch
        {
            VelmeVexState.Online => status.AutoCount == AutoCountState.Connected ? "Online" : "VelmeVex online, AutoCount not connected",
            VelmeVexState.Paused => "Paused",
            VelmeVexState.Connecting => "Connecting to VelmeVex",
            VelmeVexState.Error => "VelmeVex error",
            _ => status.AutoCount == AutoCountState.Connected ? "AutoCount only" : "Disconnected"
        };

        // HasError is set by any of three signals: a non-blank LastError, an AutoCount login
        // failure, or a VelmeVex error. It can therefore be true while LastErrorText reads None.
        return new StatusView(
            Tone: tone,
            Headline: headline,
            AutoCountText: AutoCountText(status),
            VelmeVexText: VelmeVexText(status),
            ConnectorText: ConnectorText(status),
            QueueText: $"{status.QueueDepth} pending request(s)",
            LastErrorText: string.IsNullOrWhiteSpace(status.LastError) ? "None" : status.LastError!,
            UptimeText: UptimeText(status.StartedAt, now),
            HasError: !string.IsNullOrWhiteSpace(status.LastError) || status.AutoCount == AutoCountState.LoginFailed || status.VelmeVex == VelmeVexState.Error);
    }

    /// <summary>
    /// Online needs both sides up. LoggingIn already counts as AutoCountOnly. Otherwise the
    /// VelmeVex state does not affect the tone.
    /// </summary>
    public static StatusTone Tone(SynapseStatus status)
    {
        // Example: VelmeVex Online with AutoCount LoggingIn fails the first test and gets
        // AutoCountOnly from the second.
        if (status.VelmeVex == VelmeVexState.Online && status.AutoCount == AutoCountState.Connected) return StatusTone.Online;
        if (status.AutoCount == AutoCountState.Connected || status.AutoCount == AutoCountState.LoggingIn) return StatusTone.AutoCountOnly;
        return StatusTone.Disconnected;
    }

    /// <summary>
    /// In the connected line, the user and SDK parts appear only when non-blank, and the line
    /// always ends with the read-only or changes-allowed note.
    /// </summary>
    private static string AutoCountText(SynapseStatus status) => status.AutoCount switch
    {
        AutoCountState.Connected => $"{status.AccountBook ?? "unknown book"} on {status.Server ?? "unknown server"}"
                                    + (string.IsNullOrWhiteSpace(status.AutoCountUser) ? string.Empty : $" as {status.AutoCountUser}")
                                    + (string.IsNullOrWhiteSpace(status.SdkVersion) ? string.Empty : $" (SDK {status.SdkVersion})")
                                    + (status.ReadOnly ? " — read-only" : " — changes allowed"),
        AutoCountState.LoggingIn => "Logging in…",
        AutoCountState.LoginFailed => $"Login failed — {status.AutoCountError ?? "see the log"}",
        _ => "Not connected"
    };

    /// <summary>
    /// In any unlisted state, a null connector id reads as not paired; otherwise the state is shown
    /// as offline with the base URL.
    /// </summary>
    private static string VelmeVexText(SynapseStatus status) => status.VelmeVex switch
    {
        VelmeVexState.Online => $"Online — {status.VelmeVexBaseUrl ?? "unknown URL"}",
        VelmeVexState.Connecting => "Connecting…",
        VelmeVexState.Paused => "Paused (AutoCount stays signed in)",
        VelmeVexState.Error => "Error — update Synapse or re-pair",
        _ => status.ConnectorId is null ? "Not paired" : $"Offline — {status.VelmeVexBaseUrl ?? "unknown URL"}"
    };

    private static string ConnectorText(SynapseStatus status)
    {
        if (string.IsNullOrWhiteSpace(status.ConnectorId)) return "Not paired";
        var tenant = string.IsNullOrWhiteSpace(status.TenantId) ? string.Empty : $" · tenant {status.TenantId}";
        // The tenant part is dropped when blank, leaving only the id and the protocol version.
        return $"{status.ConnectorId}{tenant} · protocol {status.ProtocolVersion}";
    }

    private static string UptimeText(DateTimeOffset? startedAt, DateTimeOffset now)
    {
        if (startedAt is null) return "Not running";
        var elapsed = now - startedAt.Value;
        // A start time later than now, as after a clock change, is clamped to zero and shown as
        // "0m 0s".
        if (elapsed < TimeSpan.Zero) elapsed = TimeSpan.Zero;
        return FormatUptime(elapsed);
    }

    /// <summary>
    /// Picks one of three formats by size, truncating the largest unit: 26h 3m gives "1d 2h 3m", 90
    /// minutes gives "1h 30m 0s", 45 seconds gives "0m 45s".
    /// </summary>
    public static string FormatUptime(TimeSpan elapsed)
        => elapsed.TotalDays >= 1 ? $"{(int)elapsed.TotalDays}d {elapsed.Hours}h {elapsed.Minutes}m"
           : elapsed.TotalHours >= 1 ? $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m {elapsed.Seconds}s"
           : $"{elapsed.Minutes}m {elapsed.Seconds}s";

    public static string ProductTitle => $"{SynapseInfo.ProductName} {SynapseInfo.Version}";
}
