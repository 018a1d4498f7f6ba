/*
 * Supervises one AutoCount SDK runtime for concurrent protocol requests. LoginAsync builds and
 * installs the runtime, and HandleAsync sends each request by method name to a handler. Handlers
 * check params, policy and handle ownership, then call the runtime; all except getRequestStatus
 * fail with UNAUTHENTICATED until a login has installed a runtime and session. Write and
 * destructive invokes are reserved in the request journal before the SDK call and marked succeeded
 * or failed afterwards, so a repeated requestId is answered from the journal. Large invoke results
 * are uploaded as artifacts, with inline fallback rules when the upload fails. Login, logout and
 * Dispose swap the runtime and clear handle ownership under one lock.
 */
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using AutoCountGrpc;
using Synapse.Core.Artifacts;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Policy;
using Synapse.Core.Protocol;
using Synapse.Core.Transport;

namespace Synapse.Core.Runtime;

// This is Synapse's single AutoCount supervisor. It owns the one SDK runtime,
// enforces per-method policy for every caller, checks $handle ownership
// before a call is handed to the SDK, and journals every write so a retried
// request can never apply twice.
//
// Requests arrive concurrently, so this host guards its own mutable state,
// and the journal's atomic begin-once path is what makes a retry safe.
public sealed class AutoCountRuntimeHost : IDisposable
{
    // Cap for returning a result inline when its artifact upload failed.
    public const long DefaultMaxInlineResultBytes = 4 * 1024 * 1024;

    /// <summary>
    /// Called only by LoginAsync, with options built from the config and the supplied password;
    /// each successful login gets a fresh runtime from it.
    /// </summary>
    private readonly Func<AutoCountOptions, IAutoCountRuntime> _runtimeFactory;
    private readonly SynapseConfig _config;
    /// <summary>
    /// Required. Stores one row per requestId for journaled invokes and answers getRequestStatus.
    /// </summary>
    private readonly RequestJournal _journal;
    /// <summary>
    /// When null, results are always returned inline whatever their size, because
    /// BuildInvokeResultAsync skips the upload branch.
    /// </summary>
    private readonly ArtifactUploader? _artifactUploader;
    private readonly ISynapseLogger _logger;
    /// <summary>
    /// Used only after a failed artifact upload of a non-journaled result: at or below this size
    /// the result is still returned inline.
    /// </summary>
    private readonly long _maxInlineResultBytes;

    /// <summary>
    /// Guards the swap of _runtime, _sessionId, _lastPing and the handle map in LoginAsync,
    /// LogoutAsync and Dispose. Request handlers read these fields without taking it.
    /// </summary>
    private readonly object _lifecycleGate = new();
    /// <summary>
    /// Null until a login succeeds, and again after logout or Dispose.
    /// </summary>
    private IAutoCountRuntime? _runtime;
    private string? _sessionId;
    /// <summary>
    /// Set by each successful ping and reset to null whenever the runtime is swapped or removed.
    /// </summary>
    private AutoCountPing? _lastPing;
    /// <summary>
    /// Zero means no override is set; SetArtifactThresholdOverride rejects non-positive values, so
    /// any non-zero value here is positive.
    /// </summary>
    private long _artifactThresholdOverride;
    /// <summary>
    /// An int so Interlocked.Exchange in Dispose can flip it once; a non-zero value makes
    /// LoginAsync throw ObjectDisposedException.
    /// </summary>
    private int _disposed;

    // Handle ownership. A $handle reference is rejected unless it was issued
    // to the same thread that is now presenting it.
    private readonly ConcurrentDictionary<string, string> _handleOwners =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Only runtimeFactory, config and journal are required. A null logger becomes the no-op
    /// logger, and a non-positive inline cap throws before any field is set.
    /// </summary>
    public AutoCountRuntimeHost(
        Func<AutoCountOptions, IAutoCountRuntime> runtimeFactory,
        SynapseConfig config,
        RequestJournal journal,
        ArtifactUploader? artifactUploader = null,
        ISynapseLogger? logger = null,
        long maxInlineResultBytes = DefaultMaxInlineResultBytes)
    {
        _runtimeFactory = runtimeFactory ?? throw new ArgumentNullException(nameof(runtimeFactory));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _journal = journal ?? throw new ArgumentNullException(nameof(journal));
        _artifactUploader = artifactUploader;
        _logger = logger ?? NullSynapseLogger.Instance;
        if (maxInlineResultBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(maxInlineResultBytes),
                "maxInlineResultBytes must be greater than zero.");
        }

        _maxInlineResultBytes = maxInlineResultBytes;
    }

    // Fields the relay pushed in its welcome, which take precedence over the
    // local config for the session. 0 means no server value has been seen.
    private long _serverArtifactThresholdBytes;
    /// <summary>
    /// Zero means no server preview size was received, so PreviewRows falls back to the local
    /// config.
    /// </summary>
    private int _serverPreviewRows;
    /// <summary>
    /// Stored as 0 or 1 and read through Volatile; 1 forces EffectiveReadOnly on.
    /// </summary>
    private int _serverReadOnly;

    // Applies the settings from the relay's welcome. They take precedence over
    // the local config values until the connector restarts.
    public void ApplyServerSettings(SynapseRuntimeSettings settings)
    {
        // The connector id check runs only when the local config names a connector. A blank local
        // id accepts a welcome from any connector.
        ArgumentNullException.ThrowIfNull(settings);
        if (!string.IsNullOrWhiteSpace(_config.ConnectorId)
            && !string.Equals(
                _config.ConnectorId, settings.ConnectorId, StringComparison.Ordinal))
        {
            throw new ArgumentException(
                $"Welcome connector '{settings.ConnectorId}' does not match the " +
                $"configured connector '{_config.ConnectorId}'.",
                nameof(settings));
        }

        // Only an explicit false clears the server read-only flag; any other value turns it on.
        Volatile.Write(
            ref _serverReadOnly, settings.ReadOnly == false ? 0 : 1);
        // Negative values are clamped to 0, which the getters treat as "no server value"; a
        // welcome with PreviewRows -5 therefore falls back to the local config.
        Volatile.Write(
            ref _serverPreviewRows, Math.Max(0, settings.PreviewRows));
        Volatile.Write(
            ref _serverArtifactThresholdBytes,
            Math.Max(0, settings.ArtifactThresholdBytes));
        _logger.Info(
            $"Applied server settings: readOnly={settings.ReadOnly}, " +
            $"previewRows={settings.PreviewRows}, " +
            $"artifactThresholdBytes={settings.ArtifactThresholdBytes}, " +
            $"policyVersion={settings.PolicyVersion}.");
    }

    // The effective artifact threshold for the next result: the override when
    // one is present, else the server value from the welcome, else the local
    // config default.
    public long ArtifactThresholdBytes
    {
        get
        {
            // Precedence, traced: override 500 with server 2000 gives 500; no override with server
            // 2000 gives 2000; no override and server 0 gives the config value.
            var hint = Volatile.Read(ref _artifactThresholdOverride);
            if (hint > 0)
            {
                return hint;
            }

            var server = Volatile.Read(ref _serverArtifactThresholdBytes);
            // The config value is returned as is, with no positivity check, unlike PreviewRows.
            return server > 0 ? server : _config.ArtifactThresholdBytes;
        }
    }

    public int PreviewRows
    {
        get
        {
            var server = Volatile.Read(ref _serverPreviewRows);
            // Never below 1 when the local config is used: with server 0 and config 0 the preview
            // still holds one row. A positive server value is used unchanged.
            return server > 0 ? server : Math.Max(1, _config.PreviewRows);
        }
    }

    // Sets the artifact threshold override. Null clears it; any set value
    // must be positive.
    public void SetArtifactThresholdOverride(long? value)
    {
        if (value.HasValue && value.Value <= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(value),
                "ArtifactThresholdOverride must be greater than zero when set.");
        }

        // A null value is stored as 0, which the ArtifactThresholdBytes getter reads as "no
        // override".
        Volatile.Write(ref _artifactThresholdOverride, value ?? 0);
    }

    // Invoked after a result has been uploaded as an artifact, with the
    // artifact event for the same request.
    public Func<EventArtifactMessage, CancellationToken, Task>? ArtifactUploaded { get; set; }

    // The device token sent along with artifact uploads.
    public string? DeviceToken { get; set; }

    // Whether a logged-in runtime currently exists.
    public bool IsLoggedIn
    {
        get
        {
            // Both the runtime and the session id must be set; they are assigned together under
            // _lifecycleGate in LoginAsync and cleared together in logout and Dispose.
            return Volatile.Read(ref _runtime) is not null
                && _sessionId is not null;
        }
    }

    public string? SessionId => _sessionId;

    public AutoCountPing? LastPing => _lastPing;

    /// <summary>
    /// Any one of three sources forces read-only: the local ReadOnly flag, the relay's flag, or
    /// AllowWrites being false. A welcome with ReadOnly false cannot lift a local read-only
    /// setting.
    /// </summary>
    public bool EffectiveReadOnly =>
        _config.ReadOnly || Volatile.Read(ref _serverReadOnly) != 0 || !_config.AllowWrites;

    /// <summary>
    /// Runs synchronously and returns a completed task. On success it replaces any existing runtime
    /// and session and drops all recorded handle ownership, because those handles belong to the old
    /// runtime.
    /// </summary>
    public Task<AutoCountLoginResult> LoginAsync(string password, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        ArgumentNullException.ThrowIfNull(password);
        cancellationToken.ThrowIfCancellationRequested();
        // Server, account book and username all come from the config; a blank value fails before
        // any runtime is created.
        if (string.IsNullOrWhiteSpace(_config.AutoCountServer)
            || string.IsNullOrWhiteSpace(_config.AutoCountBook)
            || string.IsNullOrWhiteSpace(_config.AutoCountUsername))
        {
            throw new AutoCountRuntimeException(
                RuntimeErrors.Build("INVALID_ARGUMENT", "AutoCount server, account book and username are required."));
        }

        // Each login prunes old journal rows; PruneJournal logs and swallows its own failures, so
        // pruning cannot block a login.
        PruneJournal();

        IAutoCountRuntime runtime;
        try
        {
            // Connector sessions never run the account book's user scripts.
            var options = new AutoCountOptions
            {
                Server = _config.AutoCountServer,
                DbName = _config.AutoCountBook,
                Username = _config.AutoCountUsername,
                Password = password,
                SkipUserScripts = true,
                LoginOnStartup = false,
            };
            // Cancellation is rethrown unchanged by the catch filter below. Any other factory
            // failure is mapped to a structured error and wrapped.
            runtime = _runtimeFactory(options);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            var error = RuntimeErrors.Map(exception);
            _logger.Error("AutoCount runtime could not be created: " + error.Code);
            throw new AutoCountRuntimeException(error, exception);
        }

        try
        {
            // If Login throws, the outer catch disposes the new runtime and the previous runtime
            // stays installed untouched.
            var result = runtime.Login(_config.AutoCountUsername, password);
            IAutoCountRuntime? previous;
            // The new runtime is installed and the old one captured under the lock. The previous
            // runtime is disposed only after the lock is released. Handles are cleared because
            // they were issued by the runtime being replaced. A Dispose that ran during the login
            // fails it here, so the new runtime is disposed below and not installed.
            lock (_lifecycleGate)
            {
                // A Dispose that ran while Login was in progress makes this throw inside the lock.
                // The outer catch then disposes the new runtime rather than installing it.
                ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
                previous = _runtime;
                _runtime = runtime;
                _sessionId = result.SessionId;
                _lastPing = null;
                _handleOwners.Clear();
            }

            try
            {
                // Disposed outside the lock, so a slow dispose of the old runtime does not hold up
                // other lifecycle calls.
                previous?.Dispose();
            }
            catch (Exception exception)
            {
                // The new runtime is installed by now, so a failure of the old one is only logged.
                _logger.Warn("The previous AutoCount runtime could not be disposed.", exception);
            }

            _logger.Info(
                $"AutoCount login succeeded for '{_config.AutoCountBook}' as '{result.LoginUserId}'.");
            return Task.FromResult(result);
        }
        catch (Exception exception)
        {
            // Reached on a login failure or a Dispose race. The runtime created above is never
            // installed on these paths, so it is disposed here.
            runtime.Dispose();
            var error = RuntimeErrors.Map(exception);
            _logger.Error("AutoCount login failed: " + error.Code);
            throw new AutoCountRuntimeException(error, exception);
        }
    }

    /// <summary>
    /// Clears the state under the lock first, so new requests see no runtime. Logout and Dispose
    /// then run on the detached runtime. A call with nothing logged in returns at once and is a
    /// no-op.
    /// </summary>
    public Task LogoutAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        IAutoCountRuntime? runtime;
        string? sessionId;
        lock (_lifecycleGate)
        {
            runtime = _runtime;
            sessionId = _sessionId;
            _runtime = null;
            _sessionId = null;
            _lastPing = null;
            _handleOwners.Clear();
        }

        // Logout was already performed or never happened; a second call ends here without error.
        if (runtime is null)
        {
            return Task.CompletedTask;
        }

        try
        {
            // The SDK Logout is skipped for a blank session id, but the runtime is still disposed
            // in finally.
            if (!string.IsNullOrWhiteSpace(sessionId))
            {
                runtime.Logout(sessionId);
            }
        }
        catch (Exception exception)
        {
            // A failed SDK logout is only logged; the local state is already cleared and the
            // runtime is disposed regardless.
            _logger.Warn("AutoCount logout failed.", exception);
        }
        finally
        {
            runtime.Dispose();
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Unlike HandlePing, failures here are thrown as AutoCountRuntimeException with a mapped error
    /// rather than turned into a response.
    /// </summary>
    public Task<AutoCountPing> PingAsync(CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            // Throws UNAUTHENTICATED through RequireRuntime when no session exists; that exception
            // is mapped and rethrown by the catch below.
            var ping = RequireRuntime().Ping(_sessionId);
            _lastPing = ping;
            return Task.FromResult(ping);
        }
        catch (Exception exception)
        {
            var error = RuntimeErrors.Map(exception);
            throw new AutoCountRuntimeException(error, exception);
        }
    }

    // Routes one request to the SDK and turns the outcome into a response.
    // Never throws for an adapter or SDK failure: every failure becomes a
    // structured error response tied to the request.
    public async Task<ResponseMessage> HandleAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        // A null request has no id to echo, so the error response uses the id "unknown".
        if (request is null)
        {
            return Error("unknown", RuntimeErrors.Build("INVALID_ARGUMENT", "Request is required."));
        }

        try
        {
            // Only invoke awaits; the other handlers run synchronously. A method name outside this
            // list gets INVALID_ARGUMENT, not an exception.
            return request.Method switch
            {
                "ping" => HandlePing(request),
                "listTypes" => HandleListTypes(request),
                "describeType" => HandleDescribeType(request),
                "searchMethods" => HandleSearchMethods(request),
                "invoke" => await HandleInvokeAsync(request, cancellationToken).ConfigureAwait(false),
                "new" => HandleNew(request),
                "getProperty" => HandleGetProperty(request),
                "setProperty" => HandleSetProperty(request),
                "getProperties" => HandleGetProperties(request),
                "release" => HandleRelease(request),
                "releaseThread" => HandleReleaseThread(request),
                "getRequestStatus" => HandleGetRequestStatus(request),
                _ => Error(
                    request.Id,
                    RuntimeErrors.Build("INVALID_ARGUMENT", "Unknown request method '" + request.Method + "'.")),
            };
        }
        catch (InvalidParamsException exception)
        {
            // InvalidParamsException comes from ParseParams and Require and carries a message
            // meant for the caller.
            return Error(request.Id, RuntimeErrors.Build("INVALID_ARGUMENT", exception.Message));
        }
        catch (Exception exception)
        {
            var error = RuntimeErrors.Map(exception);
            // For SdkRuntimeException and AutoCountRuntimeException only the error code is logged;
            // other exception types are logged with their full exception.
            _logger.Error(
                $"Request '{request.Id}' ({request.Method}) failed: {error.Code}",
                exception is SdkRuntimeException or AutoCountRuntimeException ? null : exception);
            return Error(request.Id, error);
        }
    }

    private IAutoCountRuntime RequireRuntime()
    {
        // Reads the fields without _lifecycleGate. A runtime with no session id counts as not
        // logged in.
        var runtime = _runtime;
        if (runtime is null || _sessionId is null)
        {
            throw new AutoCountRuntimeException(
                RuntimeErrors.Build("UNAUTHENTICATED", "AutoCount is not logged in."));
        }

        return runtime;
    }

    // ---- Safe AutoCount method handlers --------------------------------

    private ResponseMessage HandlePing(RequestMessage request)
    {
        // Params are still validated even though ping takes none.
        ParseParams<PingParams>(request);
        // Also refreshes LastPing, as PingAsync does.
        var ping = RequireRuntime().Ping(_sessionId);
        _lastPing = ping;
        return Success(
            request.Id,
            new PingResult
            {
                AccountBook = ping.AccountBook,
                Server = ping.Server,
                SdkVersion = ping.SdkVersion,
                LoggedIn = ping.LoggedIn,
                AutocountUser = string.IsNullOrWhiteSpace(ping.LoginUserId)
                    ? ping.Username
                    : ping.LoginUserId,
            });
    }

    private ResponseMessage HandleListTypes(RequestMessage request)
    {
        var parameters = ParseParams<ListTypesParams>(request);
        // A missing limit or offset is passed to the runtime as 0; total is the runtime's count,
        // separate from the returned page.
        var types = RequireRuntime().ListTypes(parameters.Query, parameters.Limit ?? 0, parameters.Offset ?? 0, out var total);
        return Success(request.Id, new ListTypesResult { Total = total, Types = ToElement(types) });
    }

    private ResponseMessage HandleDescribeType(RequestMessage request)
    {
        var parameters = ParseParams<DescribeTypeParams>(request);
        Require(parameters.TypeName, "typeName");
        var described = RequireRuntime().DescribeType(parameters.TypeName!);
        return Success(
            request.Id,
            new DescribeTypeResult
            {
                Type = string.IsNullOrWhiteSpace(described.TypeName) ? parameters.TypeName! : described.TypeName,
                Methods = ToElement(described.Methods),
            });
    }

    private ResponseMessage HandleSearchMethods(RequestMessage request)
    {
        var parameters = ParseParams<SearchMethodsParams>(request);
        var matches = RequireRuntime().SearchMethods(parameters.Query, parameters.Limit ?? 0, parameters.Offset ?? 0, out var total);
        return Success(request.Id, new SearchMethodsResult { Total = total, Matches = ToElement(matches) });
    }

    /// <summary>
    /// Order matters: journal cache lookup, policy enforcement, handle ownership, journal
    /// reservation, SDK call, handle registration, result delivery, then the journal outcome.
    /// Policy and ownership failures return before any journal row is created.
    /// </summary>
    private async Task<ResponseMessage> HandleInvokeAsync(RequestMessage request, CancellationToken cancellationToken)
    {
        var parameters = ParseParams<InvokeParams>(request);
        Require(parameters.RequestId, "requestId");

        // A first classification, with no approval, decides whether to consult the journal before
        // enforcement runs. An already recorded write or destructive requestId is answered from
        // the journal without re-running enforcement.
        var kind = AutoCountPolicy.Classify(parameters.TypeName, parameters.Method, false).Kind;
        var journaled = kind is "write" or "destructive";
        if (journaled)
        {
            var cached = TryCachedJournalResponse(
                request.Id, parameters.RequestId, parameters.TypeName);
            if (cached is not null)
            {
                return cached;
            }
        }

        // Enforcement uses the effective read-only state and the caller's approval. A denial
        // returns its error without touching the journal or the SDK.
        var enforcement = PolicyEnforcer.Enforce(parameters.TypeName, parameters.Method, EffectiveReadOnly, parameters.Approval);
        if (!enforcement.Allowed)
        {
            return Error(request.Id, enforcement.Error!);
        }

        // Journaling follows the enforced classification.
        kind = enforcement.Classification!.Kind;
        journaled = kind is "write" or "destructive";

        if (!string.IsNullOrWhiteSpace(parameters.Instance))
        {
            // Ownership is checked only when an instance handle is given; static-style invokes
            // skip it.
            EnsureHandleOwnership(parameters.Instance!, parameters.ThreadId);
        }

        var runtime = RequireRuntime();
        string? arguments = parameters.Args?.GetRawText();
        // Last cancellation check before the journal reservation, so a cancelled request leaves no
        // in_progress row.
        cancellationToken.ThrowIfCancellationRequested();

        if (journaled)
        {
            // Exactly one caller owns execution of a requestId. Others observe
            // the recorded outcome instead of touching AutoCount at all.
            (JournalEntry Entry, bool Started) reservation;
            try
            {
                // BeginOnce both looks up and reserves. Started is true only for the caller that
                // created the in_progress row, so two concurrent requests with the same id cannot
                // both reach the SDK.
                reservation = _journal.BeginOnce(
                    parameters.RequestId, "invoke", parameters.TypeName, NowUnixMs());
            }
            catch (ArgumentException exception)
            {
                // BeginOnce signals bad input with ArgumentException, which is returned as
                // INVALID_ARGUMENT instead of falling into the generic error path.
                return Error(request.Id, RuntimeErrors.Build("INVALID_ARGUMENT", exception.Message));
            }

            if (!reservation.Started)
            {
                _logger.Info(
                    $"Duplicate request '{parameters.RequestId}' served from the journal " +
                    $"({reservation.Entry.Status}).");
                // The losing caller gets the recorded outcome. A succeeded row may still produce
                // an error when a delivery error was journaled with it; see CachedSuccess.
                return reservation.Entry.Status switch
                {
                    "succeeded" => CachedSuccess(
                        request.Id, reservation.Entry.ResultJson, reservation.Entry.ErrorJson),
                    "failed" => CachedFailure(request.Id, reservation.Entry.ErrorJson),
                    "in_progress" => Error(
                        request.Id,
                        RuntimeErrors.Build("IN_PROGRESS", "Request '" + parameters.RequestId + "' is still running.")),
                    _ => Error(
                        request.Id,
                        RuntimeErrors.Build("INTERNAL", "The request journal entry has an unknown status.")),
                };
            }

            _logger.Debug(
                $"Journaled {parameters.TypeName}.{parameters.Method} as in_progress " +
                $"('{parameters.RequestId}').");
        }

        AutoCountInvokeResult raw;
        try
        {
            // _sessionId is used with the null-forgiving operator because RequireRuntime above
            // rejected a null session.
            raw = await runtime
                .InvokeAsync(
                    _sessionId!,
                    parameters.Instance,
                    parameters.TypeName,
                    parameters.Method,
                    arguments,
                    cancellationToken)
                .ConfigureAwait(false);
        }
        catch (Exception exception) when (journaled && IsAmbiguousWriteFailure(exception))
        {
            // DEADLINE_EXCEEDED, UNAVAILABLE or cancellation means the SDK call
            // may have committed. The journal row is left in_progress: a
            // retried requestId must observe the outcome rather than run the
            // write a second time later.
            _logger.Warn(
                $"Journaled {parameters.TypeName}.{parameters.Method} had an ambiguous " +
                "outcome; it is left in_progress.",
                exception);
            // Returns UNKNOWN_OUTCOME with Retryable false instead of recording a failure. Later
            // requests with this requestId get IN_PROGRESS from the journal.
            return Error(request.Id, UnknownOutcomeError(parameters));
        }
        catch (Exception exception)
        {
            // Reached for non-journaled calls with any failure, and for journaled calls whose
            // failure is not ambiguous. Only the latter are recorded as failed.
            var error = RuntimeErrors.Map(exception);
            if (journaled)
            {
                RecordFailed(parameters.RequestId, error);
            }

            _logger.Error(
                $"AutoCount call {parameters.TypeName}.{parameters.Method} failed: {error.Code}",
                exception is SdkRuntimeException or AutoCountRuntimeException ? null : exception);
            return Error(request.Id, error);
        }

        // Record handle ownership.
        if (!string.IsNullOrEmpty(raw.Handle) && !string.IsNullOrWhiteSpace(parameters.ThreadId))
        {
            // Ownership is recorded only when the caller supplied a thread id. A handle returned
            // to a caller without one has no owner entry, so later ownership checks reject it as
            // NOT_FOUND.
            _handleOwners[raw.Handle] = parameters.ThreadId!;
        }

        try
        {
            // Delivery runs after the SDK call succeeded. For a journaled call a delivery problem
            // is recorded as success with a delivery error, not as a failure, because the change
            // itself committed.
            var (result, deliveryError) = await BuildInvokeResultAsync(
                    parameters, raw, journaled, cancellationToken)
                .ConfigureAwait(false);
            if (journaled)
            {
                // The stored row keeps the result as actually delivered. When the artifact upload
                // failed, ResultJson is already null and the delivery error is stored next to it.
                RecordSucceeded(parameters.RequestId, result, deliveryError);
            }

            return deliveryError is null
                ? Success(request.Id, result)
                : Error(request.Id, deliveryError);
        }
        catch (Exception exception)
        {
            var error = RuntimeErrors.Map(exception);
            _logger.Error(
                $"Could not deliver the result for {parameters.TypeName}.{parameters.Method}.",
                exception);
            if (journaled)
            {
                // Only the handle and type are kept; the JSON body is dropped, because this path
                // is reached when building or delivering the result threw.
                var minimal = new InvokeResult
                {
                    ResultHandle = string.IsNullOrWhiteSpace(raw.Handle) ? null : raw.Handle,
                    ResultType = string.IsNullOrWhiteSpace(raw.Type) ? null : raw.Type,
                };
                // Non-retryable, so the caller is told the change was saved and is not invited to
                // run it again.
                var deliveryError = WriteDeliveryError();
                RecordSucceeded(parameters.RequestId, minimal, deliveryError);
                return Error(request.Id, deliveryError);
            }

            // A non-journaled call has no committed change to protect, so the mapped error is
            // returned directly.
            return Error(request.Id, error);
        }
    }

    /// <summary>
    /// Creates an object and registers its handle to the caller's thread id, as invoke does. The
    /// call is not journaled.
    /// </summary>
    private ResponseMessage HandleNew(RequestMessage request)
    {
        var parameters = ParseParams<NewParams>(request);
        Require(parameters.RequestId, "requestId");
        Require(parameters.TypeName, "typeName");

        // Constructing an object is checked against the type's Create policy.
        var creation = AutoCountPolicy.Classify(parameters.TypeName, "Create", false);
        // Only a "blocked" Create classification rejects construction here; any other kind goes
        // ahead without checking approval or the read-only state.
        if (creation.Kind == "blocked")
        {
            return Error(request.Id, RuntimeErrors.Build("PERMISSION_DENIED", creation.Reason!));
        }

        var arguments = parameters.Args?.GetRawText();
        // Any SDK failure propagates to HandleAsync, which maps it into an error response.
        var created = RequireRuntime().New(_sessionId!, parameters.TypeName, arguments);
        if (!string.IsNullOrEmpty(created.Handle) && !string.IsNullOrWhiteSpace(parameters.ThreadId))
        {
            _handleOwners[created.Handle] = parameters.ThreadId!;
        }

        return Success(request.Id, new NewResult { Handle = created.Handle, Type = created.Type });
    }

    private ResponseMessage HandleGetProperty(RequestMessage request)
    {
        var parameters = ParseParams<GetPropertyParams>(request);
        Require(parameters.Handle, "handle");
        Require(parameters.Name, "name");
        EnsureHandleOwnership(parameters.Handle!, parameters.ThreadId);

        var value = RequireRuntime().GetProperty(_sessionId!, parameters.Handle!, parameters.Name!);
        // A property that yields an object handle hands that handle to the same thread that owns
        // the parent handle.
        if (!string.IsNullOrEmpty(value.Handle) && !string.IsNullOrWhiteSpace(parameters.ThreadId))
        {
            _handleOwners[value.Handle] = parameters.ThreadId!;
        }

        return Success(
            request.Id,
            new GetPropertyResult
            {
                Found = value.Found,
                Json = TryParseElement(value.Json),
                Handle = string.IsNullOrWhiteSpace(value.Handle) ? null : value.Handle,
                Type = string.IsNullOrWhiteSpace(value.Type) ? null : value.Type,
            });
    }

    /// <summary>
    /// Checks, in order: required fields, ownership of the target handle, the handle's real type,
    /// write policy, then the optional value handle. Only then does it mutate the object.
    /// </summary>
    private ResponseMessage HandleSetProperty(RequestMessage request)
    {
        var parameters = ParseParams<SetPropertyParams>(request);
        Require(parameters.Handle, "handle");
        Require(parameters.Name, "name");
        EnsureHandleOwnership(parameters.Handle!, parameters.ThreadId);

        var runtime = RequireRuntime();

        // Mutating an object's property is a write, so it is gated by the same
        // policy as an invoked write method, against the handle's actual type.
        var objectType = runtime.TypeOf(parameters.Handle!);
        // A handle the map knows but the runtime cannot type is reported as NOT_FOUND.
        if (string.IsNullOrWhiteSpace(objectType))
        {
            return Error(request.Id, RuntimeErrors.Build("NOT_FOUND", "Unknown object handle."));
        }

        // Passes no approval, so a SetProperty that policy marks as needing approval cannot pass
        // here.
        var writeGate = PolicyEnforcer.Enforce(objectType!, "SetProperty", EffectiveReadOnly, null);
        if (!writeGate.Allowed)
        {
            return Error(request.Id, writeGate.Error!);
        }

        string? valueJson = parameters.Value.GetRawText();
        string? valueHandle = null;
        // A value shaped like {"$handle": "h1"} is sent as an object reference. If $handle is
        // present but not a string, the whole value is sent as plain JSON instead.
        if (parameters.Value.ValueKind == JsonValueKind.Object
            && parameters.Value.TryGetProperty("$handle", out var handleRef)
            && handleRef.ValueKind == JsonValueKind.String)
        {
            valueHandle = handleRef.GetString();
            if (string.IsNullOrWhiteSpace(valueHandle))
            {
                return Error(request.Id, RuntimeErrors.Build("INVALID_ARGUMENT", "setProperty value handle is empty."));
            }

            // The value handle must be owned by this thread too.
            EnsureHandleOwnership(valueHandle!, parameters.ThreadId);
            // Exactly one of valueJson or valueHandle reaches the runtime: the JSON is dropped
            // when a handle reference is used.
            valueJson = null;
        }

        runtime.SetProperty(_sessionId!, parameters.Handle!, parameters.Name!, valueJson, valueHandle);
        return Success(request.Id, new SetPropertyResult { Ok = true });
    }

    private ResponseMessage HandleGetProperties(RequestMessage request)
    {
        var parameters = ParseParams<GetPropertiesParams>(request);
        Require(parameters.Handle, "handle");
        EnsureHandleOwnership(parameters.Handle!, parameters.ThreadId);

        var raw = RequireRuntime().GetProperties(_sessionId!, parameters.Handle!);
        // Unparseable or blank property JSON is thrown as INTERNAL; HandleAsync turns it into an
        // error response.
        var element = TryParseElement(raw)
            ?? throw new AutoCountRuntimeException(
                RuntimeErrors.Build("INTERNAL", "AutoCount returned malformed property JSON."));
        return Success(request.Id, new GetPropertiesResult { Json = element });
    }

    private ResponseMessage HandleRelease(RequestMessage request)
    {
        var parameters = ParseParams<ReleaseParams>(request);
        Require(parameters.Handle, "handle");
        EnsureHandleOwnership(parameters.Handle!, parameters.ThreadId);

        var released = RequireRuntime().Release(_sessionId!, parameters.Handle!);
        // The ownership entry is removed only when the runtime reports the release; on false the
        // handle stays registered.
        if (released)
        {
            _handleOwners.TryRemove(parameters.Handle!, out _);
        }

        return Success(request.Id, new ReleaseResult { Released = released });
    }

    private ResponseMessage HandleReleaseThread(RequestMessage request)
    {
        var parameters = ParseParams<ReleaseThreadParams>(request);
        Require(parameters.ThreadId, "threadId");

        var runtime = RequireRuntime();
        // The matching handles are copied to a list first, so the loop below can remove entries
        // from the concurrent map while it runs.
        var owned = _handleOwners
            .Where(pair => string.Equals(pair.Value, parameters.ThreadId, StringComparison.Ordinal))
            .Select(pair => pair.Key)
            .ToList();

        foreach (var handle in owned)
        {
            try
            {
                runtime.Release(_sessionId!, handle);
            }
            catch (Exception exception)
            {
                // Best effort: the thread is already going away. The map entry
                // is dropped regardless so the local map cannot grow unbounded.
                _logger.Warn(
                    "Releasing a thread handle failed; dropping it from the local map.",
                    exception);
            }
            finally
            {
                _handleOwners.TryRemove(handle, out _);
            }
        }

        // Released is true when the thread owned any handles, even if some runtime releases failed
        // and were only logged.
        return Success(request.Id, new ReleaseThreadResult { Released = owned.Count > 0 });
    }

    /// <summary>
    /// Reads the journal directly, with no runtime or session check, so status can be queried while
    /// logged out. The journaled type name is not compared here.
    /// </summary>
    private ResponseMessage HandleGetRequestStatus(RequestMessage request)
    {
        var parameters = ParseParams<GetRequestStatusParams>(request);
        Require(parameters.RequestId, "requestId");

        var entry = _journal.Get(parameters.RequestId!);
        if (entry is null)
        {
            // No row means the requestId was never journaled or has been pruned; both are reported
            // as "unknown".
            return Success(request.Id, new GetRequestStatusResult { Status = "unknown" });
        }

        return entry.Status switch
        {
            "succeeded" => Success(request.Id, new GetRequestStatusResult
            {
                Status = "succeeded",
                Result = TryParseElement(entry.ResultJson),
                Error = TryParseError(entry.ErrorJson),
            }),
            "failed" => Success(request.Id, new GetRequestStatusResult
            {
                Status = "failed",
                Error = TryParseError(entry.ErrorJson),
            }),
            _ => Success(request.Id, new GetRequestStatusResult { Status = "in_progress" }),
        };
    }

    // ---- Result delivery ------------------------------------------------

    private async Task<(InvokeResult Result, ProtocolError? DeliveryError)> BuildInvokeResultAsync(
        InvokeParams parameters,
        AutoCountInvokeResult raw,
        bool journaled,
        CancellationToken cancellationToken)
    {
        // Starts with the raw JSON inline. The steps below may add a preview, or swap the JSON for
        // an artifact reference.
        var result = new InvokeResult
        {
            ResultJson = raw.Json,
            ResultHandle = string.IsNullOrWhiteSpace(raw.Handle) ? null : raw.Handle,
            ResultType = string.IsNullOrWhiteSpace(raw.Type) ? null : raw.Type,
        };

        // Blank or non-JSON results skip the preview and the upload entirely and are returned
        // inline, whatever their size.
        if (string.IsNullOrWhiteSpace(raw.Json))
        {
            return (result, null);
        }

        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(raw.Json!);
        }
        catch (JsonException)
        {
            return (result, null);
        }

        // The document is disposed when this block ends, which is why preview rows are cloned.
        using (document)
        {
        var root = document.RootElement;
        var previewRows = PreviewRows;
        var preview = new List<JsonElement>();
        var columns = new List<string>();
        var seenColumns = new HashSet<string>(StringComparer.Ordinal);
        var totalRows = 0;
        // Stays true only if the root is an array whose items are all objects. An empty array
        // counts: it gives zero rows, no columns and Truncated false.
        var allObjects = root.ValueKind == JsonValueKind.Array;
        if (allObjects)
        {
            foreach (var item in root.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                {
                    // The scan stops at the first non-object item, leaving totalRows and the
                    // preview partial; they are unused because no preview is attached when
                    // allObjects is false.
                    allObjects = false;
                    break;
                }

                totalRows++;
                if (preview.Count < previewRows)
                {
                    // Clone detaches the element from the document, which is disposed at the end
                    // of this block.
                    preview.Add(item.Clone());
                }

                foreach (var property in item.EnumerateObject())
                {
                    // Columns are the union of property names across all rows, in first-seen
                    // order. Rows [{a,b},{b,c}] give columns a, b, c.
                    if (seenColumns.Add(property.Name))
                    {
                        columns.Add(property.Name);
                    }
                }
            }
        }

        if (allObjects)
        {
            // Truncated compares the full row count with the preview size: 25 rows with
            // PreviewRows 10 gives 10 preview rows, TotalRows 25 and Truncated true.
            result = result with
            {
                Preview = ToElement(
                    new ResultPreview(columns, preview, totalRows, totalRows > previewRows)),
            };
        }

        // The size test uses UTF-8 bytes, not characters, so non-ASCII text reaches the threshold
        // sooner. A result exactly at the threshold stays inline.
        var bytes = Encoding.UTF8.GetByteCount(raw.Json!);
        if (bytes <= ArtifactThresholdBytes || _artifactUploader is null)
        {
            return (result, null);
        }

        // Rows counted for the artifact: totalRows for an all-object array, the array length for a
        // mixed array such as [1, {}], and 1 for a non-array root.
        var rowCount = allObjects
            ? totalRows
            : root.ValueKind == JsonValueKind.Array ? root.GetArrayLength() : 1;

        // CSV is a generated convenience representation of the same rows and
        // is only derived when every row is a JSON object.
        var csv = allObjects ? CsvWriter.FromJsonArray(raw.Json!) : null;
        // "both" means the upload carries JSON and CSV; a non-object result uploads JSON only.
        var format = csv is null ? "json" : "both";

        try
        {
            var uploaded = await _artifactUploader
                .UploadAsync(
                    new ArtifactUploadRequest
                    {
                        RequestId = parameters.RequestId,
                        ThreadId = parameters.ThreadId ?? "",
                        TypeName = parameters.TypeName,
                        Method = parameters.Method,
                        RowCount = rowCount,
                        Json = raw.Json,
                        Csv = csv,
                    },
                    _config.VelmeVexBaseUrl,
                    DeviceToken ?? "",
                    _config.ConnectorId,
                    cancellationToken)
                .ConfigureAwait(false);

            var artifact = new ArtifactReference
            {
                ArtifactId = uploaded.ArtifactId,
                ExpiresAt = uploaded.ExpiresAt,
                RowCount = rowCount,
                Format = format,
            };
            // After a successful upload the inline JSON is removed; any preview computed above
            // stays in the result.
            result = result with { ResultJson = null, Artifact = artifact };
            // The artifact event is sent only after a successful upload, and its failures are
            // swallowed in NotifyArtifactAsync, so they cannot fail the request.
            await NotifyArtifactAsync(
                    new EventArtifactMessage
                    {
                        RequestId = parameters.RequestId,
                        ArtifactId = artifact.ArtifactId,
                        ExpiresAt = artifact.ExpiresAt,
                        RowCount = artifact.RowCount,
                        Format = artifact.Format,
                    },
                    cancellationToken)
                .ConfigureAwait(false);
            return (result, null);
        }
        catch (Exception exception)
        {
            _logger.Error($"Artifact upload failed for request '{parameters.RequestId}'.", exception);
            if (journaled)
            {
                // The change already succeeded and its outcome is journaled, so
                // it must never be retried by the caller. The full result is
                // dropped and the failed delivery is reported separately.
                result = result with { ResultJson = null };
                return (result, WriteDeliveryError());
            }

            // Non-journaled fallback: with the default 4 MiB cap, a 3 MiB result whose upload
            // failed is still returned inline, while a 5 MiB one gets an UNAVAILABLE error with no
            // JSON.
            if (bytes <= _maxInlineResultBytes)
            {
                _logger.Warn(
                    $"Returning request '{parameters.RequestId}' inline because the result is below the fallback cap.");
                return (result, null);
            }

            result = result with { ResultJson = null };
            return (
                result,
                RuntimeErrors.Build(
                        "UNAVAILABLE",
                        "The AutoCount result was too large to return and could not be uploaded.",
                        "The result was too large to send back, and the upload failed. Try a narrower query."));
        }
        }
    }

    /// <summary>
    /// The delegate is read once into a local so a concurrent reassignment cannot change it between
    /// the null check and the call.
    /// </summary>
    private async Task NotifyArtifactAsync(EventArtifactMessage message, CancellationToken cancellationToken)
    {
        var uploaded = ArtifactUploaded;
        if (uploaded is null)
        {
            return;
        }

        try
        {
            await uploaded(message, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _logger.Warn(
                $"Could not emit the artifact event for request '{message.RequestId}'.", exception);
        }
    }

    /// <summary>
    /// Used both when a journaled upload fails and when building the journaled result throws. It is
    /// also stored in the journal, so retries of the same requestId see the same error.
    /// </summary>
    private static ProtocolError WriteDeliveryError() => new()
    {
        Code = "INTERNAL",
        Message = "The AutoCount change succeeded, but the full result could not be uploaded as an artifact.",
        UserMessage = "Your change was saved, but the full result could not be delivered. Check AutoCount before retrying.",
        Retryable = false,
    };

    // Periodic maintenance so the journal stays bounded. Completed rows older
    // than the retention window are removed. A failure is logged and never
    // thrown.
    public readonly static TimeSpan JournalRetention = TimeSpan.FromDays(30);

    /// <summary>
    /// Public so it can also be called on a schedule; LoginAsync calls it too. The journal decides
    /// which rows are old enough and completed, and the count it removes is returned.
    /// </summary>
    public int PruneJournal()
    {
        try
        {
            // The cutoff is now minus 30 days, that is 2,592,000,000 ms earlier than the current
            // Unix time in milliseconds.
            var threshold = NowUnixMs() - (long)JournalRetention.TotalMilliseconds;
            var removed = _journal.Prune(threshold);
            if (removed > 0)
            {
                _logger.Info(
                    $"Pruned {removed} completed journal row(s) older than 30 days.");
            }

            return removed;
        }
        catch (Exception exception)
        {
            _logger.Warn("Could not prune the request journal.", exception);
            // Returns 0 on failure, so a caller cannot tell a failed prune from one that found
            // nothing.
            return 0;
        }
    }

    // ---- Journal integration --------------------------------------------

    // Failures that mean the SDK call may have committed already: a deadline
    // that expired, a cancelled call or an unavailable connection, and a
    // cancelled token for a client that gave up mid-call.
    private static bool IsAmbiguousWriteFailure(Exception exception)
    {
        // Any OperationCanceledException counts, whichever token caused it. Other SDK or runtime
        // codes, and all other exception types, count as a definite failure and get a failed
        // journal row.
        return exception switch
        {
            OperationCanceledException => true,
            SdkRuntimeException sdk => sdk.Code is SdkErrorCode.DeadlineExceeded
                or SdkErrorCode.Cancelled
                or SdkErrorCode.Unavailable,
            AutoCountRuntimeException runtime => runtime.Error.Code
                is "DEADLINE_EXCEEDED" or "UNAVAILABLE",
            _ => false,
        };
    }

    /// <summary>
    /// Returns null to let the invoke go ahead; any non-null value is the final response. A
    /// requestId already journaled for another type name is rejected instead of being served.
    /// </summary>
    private ResponseMessage? TryCachedJournalResponse(string envelopeId, string requestId, string typeName)
    {
        var entry = _journal.Get(requestId);
        if (entry is null)
        {
            return null;
        }

        if (!string.Equals(entry.TypeName, typeName, StringComparison.Ordinal))
        {
            return Error(
                envelopeId,
                RuntimeErrors.Build(
                    "INVALID_ARGUMENT",
                    $"Request '{requestId}' is already journaled for a different type."));
        }

        return entry.Status switch
        {
            "succeeded" => CachedSuccess(envelopeId, entry.ResultJson, entry.ErrorJson),
            "failed" => CachedFailure(envelopeId, entry.ErrorJson),
            "in_progress" => Error(
                envelopeId,
                RuntimeErrors.Build("IN_PROGRESS", "Request '" + requestId + "' is still running.")),
            _ => null,
        };
    }

    /// <summary>
    /// Not retryable because the write may have committed; the user message comes from the shared
    /// table for this code.
    /// </summary>
    private static ProtocolError UnknownOutcomeError(InvokeParams parameters) => new()
    {
        Code = "UNKNOWN_OUTCOME",
        Message = $"The {parameters.TypeName}.{parameters.Method} change was cancelled or the " +
            "connection dropped while it was running; its outcome is unknown.",
        UserMessage = ErrorUserMessages.For("UNKNOWN_OUTCOME"),
        Retryable = false,
    };

    /// <summary>
    /// A journal write failure is only logged. The row can then stay in_progress, and later retries
    /// of this requestId get IN_PROGRESS.
    /// </summary>
    private void RecordSucceeded(string requestId, InvokeResult result, ProtocolError? deliveryError = null)
    {
        try
        {
            _journal.Succeed(
                requestId,
                Serialize(result),
                deliveryError is null ? null : Serialize(deliveryError),
                NowUnixMs());
            _logger.Debug($"Journaled request '{requestId}' as succeeded.");
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not record journal success for request '{requestId}'.", exception);
        }
    }

    /// <summary>
    /// Like RecordSucceeded, a storage failure is logged and swallowed so the caller still receives
    /// the original error.
    /// </summary>
    private void RecordFailed(string requestId, ProtocolError error)
    {
        try
        {
            _journal.Fail(requestId, Serialize(error), NowUnixMs());
            _logger.Debug($"Journaled request '{requestId}' as failed ({error.Code}).");
        }
        catch (Exception exception)
        {
            _logger.Error($"Could not record journal failure for request '{requestId}'.", exception);
        }
    }

    /// <summary>
    /// A stored delivery error takes precedence over the stored result. The result must parse to a
    /// JSON object, or INTERNAL is returned.
    /// </summary>
    private static ResponseMessage CachedSuccess(string id, string? resultJson, string? errorJson)
    {
        var cachedError = TryParseError(errorJson);
        if (cachedError is not null)
        {
            return Error(id, cachedError);
        }

        var element = TryParseElement(resultJson);
        if (element is null || element.Value.ValueKind != JsonValueKind.Object)
        {
            return Error(id, RuntimeErrors.Build("INTERNAL", "The journal has no usable cached result for this request."));
        }

        return new ResponseMessage { Id = id, Ok = true, Result = element };
    }

    /// <summary>
    /// Unreadable or missing error JSON becomes a generic INTERNAL error rather than a success.
    /// </summary>
    private static ResponseMessage CachedFailure(string id, string? errorJson) =>
        Error(id, TryParseError(errorJson) ?? RuntimeErrors.Build("INTERNAL", "The journal has no usable cached error for this request."));

    // ---- Response helpers and validation ---------------------------------

    private static T ParseParams<T>(RequestMessage request)
        where T : class
    {
        // A missing, array or scalar params value is rejected here before deserialization is
        // attempted.
        if (request.Params.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidParamsException("'" + request.Method + "' params must be a JSON object.");
        }

        try
        {
            // A JSON null deserializing to null, malformed JSON and unsupported types all become
            // InvalidParamsException, which HandleAsync reports as INVALID_ARGUMENT.
            return request.Params.Deserialize<T>(ProtocolJson.Options)
                ?? throw new InvalidParamsException("'" + request.Method + "' params could not be read.");
        }
        catch (JsonException exception)
        {
            throw new InvalidParamsException("'" + request.Method + "' params are invalid: " + exception.Message, exception);
        }
        catch (NotSupportedException exception)
        {
            throw new InvalidParamsException("'" + request.Method + "' params are not supported.", exception);
        }
    }

    private static void Require(string? value, string name)
    {
        // Whitespace-only values count as missing.
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new InvalidParamsException("'" + name + "' is required.");
        }
    }

    /// <summary>
    /// A null thread id is compared as an empty string. Owners are always recorded with non-blank
    /// ids, so a caller without a thread id cannot pass this check.
    /// </summary>
    private void EnsureHandleOwnership(string handle, string? threadId)
    {
        if (!_handleOwners.TryGetValue(handle, out var owner))
        {
            throw new AutoCountRuntimeException(RuntimeErrors.Build("NOT_FOUND", "Unknown object handle."));
        }

        // A handle owned by another thread yields the same NOT_FOUND error as an unknown handle.
        if (!string.Equals(owner, threadId ?? "", StringComparison.Ordinal))
        {
            throw new AutoCountRuntimeException(RuntimeErrors.Build("NOT_FOUND", "Unknown object handle."));
        }
    }

    private static ResponseMessage Success(string id, object result) =>
        new()
        {
            Id = id,
            Ok = true,
            Result = ToElement(result),
        };

    private static ResponseMessage Error(string id, ProtocolError error) =>
        new()
        {
            Id = id,
            Ok = false,
            Error = error,
        };

    /// <summary>
    /// Serializes with the runtime type of the value, so properties of derived types and anonymous
    /// objects are included.
    /// </summary>
    private static JsonElement ToElement(object value) =>
        JsonSerializer.SerializeToElement(value, value.GetType(), ProtocolJson.Options);

    private static string Serialize(object value) =>
        JsonSerializer.Serialize(value, value.GetType(), ProtocolJson.Options);

    // Parses already-produced JSON text back into a detached element.
    private static JsonElement? TryParseElement(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            using var document = JsonDocument.Parse(json!);
            // Clone is needed because the document, and any element still tied to it, is disposed
            // when the method returns.
            return document.RootElement.Clone();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// Returns null for blank or unparseable JSON; callers treat null as "no error recorded".
    /// </summary>
    private static ProtocolError? TryParseError(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
        {
            return null;
        }

        try
        {
            return JsonSerializer.Deserialize<ProtocolError>(json!, ProtocolJson.Options);
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static long NowUnixMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    public void Dispose()
    {
        // Only the first call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        IAutoCountRuntime? runtime;
        // Same lock as LoginAsync, so a login that finishes after this point sees _disposed set
        // and disposes its own runtime.
        lock (_lifecycleGate)
        {
            runtime = _runtime;
            _runtime = null;
            _sessionId = null;
            _lastPing = null;
            _handleOwners.Clear();
        }

        // The runtime is disposed without a prior SDK Logout, unlike LogoutAsync.
        runtime?.Dispose();
    }

    // Tabular preview of an array-of-objects result.
    private sealed record ResultPreview(
        IReadOnlyList<string> Columns,
        IReadOnlyList<JsonElement> Rows,
        int TotalRows,
        bool Truncated);

    // Thrown inside the dispatch boundary and turned into a structured
    // INVALID_ARGUMENT response. Never escapes HandleAsync.
    private sealed class InvalidParamsException : Exception
    {
        /// <summary>
        /// Built by ParseParams and Require; HandleAsync turns its message into the
        /// INVALID_ARGUMENT response text.
        /// </summary>
        public InvalidParamsException(string message)
            : base(message)
        {
        }

        public InvalidParamsException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
