/*
 * Checks whether a set of AutoCount credentials works by building a runtime from them, logging in,
 * pinging that session and reporting the details the server returns. TestAsync rejects a null
 * settings object and then runs the synchronous check on a thread-pool task. The runtime comes
 * from an injectable factory, so another runtime can replace the generated one. Exceptions raised
 * inside the check become failed results. The session is logged out and the runtime disposed
 * whenever they were created.
 */
using AutoCountGrpc;
using Synapse.Core.Protocol;

namespace Synapse.Core.Runtime;

public sealed record AutoCountConnectionSettings(
    string Server,
    string Book,
    string Username,
    string Password);

public sealed record AutoCountTestResult(
    bool Success,
    string? Error,
    string? AccountBook,
    string? Server,
    string? SdkVersion,
    string? User)
{
    /// <summary>
    /// Only Error is set; every detail field stays null.
    /// </summary>
    public static AutoCountTestResult Failed(string error) => new(
        Success: false,
        Error: error,
        AccountBook: null,
        Server: null,
        SdkVersion: null,
        User: null);
}

public sealed class AutoCountConnectionTester : IAutoCountConnectionTester
{
    private readonly Func<AutoCountOptions, IAutoCountRuntime> _runtimeFactory;

    public AutoCountConnectionTester(Func<AutoCountOptions, IAutoCountRuntime>? runtimeFactory = null)
    {
        _runtimeFactory = runtimeFactory ?? (options => new GeneratedAutoCountRuntime(options, 1, 1, 43200));
    }

    public Task<AutoCountTestResult> TestAsync(
        AutoCountConnectionSettings settings,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(settings);
        // Once the task has started, the token is only checked once more, just before the runtime
        // is built.
        return Task.Run(() => Test(settings, cancellationToken), cancellationToken);
    }

    private AutoCountTestResult Test(
        AutoCountConnectionSettings settings,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrWhiteSpace(settings.Server) ||
            string.IsNullOrWhiteSpace(settings.Book) ||
            string.IsNullOrWhiteSpace(settings.Username))
        {
            return AutoCountTestResult.Failed("AutoCount server, account book and username are required.");
        }

        // IsNullOrEmpty rather than IsNullOrWhiteSpace, so a password made only of spaces is
        // accepted.
        if (string.IsNullOrEmpty(settings.Password))
        {
            return AutoCountTestResult.Failed("AutoCount password is required.");
        }

        // This sits outside the try, so cancellation surfaces as an OperationCanceledException
        // from the task rather than as a failed result.
        cancellationToken.ThrowIfCancellationRequested();
        IAutoCountRuntime? runtime = null;
        string? sessionId = null;
        try
        {
            // With LoginOnStartup false, login happens explicitly below, so the session id is
            // known and can be logged out.
            runtime = _runtimeFactory(new AutoCountOptions
            {
                Server = settings.Server,
                DbName = settings.Book,
                Username = settings.Username,
                Password = settings.Password,
                SkipUserScripts = true,
                LoginOnStartup = false,
            });
            AutoCountLoginResult login = runtime.Login(settings.Username, settings.Password);
            sessionId = login.SessionId;
            AutoCountPing ping = runtime.Ping(sessionId);
            // Each field prefers the ping value and falls back to the login value when the ping
            // value is blank, e.g. an empty ping.Server with login.Server "srv1" gives "srv1".
            return new AutoCountTestResult(
                Success: true,
                Error: null,
                AccountBook: string.IsNullOrWhiteSpace(ping.AccountBook) ? login.AccountBook : ping.AccountBook,
                Server: string.IsNullOrWhiteSpace(ping.Server) ? login.Server : ping.Server,
                SdkVersion: string.IsNullOrWhiteSpace(ping.SdkVersion) ? login.SdkVersion : ping.SdkVersion,
                User: string.IsNullOrWhiteSpace(ping.LoginUserId) ? login.LoginUserId : ping.LoginUserId);
        }
        catch (Exception exception)
        {
            ProtocolError error = RuntimeErrors.Map(exception);
            // Uses UserMessage when present, otherwise "Code: Message".
            return AutoCountTestResult.Failed(
                string.IsNullOrWhiteSpace(error.UserMessage)
                    ? $"{error.Code}: {error.Message}"
                    : error.UserMessage);
        }
        finally
        {
            if (runtime is not null)
            {
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    // Logout failures are swallowed so they can neither replace the returned
                    // result nor skip Dispose.
                    try
                    {
                        runtime.Logout(sessionId);
                    }
                    catch (Exception)
                    {
                    }
                }

                runtime.Dispose();
            }
        }
    }
}
