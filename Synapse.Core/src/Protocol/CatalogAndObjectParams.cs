using System.Text.Json;

namespace Synapse.Core.Protocol;

/// <summary>
/// <c>describeType</c> request body — read-only metadata about a type
/// (ctors, properties, methods) without instantiating anything.
/// </summary>
public sealed record DescribeTypeParams
{
    /// <summary>Optional client-supplied correlation id for logging.</summary>
    public string? RequestId { get; init; }
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>The owning connector's user id. Optional.</summary>
    public string? UserId { get; init; }
    /// <summary>The type's simple name (e.g. <c>ARInvoice</c>).</summary>
    public required string TypeName { get; init; }
}

/// <summary>
/// <c>searchMethods</c> request body — substring search across known
/// method names.
/// </summary>
public sealed record SearchMethodsParams
{
    /// <summary>Optional client-supplied correlation id for logging.</summary>
    public string? RequestId { get; init; }
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>Optional user id.</summary>
    public string? UserId { get; init; }
    /// <summary>Substring search query.</summary>
    public required string Query { get; init; }
    /// <summary>Maximum hits to return. Optional.</summary>
    public int? Limit { get; init; }
    /// <summary>Skip the top N hits (for pagination). Optional.</summary>
    public int? Offset { get; init; }
}

/// <summary>
/// <c>invoke</c> request body.
/// </summary>
public sealed record InvokeParams
{
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>Optional UserId.</summary>
    public string? UserId { get; init; }
    /// <summary>The connector's per-call id.</summary>
    public required string RequestId { get; init; }
    /// <summary>Catalog type name (e.g. <c>"ARInvoice"</c>).</summary>
    public required string TypeName { get; init; }
    /// <summary>Member method name.</summary>
    public required string Method { get; init; }
    /// <summary>Marshalled parameter list. Optional.</summary>
    public JsonElement? Args { get; init; }
    /// <summary>Optional instance handle (or null for statics).</summary>
    public string? Instance { get; init; }
    /// <summary>Caller approval marker.</summary>
    public Approval Approval { get; init; }
}

/// <summary>
/// <c>new</c> request body.
/// </summary>
public sealed record NewParams
{
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>Optional UserId.</summary>
    public string? UserId { get; init; }
    /// <summary>The connector's per-call id.</summary>
    public required string RequestId { get; init; }
    /// <summary>Catalog type name to instantiate.</summary>
    public required string TypeName { get; init; }
    /// <summary>Ctor args payload. Optional.</summary>
    public JsonElement? Args { get; init; }
}

/// <summary>
/// <c>getProperty</c> request body.
/// </summary>
public sealed record GetPropertyParams
{
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>Optional UserId.</summary>
    public string? UserId { get; init; }
    /// <summary>The connector's per-call id.</summary>
    public required string RequestId { get; init; }
    /// <summary>The object-pool handle.</summary>
    public required string Handle { get; init; }
    /// <summary>Property name.</summary>
    public required string Name { get; init; }
}

/// <summary>
/// <c>setProperty</c> request body.
/// </summary>
public sealed record SetPropertyParams
{
    /// <summary>The sideband-minted thread id.</summary>
    public string? ThreadId { get; init; }
    /// <summary>Optional UserId.</summary>
    public string? UserId { get; init; }
    /// <summary>The connector's per-call id.</summary>
    public required string RequestId { get; init; }
    /// <summary>The object-pool handle.</summary>
    public required string Handle { get; init; }
    /// <summary>Property name.</summary>
    public required string Name { get; init; }
    /// <summary>New value (any JSON shape).</summary>
    public required JsonElement Value { get; init; }
}
