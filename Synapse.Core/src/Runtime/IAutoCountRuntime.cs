namespace Synapse.Core.Runtime;

/// <summary>One AutoCount SDK runtime, as AutoCountRuntimeHost and the connection test use it.</summary>
public interface IAutoCountRuntime : IDisposable
{
    AutoCountLoginResult Login(string username, string password);
    bool Logout(string sessionId);
    AutoCountPing Ping(string sessionId);
    Task<AutoCountInvokeResult> InvokeAsync(string sessionId, string? instance, string typeName, string method, string argsJson, CancellationToken cancellationToken);
    AutoCountHandleResult New(string sessionId, string typeName, string argsJson);
    string TypeOf(string handle);
    AutoCountPropertyValue GetProperty(string sessionId, string handle, string name);
    void SetProperty(string sessionId, string handle, string name, string? json, string? valueHandle);
    string GetProperties(string sessionId, string handle);
    bool Release(string sessionId, string handle);
    IReadOnlyList<AutoCountTypeSummary> ListTypes(string? query, int limit, int offset, out int total);
    AutoCountTypeDescription DescribeType(string typeName);
    IReadOnlyList<AutoCountMethodMatch> SearchMethods(string? query, int limit, int offset, out int total);
}

/// <summary>Logs in with the given settings and pings, then logs out.</summary>
public interface IAutoCountConnectionTester
{
    Task<AutoCountTestResult> TestAsync(AutoCountConnectionSettings settings, CancellationToken cancellationToken = default);
}
