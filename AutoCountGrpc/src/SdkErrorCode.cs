/*
 * Codes an SdkRuntimeException carries; the runtime shown raises FailedPrecondition,
 * ResourceExhausted, AutocountError, Unauthenticated, NotFound, InvalidArgument and Cancelled.
 */
namespace AutoCountGrpc;

public enum SdkErrorCode
{
    Internal,
    FailedPrecondition,
    NotFound,
    InvalidArgument,
    Unauthenticated,
    Unavailable,
    DeadlineExceeded,
    PermissionDenied,
    Unimplemented,
    ResourceExhausted,
    OperationTimeout,
    AutocountError,
    InternalError,
    VersionIncompatible,
    RequestUnavailable,
    StaleReference,
    ReentrantInvocation,
    ProcessTerminated,
    Cancelled,
}
