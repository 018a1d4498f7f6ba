/*
 * Turns an exception from a backend call into a ProtocolError with a code, a technical message, a
 * user-facing message and a retryable flag. Map first strips TargetInvocationException layers. It
 * then passes through exceptions that already carry a ProtocolError, converts SDK exceptions
 * through FromSdk and ProtocolCode, and falls back to Internal. Every path other than the
 * pass-through ends in Build.
 */
using System.Collections.Generic;
using System.Reflection;
using AutoCountGrpc;
using Synapse.Core.Protocol;

namespace Synapse.Core.Runtime;

public static class RuntimeErrors
{
    public static ProtocolError Map(Exception exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var unwrapped = Unwrap(exception);
        return unwrapped switch
        {
            AutoCountRuntimeException runtime => runtime.Error,
            SdkRuntimeException sdk => FromSdk(sdk),
            // A cancelled or timed-out SDK call is reported as a deadline failure rather than a result.
            OperationCanceledException => Build(ErrorCodes.DeadlineExceeded,
                "The AutoCount call was cancelled or timed out."),
            _ => Build(ErrorCodes.Internal, Describe(unwrapped)),
        };
    }

    /// <summary>Reflection invocation failures arrive as <see cref="TargetInvocationException"/> with the real cause.</summary>
    private static Exception Unwrap(Exception exception)
    {
        var current = exception;
        // Stops at a TargetInvocationException that has no inner exception, which is then mapped
        // as Internal.
        while (current is TargetInvocationException { InnerException: { } inner })
        {
            current = inner;
        }
        return current;
    }

    /// <summary>
    /// Keeps only the exception's type name and message, with no stack trace.
    /// </summary>
    private static string Describe(Exception exception) => $"{exception.GetType().Name}: {exception.Message}";

    public static ProtocolError FromSdk(SdkRuntimeException exception)
    {
        ArgumentNullException.ThrowIfNull(exception);

        var message = string.IsNullOrWhiteSpace(exception.Message)
            ? "AutoCount reported an error."
            : exception.Message;

        // Only for AutocountError is the SDK's own text also used as the user message, even though
        // that code still maps to Internal. Every other code gets the stock message for its
        // protocol code.
        return Build(
            ProtocolCode(exception.Code),
            message,
            exception.Code == SdkErrorCode.AutocountError ? message : null);
    }

    public static string ProtocolCode(SdkErrorCode code)
    {
        // ResourceExhausted becomes Busy, which is retryable. The listed SDK codes and any
        // unlisted value all become Internal.
        return code switch
        {
            SdkErrorCode.Unauthenticated => ErrorCodes.Unauthenticated,
            SdkErrorCode.NotFound => ErrorCodes.NotFound,
            SdkErrorCode.InvalidArgument => ErrorCodes.InvalidArgument,
            SdkErrorCode.Unavailable => ErrorCodes.Unavailable,
            SdkErrorCode.DeadlineExceeded => ErrorCodes.DeadlineExceeded,
            SdkErrorCode.PermissionDenied => ErrorCodes.PermissionDenied,
            SdkErrorCode.Unimplemented => ErrorCodes.Unimplemented,
            SdkErrorCode.ResourceExhausted => ErrorCodes.Busy,
            // The request may have reached AutoCount before the SDK gave up, so callers must remain uncertain.
            SdkErrorCode.OperationTimeout => ErrorCodes.UnknownOutcome,
            SdkErrorCode.AutocountError or SdkErrorCode.InternalError or SdkErrorCode.VersionIncompatible
                or SdkErrorCode.RequestUnavailable or SdkErrorCode.StaleReference or SdkErrorCode.ReentrantInvocation
                or SdkErrorCode.ProcessTerminated => ErrorCodes.Internal,
            _ => ErrorCodes.Internal,
        };
    }

    /// <summary>
    /// UnknownOutcome and PermissionDenied are not in this set, so errors with those codes report
    /// Retryable as false.
    /// </summary>
    private static readonly HashSet<string> RetryableCodes = new(StringComparer.Ordinal)
    {
        ErrorCodes.Unavailable,
        ErrorCodes.DeadlineExceeded,
        ErrorCodes.Busy,
        ErrorCodes.InProgress,
        ErrorCodes.ConnectorOffline,
    };

    /// <summary>
    /// A null userMessage takes the stock text for the code, and a code missing from the message
    /// table gets the Internal text.
    /// </summary>
    public static ProtocolError Build(string code, string message, string? userMessage = null) => new()
    {
        Code = code,
        Message = message,
        UserMessage = userMessage ?? ErrorUserMessages.For(code),
        Retryable = RetryableCodes.Contains(code),
    };
}
