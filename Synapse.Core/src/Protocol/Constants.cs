/*
 * Defines the protocol's shared vocabulary: its version number, the accepted method and status
 * strings, and the error codes with a user-facing message for each. Code that reports errors picks
 * a code from ErrorCodes and turns it into text through ErrorUserMessages.For. Every code in All
 * therefore needs a matching entry in the message table, or it quietly falls back to the
 * internal-error text.
 */
namespace Synapse.Core.Protocol;

public static class ProtocolConstants
{
    public const int ProtocolVersion = 1;

    /// <summary>
    /// Wire names for requests, compared as exact strings; the list holds twelve entries.
    /// </summary>
    public static readonly IReadOnlyList<string> MethodNames =
    [
        "ping",
        "listTypes",
        "describeType",
        "searchMethods",
        "invoke",
        "new",
        "getProperty",
        "setProperty",
        "getProperties",
        "release",
        "releaseThread",
        "getRequestStatus",
    ];

    public static readonly IReadOnlyList<string> EventStatuses =
        ["queued", "running", "succeeded", "failed", "cancelled"];

    /// <summary>
    /// Unlike EventStatuses, request status adds "unknown" and uses "in_progress", the same
    /// spelling the request journal stores for an unfinished row.
    /// </summary>
    public static readonly IReadOnlyList<string> RequestStatuses =
        ["in_progress", "succeeded", "failed", "unknown"];

    public static readonly IReadOnlyList<string> LogLevels = ["debug", "info", "warn", "error"];

    public static readonly IReadOnlyList<string> ArtifactFormats = ["json", "csv", "both"];
}

public static class ErrorCodes
{
    public const string Unauthenticated = "UNAUTHENTICATED";
    public const string NotFound = "NOT_FOUND";
    public const string InvalidArgument = "INVALID_ARGUMENT";
    public const string Unavailable = "UNAVAILABLE";
    public const string DeadlineExceeded = "DEADLINE_EXCEEDED";
    public const string PermissionDenied = "PERMISSION_DENIED";
    public const string Unimplemented = "UNIMPLEMENTED";
    public const string ProtocolTooOld = "PROTOCOL_TOO_OLD";
    public const string Busy = "BUSY";
    public const string ConnectorOffline = "CONNECTOR_OFFLINE";
    public const string UnknownOutcome = "UNKNOWN_OUTCOME";
    public const string InProgress = "IN_PROGRESS";
    public const string Internal = "INTERNAL";

    /// <summary>
    /// Lists all thirteen codes declared above, so a new constant must be added here and to the
    /// message table as well.
    /// </summary>
    public static readonly IReadOnlyList<string> All =
    [
        Unauthenticated, NotFound, InvalidArgument, Unavailable, DeadlineExceeded, PermissionDenied,
        Unimplemented, ProtocolTooOld, Busy, ConnectorOffline, UnknownOutcome, InProgress, Internal,
    ];
}

public static class ErrorUserMessages
{
    /// <summary>
    /// Looks the code up with ordinal comparison, so a code in the wrong case or missing from the
    /// table, such as "busy" instead of "BUSY", gets the Internal message. A null code makes the
    /// dictionary lookup throw ArgumentNullException.
    /// </summary>
    public static string For(string code) => Messages.TryGetValue(code, out var message) ? message : Messages[ErrorCodes.Internal];

    private static readonly IReadOnlyDictionary<string, string> Messages = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        [ErrorCodes.Unauthenticated] = "Your AutoCount session has expired. Sign in again.",
        [ErrorCodes.NotFound] = "That record or report wasn't found in this account book.",
        [ErrorCodes.InvalidArgument] = "AutoCount rejected the details for this request.",
        [ErrorCodes.Unavailable] = "AutoCount is not reachable right now.",
        [ErrorCodes.DeadlineExceeded] = "AutoCount took too long to answer.",
        [ErrorCodes.PermissionDenied] = "This action is not allowed for this connector or user.",
        [ErrorCodes.Unimplemented] = "This AutoCount version does not support that operation.",
        [ErrorCodes.ProtocolTooOld] = "This connector is out of date. Update Synapse and try again.",
        [ErrorCodes.Busy] = "AutoCount is busy with another request. Try again in a moment.",
        [ErrorCodes.ConnectorOffline] = "The AutoCount connector is offline. Start Synapse and try again.",
        [ErrorCodes.UnknownOutcome] = "The connection dropped while saving. Check AutoCount before retrying.",
        [ErrorCodes.InProgress] = "That request is still running.",
        [ErrorCodes.Internal] = "AutoCount couldn't complete that request.",
    };
}
