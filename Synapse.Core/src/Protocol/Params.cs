/*
 * Immutable parameter records for protocol requests, each with a required RequestId that the
 * compiler forces every object initializer to set. Handle-based requests pair it with a required
 * Handle, while ThreadId and UserId are optional and stay null when omitted.
 */
using System.Text.Json.Serialization;

namespace Synapse.Core.Protocol;

public sealed record GetPropertiesParams
{
    public string? ThreadId
    {
        get;
        init;
    }

    public string? UserId
    {
        get;
        init;
    }

    public required string RequestId
    {
        get;
        init;
    }

    public required string Handle
    {
        get;
        init;
    }
}

public sealed record ReleaseParams
{
    public string? ThreadId
    {
        get;
        init;
    }

    public string? UserId
    {
        get;
        init;
    }

    public required string RequestId
    {
        get;
        init;
    }

    public required string Handle
    {
        get;
        init;
    }
}

public sealed record ReleaseThreadParams
{
    public required string RequestId
    {
        get;
        init;
    }

    /// <summary>
    /// Unlike the other records, ThreadId is required here, so a thread release cannot be built
    /// without naming its thread.
    /// </summary>
    public required string ThreadId
    {
        get;
        init;
    }
}

public sealed record GetRequestStatusParams
{
    public string? ThreadId
    {
        get;
        init;
    }

    public string? UserId
    {
        get;
        init;
    }

    public required string RequestId
    {
        get;
        init;
    }
}
