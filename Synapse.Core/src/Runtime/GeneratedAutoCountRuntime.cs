/*
 * Wraps a single SDK runtime behind the IAutoCountRuntime interface, passing login, session,
 * handle, property, invoke and type-catalogue calls straight through. Each runtime result is
 * copied field by field into a local record, so callers work only with the records declared here.
 * The runtime is created once in the constructor with its limits, and the wrapper disposes it.
 */
using AutoCountGrpc;

namespace Synapse.Core.Runtime;

public sealed class GeneratedAutoCountRuntime : IAutoCountRuntime, IDisposable
{
    /// <summary>
    /// Created in the constructor and owned by this instance; every member forwards to it.
    /// </summary>
    private readonly SdkRuntime _runtime;

    public GeneratedAutoCountRuntime(AutoCountOptions options, int maxConcurrency = 1, int maxSessions = 1, int sessionIdleMinutes = 43200)
    {
        ArgumentNullException.ThrowIfNull(options);
        // Each limit is clamped to at least 1, so a caller passing 0 or a negative value gets 1.
        // The idle default of 43200 minutes is 43200 / 60 / 24 = 30 days. A null options argument
        // throws before any runtime is created.
        _runtime = SdkRuntime.Create(options, Math.Max(1, maxConcurrency), Math.Max(1, maxSessions), Math.Max(1, sessionIdleMinutes));
    }

    public AutoCountLoginResult Login(string username, string password)
    {
        // The runtime's result is mapped into AutoCountLoginResult; the SessionId it carries is
        // what the session-scoped calls below expect.
        var result = _runtime.Login(username, password);
        return new AutoCountLoginResult(
            result.SessionId,
            result.Username,
            result.AccountBook,
            result.Server,
            result.SdkVersion,
            result.LoginUserId);
    }

    public bool Logout(string sessionId) => _runtime.Logout(sessionId);

    public AutoCountPing Ping(string sessionId)
    {
        var pong = _runtime.Ping(sessionId);
        return new AutoCountPing(
            pong.Ok,
            pong.AccountBook,
            pong.Server,
            pong.SdkVersion,
            pong.LiveHandles,
            pong.KnownTypes,
            pong.ProtocolVersion,
            pong.LoggedIn,
            pong.Username,
            pong.LoginUserId);
    }

    public async Task<AutoCountInvokeResult> InvokeAsync(string sessionId, string? instance, string typeName, string method, string argsJson, CancellationToken cancellationToken)
    {
        // ConfigureAwait(false) skips resuming on the caller's synchronization context, because
        // the only remaining work is building the result record.
        var result = await _runtime.InvokeGenericAsync(sessionId, instance, typeName, method, argsJson, cancellationToken).ConfigureAwait(false);
        return new AutoCountInvokeResult(result.Json, result.Handle, result.Type);
    }

    public AutoCountHandleResult New(string sessionId, string typeName, string argsJson)
    {
        var result = _runtime.New(sessionId, typeName, argsJson);
        return new AutoCountHandleResult(result.Handle, result.Type);
    }

    public string TypeOf(string handle) => _runtime.TypeOf(handle);

    public AutoCountPropertyValue GetProperty(string sessionId, string handle, string name)
    {
        var result = _runtime.GetProperty(sessionId, handle, name);
        return new AutoCountPropertyValue(result.Found, result.Json, result.Handle, result.Type);
    }

    public void SetProperty(string sessionId, string handle, string name, string? json, string? valueHandle)
    {
        _runtime.SetProperty(sessionId, handle, name, json, valueHandle);
    }

    public string GetProperties(string sessionId, string handle) => _runtime.GetProperties(sessionId, handle);

    public bool Release(string sessionId, string handle) => _runtime.Release(sessionId, handle);

    /// <summary>
    /// The out total is assigned by the runtime call itself. ToList then enumerates the projection
    /// once, so the returned list is materialized before the method returns.
    /// </summary>
    public IReadOnlyList<AutoCountTypeSummary> ListTypes(string? query, int limit, int offset, out int total)
        => _runtime.ListTypes(query, limit, offset, out total)
            .Select(type => new AutoCountTypeSummary(type.Name, type.Assembly, type.MethodCount))
            .ToList();

    public AutoCountTypeDescription DescribeType(string typeName)
    {
        // The description is copied in two nested levels: each method becomes an
        // AutoCountMethodSummary, and each of its parameters becomes an AutoCountParameterSummary.
        // Both levels are materialized with ToList.
        var description = _runtime.DescribeType(typeName);
        var methods = description.Methods
            .Select(method => new AutoCountMethodSummary(
                method.Name,
                method.Signature,
                method.IsStatic,
                method.IsAsync,
                method.ReturnType,
                method.Parameters
                    .Select(parameter => new AutoCountParameterSummary(
                        parameter.Name,
                        parameter.Type,
                        parameter.IsOut,
                        parameter.IsRef,
                        parameter.ServerSupplied,
                        parameter.Optional,
                        parameter.DefaultValue))
                    .ToList()))
            .ToList();
        // Found, TypeName and Assembly come from the runtime's description unchanged.
        return new AutoCountTypeDescription(description.Found, description.TypeName, description.Assembly, methods);
    }

    public IReadOnlyList<AutoCountMethodMatch> SearchMethods(string? query, int limit, int offset, out int total)
        => _runtime.SearchMethods(query, limit, offset, out total)
            .Select(match => new AutoCountMethodMatch(match.TypeName, match.Method, match.Signature, match.IsStatic))
            .ToList();

    /// <summary>
    /// Disposes the runtime created in the constructor.
    /// </summary>
    public void Dispose() => _runtime.Dispose();
}

/// <summary>
/// A plain copy of the runtime's login result fields.
/// </summary>
public sealed record AutoCountLoginResult(
    string SessionId,
    string Username,
    string AccountBook,
    string Server,
    string SdkVersion,
    string LoginUserId);

public sealed record AutoCountPing(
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
/// Json, Handle and Type are copied as returned from the runtime's generic invoke.
/// </summary>
public sealed record AutoCountInvokeResult(string Json, string Handle, string Type);
public sealed record AutoCountHandleResult(string Handle, string Type);
public sealed record AutoCountPropertyValue(bool Found, string Json, string Handle, string Type);
