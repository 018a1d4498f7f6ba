/*
 * Holds init-only settings for a WebSocket connector: the required URL, device token, connector id
 * and request handler, plus versions, identity fields, limits and timeouts with defaults. Version
 * defaults are read from SynapseInfo and AutoCountPolicy when an instance is created.
 */
using Synapse.Core.Logging;
using Synapse.Core.Policy;
using Synapse.Core.Protocol;
using System.Buffers;
using System.Net.WebSockets;
using System.Text.Json;

namespace Synapse.Core.Transport;

public sealed class SynapseWebSocketOptions
{
    public required string WebSocketUrl { get; init; }
    public required string DeviceToken { get; init; }
    public required string ConnectorId { get; init; }
    /// <summary>
    /// Required async callback that turns each request into a response and takes a cancellation
    /// token.
    /// </summary>
    public required Func<RequestMessage, CancellationToken, Task<ResponseMessage>> Handler { get; init; }

    public string SynapseVersion { get; init; } = SynapseInfo.Version;
    public int ProtocolVersion { get; init; } = SynapseInfo.ProtocolVersion;
    public int PolicyVersion { get; init; } = AutoCountPolicy.Version;
    public string? SdkVersion { get; init; }
    /// <summary>
    /// These identity fields default to empty strings rather than null.
    /// </summary>
    public string AccountBook { get; init; } = string.Empty;
    public string Server { get; init; } = string.Empty;
    public string AutoCountUser { get; init; } = string.Empty;
    public int ReconnectMinMs { get; init; } = 1000;
    public int ReconnectMaxMs { get; init; } = 30_000;
    /// <summary>
    /// The default is 16 MiB, which is 16,777,216 bytes.
    /// </summary>
    public int MaxMessageBytes { get; init; } = 16 * 1024 * 1024;
    public int MaxPendingRequests { get; init; } = 50;
    public TimeSpan ConnectTimeout { get; init; } = TimeSpan.FromSeconds(15);
    public TimeSpan WelcomeTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// Optionaler Override fuer das Heartbeat-Intervall in Sekunden.
    /// </summary>
    public int? HeartbeatSecondsOverride { get; init; }

    /// <summary>
    /// Nullable; no logger is set by default.
    /// </summary>
    public ISynapseLogger? Logger { get; init; }
}
