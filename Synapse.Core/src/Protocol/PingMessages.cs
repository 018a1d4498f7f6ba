using System;
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Synapse.Core.Protocol;

/// <summary>
/// Represents a ping message sent by the plugin to check health/alive state.
/// According to the protocol spec, this may be sent from plugin to host/core.
/// </summary>
public sealed record PingMessage : ProtocolMessage
{
    /// <inheritdoc />
    public override string Type => "ping";
    
    /// <summary>
    /// Gets the correlation identifier for matching responses.
    /// May be repeated by plugin at its own interval.
    /// </summary>
    public string? Id { get; init; }
    
    /// <summary>
    /// Gets the Unix time stamp in milliseconds when the message was sent.
    /// Format: Unix timestamp in milliseconds.
    /// </summary>
    public string? Ts { get; init; }
}

/// <summary>
/// Represents a pong message sent in response to a ping.
/// According to the protocol spec, this may be sent from host/core to plugin.
/// </summary>
public sealed record PongMessage : ProtocolMessage
{
    /// <inheritdoc />
    public override string Type => "pong";
    
    /// <summary>
    /// Gets the correlation identifier matching the original ping.
    /// The plugin can use this to measure latency.
    /// </summary>
    public string? Id { get; init; }
    
    /// <summary>
    /// Gets the Unix time stamp in milliseconds when the message was sent.
    /// Format: Unix timestamp in milliseconds.
    /// </summary>
    public string? Ts { get; init; }
}

/// <summary>
/// Represents an approval decision received from the Core.
/// </summary>
public sealed record Approval
{
    /// <summary>
    /// Gets a value indicating whether the request was approved.
    /// </summary>
    public required bool Approved { get; init; }

    /// <summary>
    /// Gets the identifier of the approval record.
    /// </summary>
    public required string ApprovalId { get; init; }

    /// <summary>
    /// Gets the user identifier who made the approval decision.
    /// </summary>
    public required string Approver { get; init; }

    /// <summary>
    /// Gets an optional confirmation message.
    /// </summary>
    public string? Confirmation { get; init; }
}

/// <summary>
/// Represents the params for the ping method.
/// </summary>
public sealed record PingParams
{
    /// <summary>
    /// Gets the request identifier.
    /// </summary>
    public string? RequestId { get; init; }

    /// <summary>
    /// Gets the thread identifier for multi-chat scenarios.
    /// </summary>
    public string? ThreadId { get; init; }

    /// <summary>
    /// Gets the user identifier.
    /// </summary>
    public string? UserId { get; init; }
}

/// <summary>
/// Represents the params for the listTypes method.
/// </summary>
public sealed record ListTypesParams
{
    /// <summary>
    /// Gets the request identifier.
    /// </summary>
    public string? RequestId { get; init; }

    /// <summary>
    /// Gets the thread identifier for multi-chat scenarios.
    /// </summary>
    public string? ThreadId { get; init; }

    /// <summary>
    /// Gets the user identifier.
    /// </summary>
    public string? UserId { get; init; }

    /// <summary>
    /// Gets the query string to filter by name contains.
    /// </summary>
    public required string Query { get; init; }

    /// <summary>
    /// Gets the maximum number of results to return per page.
    /// </summary>
    public int? Limit { get; init; }

    /// <summary>
    /// Gets the number of results to skip for pagination.
    /// </summary>
    public int? Offset { get; init; }
}
