/*
 * Immutable result records for protocol replies. The list, describe and search results keep their
 * payloads as raw JsonElement values rather than typed models, so callers walk the JSON
 * themselves.
 */
using System.Text.Json;

namespace Synapse.Core.Protocol;

public sealed record PingResult
{
    public required string AccountBook
    {
        get;
        init;
    }

    public required string Server
    {
        get;
        init;
    }

    public required string SdkVersion
    {
        get;
        init;
    }

    public required bool LoggedIn
    {
        get;
        init;
    }

    public required string AutocountUser
    {
        get;
        init;
    }
}

public sealed record ListTypesResult
{
    /// <summary>
    /// Total is stored separately; nothing here checks that it matches the number of entries in
    /// Types.
    /// </summary>
    public required int Total
    {
        get;
        init;
    }

    public required JsonElement Types
    {
        get;
        init;
    }
}

public sealed record DescribeTypeResult
{
    public required string Type
    {
        get;
        init;
    }

    public required JsonElement Methods
    {
        get;
        init;
    }

    /// <summary>
    /// Optional, unlike Methods; it stays null when not set.
    /// </summary>
    public JsonElement? ServerSuppliedFlags
    {
        get;
        init;
    }
}

public sealed record SearchMethodsResult
{
    public required int Total
    {
        get;
        init;
    }

    public required JsonElement Matches
    {
        get;
        init;
    }
}
