/*
 * Declares immutable result records for version 1 protocol operations; every property is
 * init-only, so values are fixed once the object is built. Members marked required must be set in
 * the object initializer or the code does not compile, while the others default to null.
 */
using System.Text.Json;

namespace Synapse.Core.Protocol;

/// <summary>
/// Every property is optional, so an instance may carry any combination of them, including none.
/// </summary>
public sealed record InvokeResult
{
    public string? ResultJson { get; init; }
    public string? ResultHandle { get; init; }
    public string? ResultType { get; init; }
    public JsonElement? Preview { get; init; }
    public ArtifactReference? Artifact { get; init; }
}

public sealed record ArtifactReference
{
    public required string ArtifactId { get; init; }
    public required long ExpiresAt { get; init; }
    public required int RowCount { get; init; }
    public required string Format { get; init; }
}

public sealed record NewResult
{
    public required string Handle { get; init; }
    public required string Type { get; init; }
}

/// <summary>
/// Only Found is required; Json, Handle and Type may all be null.
/// </summary>
public sealed record GetPropertyResult
{
    public required bool Found { get; init; }
    public JsonElement? Json { get; init; }
    public string? Handle { get; init; }
    public string? Type { get; init; }
}

public sealed record SetPropertyResult
{
    public required bool Ok { get; init; }
}

public sealed record GetPropertiesResult
{
    public required JsonElement Json { get; init; }
}

public sealed record ReleaseResult
{
    public required bool Released { get; init; }
}

public sealed record ReleaseThreadResult
{
    public required bool Released { get; init; }
}

/// <summary>
/// Status is a free string with no fixed set of values, and Result and Error are both optional.
/// </summary>
public sealed record GetRequestStatusResult
{
    public required string Status { get; init; }
    public JsonElement? Result { get; init; }
    public ProtocolError? Error { get; init; }
}
