/*
 * Immutable results that SdkRuntime returns for logins, pings, invocations, handles, property
 * reads and catalog queries; they hold only strings, numbers, flags and lists of other records, so
 * an SDK object can leave the runtime only as a handle string.
 */
namespace AutoCountGrpc.Runtime;

public sealed record SdkLoginResult(string SessionId, string Username, string AccountBook, string Server, string SdkVersion, string LoginUserId);

public sealed record SdkPing(
    bool Ok,
    string AccountBook,
    string Server,
    string SdkVersion,
    int LiveHandles,
    int KnownTypes,
    int ProtocolVersion,
    bool LoggedIn,
    string Username,
    string LoginUserId);

/// <summary>
/// Either Json holds a serialized value and Handle and Type are empty, or Handle and Type name a
/// registered object and Json is empty; a null result is the JSON text null.
/// </summary>
public sealed record SdkInvokeResult(string Json, string Handle, string Type);
public sealed record SdkHandleResult(string Handle, string Type);
public sealed record SdkPropertyValue(bool Found, string Json, string Handle, string Type);
public sealed record SdkTypeSummary(string Name, string Assembly, int MethodCount);
public sealed record SdkTypeDescription(bool Found, string TypeName, string Assembly, IReadOnlyList<SdkMethodSummary> Methods);
public sealed record SdkMethodSummary(string Name, string Signature, bool IsStatic, bool IsAsync, string ReturnType, IReadOnlyList<SdkParameterSummary> Parameters);
public sealed record SdkParameterSummary(string Name, string Type, bool IsOut, bool IsRef, bool ServerSupplied, bool Optional, string DefaultValue);
public sealed record SdkMethodMatch(string TypeName, string Method, string Signature, bool IsStatic);
