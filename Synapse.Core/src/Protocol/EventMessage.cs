using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;

namespace Synapse.Core.Protocol;

/// <summary>
/// Represents a status message sent by a plugin to report progress updates.
/// </summary>
public sealed record EventStatusMessage : EventMessage
{
    /// <inheritdoc />
    public override string Event => "status";

    /// <summary>
    /// Gets the request identifier this status refers to.
    /// </summary>
    public required string RequestId { get; init; }

    /// <summary>
    /// Gets the current status value (e.g., "processing", "completed", "failed").
    /// </summary>
    public required string Status { get; init; }

    /// <summary>
    /// Gets an optional human-readable message describing the current status.
    /// </summary>
    public string? Message { get; init; }

    /// <summary>
    /// Gets the optional queue depth indicating pending work items.
    /// </summary>
    public int? QueueDepth { get; init; }
}

/// <summary>
/// Represents a log message sent by a plugin for debugging and diagnostics.
/// </summary>
public sealed record EventLogMessage : EventMessage
{
    /// <inheritdoc />
    public override string Event => "log";

    /// <summary>
    /// Gets the log level (e.g., "debug", "info", "warn", "error").
    /// </summary>
    public required string Level { get; init; }

    /// <summary>
    /// Gets the log message content.
    /// </summary>
    public required string Message { get; init; }
}

/// <summary>
/// Represents an artifact event message sent by a plugin to notify the Core
/// about newly produced artifacts (e.g., query result sets) that can be
/// referenced by the Core or any client (TUI/WebUI).
/// </summary>
public sealed record EventArtifactMessage : EventMessage
{
    /// <inheritdoc />
    public override string Event => "artifact";

    /// <summary>
    /// Gets the request identifier this artifact refers to.
    /// </summary>
    public required string RequestId { get; init; }

    /// <summary>
    /// Gets the unique artifact identifier, containing a stable reference.
    /// The value space is unspecified and may change over time, really
    /// just use it as an opaque string.
    /// </summary>
    public required string ArtifactId { get; init; }

    /// <summary>
    /// Gets the Unix timestamp (in milliseconds) when the artifact expires.
    /// </summary>
    public required long ExpiresAt { get; init; }

    /// <summary>
    /// Gets the number of rows contained in the result set.
    /// </summary>
    public required int RowCount { get; init; }

    /// <summary>
    /// Gets the format of the result set in the artifact. The plugin
    /// decides the format and sets this value accordingly. Clients can
    /// use this to determine how to parse/display the artifact.
    /// </summary>
    public required string Format { get; init; }
}
