/*
 * Exposes the AutoCount SDK by reflection to callers that deal only in strings and JSON. Login
 * opens SDK sessions kept under random ids, and every later call starts in RequireSession, which
 * rejects unknown ids and ends idle ones. Types are looked up in a catalog scanned once from the
 * loaded AutoCount assemblies. Bind and TryBind match JSON arguments to the first overload that
 * fits, and fill UserSession and DBSetting parameters from the session. SDK work runs behind the
 * session's Gate, and results come back as JSON for plain values or as handles registered in the
 * session for other objects.
 */
using System.Collections;
using System.Collections.Concurrent;
using System.Data;
using System.Reflection;
using System.Text.Json;
using AutoCountGrpc.Runtime;

namespace AutoCountGrpc;

/// <summary>
/// In-process bridge to the AutoCount SDK by reflection: sessions, the type catalog, invocation
/// and object handles. Every SDK failure leaves here as an SdkRuntimeException.
/// </summary>
public sealed class SdkRuntime : IDisposable
{
    /// <summary>
    /// Page size used when a caller passes a limit of zero or less.
    /// </summary>
    private const int DefaultLimit = 100;
    /// <summary>
    /// Shared by every JSON-to-argument conversion; JSON property names match .NET members
    /// regardless of case, so {"code":1} fills a property named Code.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    private readonly AutoCountOptions _options;
    private readonly int _maxConcurrency;
    private readonly int _maxSessions;
    private readonly TimeSpan _idleLimit;
    /// <summary>
    /// Live sessions keyed by the 32-character id that Login hands out; ordinal comparison makes
    /// ids case-sensitive.
    /// </summary>
    private readonly ConcurrentDictionary<string, SdkSession> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Built once in the constructor and never rebuilt, so AutoCount assemblies loaded afterwards
    /// stay out of every catalog query and type lookup.
    /// </summary>
    private readonly IReadOnlyList<CatalogType> _catalog;

    private SdkRuntime(AutoCountOptions options, int maxConcurrency, int maxSessions, int sessionIdleMinutes)
    {
        _options = options;
        _maxConcurrency = maxConcurrency;
        // A session cap of 0 or less becomes 1, and an idle limit below one minute becomes one
        // minute; maxConcurrency goes to each session unchanged.
        _maxSessions = Math.Max(1, maxSessions);
        _idleLimit = TimeSpan.FromMinutes(Math.Max(1, sessionIdleMinutes));
        _catalog = LoadCatalog();
    }

    public static SdkRuntime Create(AutoCountOptions options, int maxConcurrency, int maxSessions, int sessionIdleMinutes)
    {
        ArgumentNullException.ThrowIfNull(options);
        // The SDK types must resolve before the constructor runs, because LoadCatalog and every
        // later call depend on them.
        if (!AutoCountSdk.TryResolveRequiredTypes(out var error))
            throw new SdkRuntimeException(SdkErrorCode.FailedPrecondition, error + " " + AutoCountSdk.Diagnostic);
        // If user scripting can't be turned off, only a warning goes to standard error and startup
        // continues.
        if (options.SkipUserScripts && !AutoCountSdk.TryDisableUserScripting())
            Console.Error.WriteLine("AutoCount user scripting could not be turned off.");
        var runtime = new SdkRuntime(options, maxConcurrency, maxSessions, sessionIdleMinutes);
        // With LoginOnStartup a first session is opened here, and a failed login makes Create
        // throw instead of returning a runtime.
        if (options.LoginOnStartup) runtime.Login(options.Username, options.Password);
        return runtime;
    }

    public SdkLoginResult Login(string username, string password)
    {
        // Idle sessions are logged out first so they free their slots; e.g. with a cap of 2, one
        // live session and one idle one, the idle one ends and this login proceeds.
        ReleaseIdleSessions();
        if (_sessions.Count >= _maxSessions)
            throw new SdkRuntimeException(SdkErrorCode.ResourceExhausted, $"The AutoCount session limit ({_maxSessions}) is reached.");
        object session;
        // The catch below also receives the refusal thrown inside the try; FromSdk returns an
        // SdkRuntimeException unchanged, so the refusal keeps its AutocountError code.
        try
        {
            session = AutoCountSdk.CreateSession(AutoCountSdk.CreateDefaultSetting(_options.Server, _options.DbName));
            if (!AutoCountSdk.Login(session, username, password))
                throw new SdkRuntimeException(SdkErrorCode.AutocountError,
                    $"AutoCount refused the login of '{username}' to '{_options.DbName}' on '{_options.Server}'.");
        }
        catch (Exception exception)
        {
            throw FromSdk(exception);
        }

        var sdkSession = new SdkSession(session, AutoCountSdk.GetDBSetting(session), username, _options.DbName, _options.Server, _maxConcurrency);
        // A session is added to _sessions only after the SDK login succeeds; a failure above
        // leaves nothing registered.
        var id = Guid.NewGuid().ToString("N");
        _sessions[id] = sdkSession;
        return new SdkLoginResult(id, username, _options.DbName, _options.Server, AutoCountSdk.SdkVersion, sdkSession.LoginUserId);
    }

    public bool Logout(string sessionId)
    {
        // Blank and unknown ids give false; TryRemove lets only one caller release a given
        // session.
        if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.TryRemove(sessionId, out var session)) return false;
        session.ReleaseSession();
        return true;
    }

    public SdkPing Ping(string? sessionId)
    {
        // Ping goes through RequireSession, so an idle session is ended and rejected here instead
        // of being reported.
        var session = RequireSession(sessionId);
        bool loggedIn;
        try
        {
            // Any exception from the login check is read as logged out; Ok and LoggedIn then both
            // carry false.
            AutoCountSdk.CheckHasLogined(session.Session);
            loggedIn = true;
        }
        catch (Exception)
        {
            loggedIn = false;
        }

        return new SdkPing(loggedIn, session.AccountBook, session.ServerName, AutoCountSdk.SdkVersion, session.HandleCount,
            _catalog.Count, 1, loggedIn, session.Username, session.LoginUserId);
    }

    // ---- Catalog ---------------------------------------------------------

    public IEnumerable<SdkTypeSummary> ListTypes(string? query, int limit, int offset, out int total)
    {
        // total counts every match before paging, so callers can page through the full list; a
        // blank query matches every type.
        var matches = _catalog.Where(entry => Contains(entry.Type.FullName, query)).ToList();
        total = matches.Count;
        return Page(matches, limit, offset)
            .Select(entry => new SdkTypeSummary(entry.Type.FullName ?? entry.Type.Name, entry.Type.Assembly.GetName().Name ?? "", entry.Methods.Count))
            .ToList();
    }

    public SdkTypeDescription DescribeType(string typeName)
    {
        var entry = FindCatalogType(typeName);
        // An unknown name answers Found = false, but a short name shared by several types throws
        // InvalidArgument from FindCatalogType.
        if (entry is null) return new SdkTypeDescription(false, typeName, "", []);
        // IsAsync means the return type is Task or derives from it. IsRef is set only for ref
        // parameters, because out parameters are by-ref too. DefaultValue is empty when there is
        // no default, the text null for a null default, and otherwise the invariant-culture
        // string, e.g. 1.5 rather than 1,5.
        var methods = entry.Methods.Select(method => new SdkMethodSummary(
                method.Name,
                Signature(method),
                method.IsStatic,
                typeof(Task).IsAssignableFrom(method.ReturnType),
                FriendlyName(method.ReturnType),
                method.GetParameters().Select(parameter => new SdkParameterSummary(
                        parameter.Name ?? "",
                        FriendlyName(parameter.ParameterType),
                        parameter.IsOut,
                        parameter.ParameterType.IsByRef && !parameter.IsOut,
                        IsServerSuppliedType(Unref(parameter.ParameterType)),
                        parameter.IsOptional,
                        !parameter.HasDefaultValue ? "" : parameter.DefaultValue is null ? "null" : Convert.ToString(parameter.DefaultValue, System.Globalization.CultureInfo.InvariantCulture)))
                    .ToList()))
            .ToList();
        return new SdkTypeDescription(true, entry.Type.FullName ?? typeName, entry.Type.Assembly.GetName().Name ?? "", methods);
    }

    public IEnumerable<SdkMethodMatch> SearchMethods(string? query, int limit, int offset, out int total)
    {
        // Each overload is its own match, methods are matched by name only, and total is counted
        // before paging.
        var matches = _catalog
            .SelectMany(entry => entry.Methods.Where(method => Contains(method.Name, query))
                .Select(method => new SdkMethodMatch(entry.Type.FullName ?? entry.Type.Name, method.Name, Signature(method), method.IsStatic)))
            .ToList();
        total = matches.Count;
        return Page(matches, limit, offset).ToList();
    }

    // ---- Invocation and handles -----------------------------------------

    public async Task<SdkInvokeResult> InvokeGenericAsync(string sessionId, string? instance, string typeName, string method, string? argsJson, CancellationToken cancellationToken)
    {
        // Unlike the catalog, this lookup includes public methods declared on object and inherited
        // statics; overloads are tried fewest parameters first.
        var session = RequireSession(sessionId);
        var type = ResolveType(typeName);
        var candidates = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.FlattenHierarchy)
            .Where(candidate => candidate.Name == method && !candidate.IsGenericMethodDefinition)
            .OrderBy(candidate => candidate.GetParameters().Length)
            .ToList();
        if (candidates.Count == 0)
            throw new SdkRuntimeException(SdkErrorCode.NotFound, $"{type.FullName} has no public method '{method}'.");
        // Binding and target resolution happen before the gate is taken, so bad arguments or a bad
        // instance fail without queuing behind other calls.
        var (target, arguments) = Bind(session, candidates, ParseArgs(argsJson), type.FullName + "." + method);
        // Static methods get no instance; for an instance method a missing instance reaches
        // ResolveTarget as an empty string.
        var instanceObject = target.IsStatic ? null : session.ResolveTarget(type, instance ?? "");
        cancellationToken.ThrowIfCancellationRequested();

        // The wait for the gate honours cancellation; once the gate is taken, the continuation on
        // the work task releases it, not this method.
        await session.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        // The SDK call runs on the thread pool, and an async SDK method is awaited. For a Task<T>
        // the Result is read by reflection, and a plain Task gives null; e.g. a Task<int>
        // finishing with 5 yields 5, which is then sent as JSON.
        var work = Task.Run(async () =>
        {
            var value = target.Invoke(instanceObject, arguments);
            if (value is not Task task) return value;
            await task.ConfigureAwait(false);
            return target.ReturnType.IsGenericType ? target.ReturnType.GetProperty("Result")!.GetValue(task) : null;
        });
        // The gate is held until the SDK call itself ends, even when the caller stops waiting.
        _ = work.ContinueWith(_ =>
        {
            // If the gate has already been disposed, the release is skipped.
            try { session.Gate.Release(); }
            catch (ObjectDisposedException) { }
        }, TaskScheduler.Default);
        try
        {
            // WaitAsync stops only this wait: on cancellation the caller gets Cancelled through
            // FromSdk, while the SDK call keeps running until it ends.
            return ToInvokeResult(session, await work.WaitAsync(cancellationToken).ConfigureAwait(false));
        }
        catch (Exception exception)
        {
            throw FromSdk(exception);
        }
    }

    public SdkHandleResult New(string sessionId, string typeName, string? argsJson)
    {
        var session = RequireSession(sessionId);
        var type = ResolveType(typeName);
        var args = ParseArgs(argsJson);
        object value;
        // Missing or empty arguments (null, [] or {}) leave construction to the session's
        // CreateAutoInstance instead of binding a constructor.
        if (args is null)
        {
            value = session.CreateAutoInstance(type);
        }
        else
        {
            // Constructors are tried fewest parameters first, and the chosen one runs under the
            // session gate.
            var (constructor, arguments) = Bind(session, type.GetConstructors().OrderBy(c => c.GetParameters().Length).ToList(), args, type.FullName + " constructor");
            value = Locked(session, () => constructor.Invoke(arguments));
        }

        return new SdkHandleResult(session.Register(value), value.GetType().FullName ?? "");
    }

    public string TypeOf(string handle)
    {
        // Searches every session, not only one, and returns the first non-empty type name; an
        // unknown handle gives an empty string.
        foreach (var session in _sessions.Values)
            if (session.TypeOf(handle) is { Length: > 0 } type) return type;
        return "";
    }

    public SdkPropertyValue GetProperty(string sessionId, string handle, string name)
    {
        var session = RequireSession(sessionId);
        var target = session.Resolve(handle, typeof(object));
        var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        // A missing, write-only or indexed property gives Found = false instead of throwing,
        // unlike SetProperty.
        if (property is null || !property.CanRead || property.GetIndexParameters().Length > 0)
            return new SdkPropertyValue(false, "", "", "");
        // The getter runs under the session gate because it can call into the SDK; plain values
        // come back as JSON, other objects as a registered handle.
        var value = Locked(session, () => property.GetValue(target));
        var result = ToInvokeResult(session, value);
        return new SdkPropertyValue(true, result.Json, result.Handle, result.Type);
    }

    public void SetProperty(string sessionId, string handle, string name, string? json, string? valueHandle)
    {
        var session = RequireSession(sessionId);
        var target = session.Resolve(handle, typeof(object));
        var property = target.GetType().GetProperty(name, BindingFlags.Public | BindingFlags.Instance)
            ?? throw new SdkRuntimeException(SdkErrorCode.NotFound, $"{target.GetType().FullName} has no public property '{name}'.");
        if (!property.CanWrite)
            throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, $"{target.GetType().FullName}.{name} is read-only.");
        object? value;
        // A value handle wins over JSON when both are given, and it is resolved against the
        // property's type.
        if (!string.IsNullOrWhiteSpace(valueHandle))
        {
            value = session.Resolve(valueHandle!, property.PropertyType);
        }
        else
        {
            if (string.IsNullOrWhiteSpace(json))
                throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, "setProperty needs a JSON value or a value handle.");
            using var document = JsonDocument.Parse(json!);
            // The JSON may itself be {"$handle": ...}, which ToArgument also turns into a
            // registered object.
            value = ToArgument(session, document.RootElement, property.PropertyType);
        }

        // Setters can reach the SDK, so the assignment runs under the gate and its failures come
        // out through FromSdk like any SDK error.
        Locked<object?>(session, () =>
        {
            property.SetValue(target, value);
            return null;
        });
    }

    public string GetProperties(string sessionId, string handle)
    {
        var session = RequireSession(sessionId);
        var target = session.Resolve(handle, typeof(object));
        // Only readable, non-indexed properties of JSON-friendly types are read, all in one hold
        // of the gate; e.g. a string Code and a decimal Total are included, a DataTable property
        // is not.
        var values = Locked(session, () => target.GetType()
            .GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(property => property.CanRead && property.GetIndexParameters().Length == 0 && IsJsonValue(property.PropertyType))
            .ToDictionary(property => property.Name, property => property.GetValue(target)));
        // Serialization runs after the gate is released, on values already collected.
        return JsonSerializer.Serialize(values);
    }

    public bool Release(string sessionId, string handle) => RequireSession(sessionId).Release(handle);

    public void Dispose()
    {
        // Works from a snapshot of the ids, because Logout removes entries while the loop runs.
        foreach (var id in _sessions.Keys.ToList())
            Logout(id);
    }

    // ---- Server-supplied parameters -------------------------------------

    /// <summary>The session's UserSession and DBSetting are filled in by the server, never by the caller.</summary>
    internal static bool IsServerSuppliedType(Type type)
        => type.FullName is AutoCountSdk.UserSessionTypeName or AutoCountSdk.DBSettingTypeName;

    /// <summary>
    /// Any type that is not a UserSession by full name gets the DBSetting, so this is called only
    /// for types that IsServerSuppliedType accepts.
    /// </summary>
    internal static object ServerSuppliedValue(SdkSession session, Type type)
        => type.FullName == AutoCountSdk.UserSessionTypeName ? session.Session : session.DBSetting;

    // ---- Helpers ----------------------------------------------------------

    private SdkSession RequireSession(string? sessionId)
    {
        // Blank, unknown and already removed ids all give the same Unauthenticated error.
        if (string.IsNullOrWhiteSpace(sessionId) || !_sessions.TryGetValue(sessionId!, out var session))
            throw new SdkRuntimeException(SdkErrorCode.Unauthenticated, "Unknown or expired AutoCount session.");
        // An expired session is logged out and rejected before Touch runs.
        if (IsIdle(session))
        {
            Logout(sessionId!);
            throw new SdkRuntimeException(SdkErrorCode.Unauthenticated, "The AutoCount session expired after being idle.");
        }

        session.Touch();
        return session;
    }

    private void ReleaseIdleSessions()
    {
        // Iterates a copy because Logout removes entries from the dictionary.
        foreach (var pair in _sessions.ToList())
            if (IsIdle(pair.Value)) Logout(pair.Key);
    }

    /// <summary>
    /// Compares UTC clock time; e.g. with a 30-minute limit, a session last used 31 minutes ago is
    /// idle and one used exactly 30 minutes ago is not.
    /// </summary>
    private bool IsIdle(SdkSession session) => DateTime.UtcNow - session.LastUsedUtc > _idleLimit;

    private static IReadOnlyList<CatalogType> LoadCatalog()
    {
        var catalog = new List<CatalogType>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            var name = assembly.GetName().Name ?? "";
            // Only assemblies already loaded in the current AppDomain are scanned, and only those
            // named AutoCount or starting with AutoCount.
            if (name != "AutoCount" && !name.StartsWith("AutoCount.", StringComparison.Ordinal)) continue;
            Type?[] types;
            // When some types fail to load, the partial list from the exception is used; its
            // failed entries are null, which the check below skips.
            try { types = assembly.GetExportedTypes(); }
            catch (ReflectionTypeLoadException exception) { types = exception.Types; }
            foreach (var type in types)
            {
                // Delegate types are left out. Methods exclude accessors, event and operator
                // methods (IsSpecialName) and those declared on object, and are sorted by ordinal
                // name.
                if (type is null || !type.IsPublic || type.IsSubclassOf(typeof(Delegate))) continue;
                var methods = type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
                    .Where(method => !method.IsSpecialName && method.DeclaringType != typeof(object))
                    .OrderBy(method => method.Name, StringComparer.Ordinal)
                    .ToList();
                catalog.Add(new CatalogType(type, methods));
            }
        }

        // Ordinal order by full name keeps ListTypes paging stable from one call to the next.
        return catalog.OrderBy(entry => entry.Type.FullName, StringComparer.Ordinal).ToList();
    }

    private CatalogType? FindCatalogType(string typeName)
    {
        // An exact full name wins, and only then is the short name tried; e.g. Invoice finds
        // A.Invoice, but if B.Invoice also exists the lookup throws.
        var exact = _catalog.FirstOrDefault(entry => entry.Type.FullName == typeName);
        if (exact is not null) return exact;
        var byName = _catalog.Where(entry => entry.Type.Name == typeName).ToList();
        if (byName.Count > 1)
            throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, $"Type name '{typeName}' is ambiguous; use the full name.");
        return byName.FirstOrDefault();
    }

    private Type ResolveType(string typeName)
        => FindCatalogType(typeName)?.Type
           ?? throw new SdkRuntimeException(SdkErrorCode.NotFound, $"AutoCount type '{typeName}' was not found.");

    /// <summary>
    /// Case-insensitive substring match on the trimmed query; a null or blank query matches
    /// everything, and a null text counts as empty.
    /// </summary>
    private static bool Contains(string? text, string? query)
        => string.IsNullOrWhiteSpace(query) || (text ?? "").IndexOf(query!.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

    /// <summary>
    /// E.g. limit 0 and offset -5 give the first 100 items, and offset 20 with limit 10 gives items
    /// 20 to 29.
    /// </summary>
    private static IEnumerable<T> Page<T>(IEnumerable<T> items, int limit, int offset)
        => items.Skip(Math.Max(0, offset)).Take(limit > 0 ? limit : DefaultLimit);

    private static JsonElement? ParseArgs(string? argsJson)
    {
        // Null means no arguments; blank text, JSON null, an empty array and an empty object all
        // return it.
        if (string.IsNullOrWhiteSpace(argsJson)) return null;
        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(argsJson!);
            // Clone keeps the root usable after the document is disposed at the end of the using
            // block.
            root = document.RootElement.Clone();
        }
        catch (JsonException exception)
        {
            throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, "The arguments are not valid JSON: " + exception.Message, exception);
        }

        // Scalars are rejected: an array passes arguments by position and an object passes them by
        // parameter name.
        return root.ValueKind switch
        {
            JsonValueKind.Null => null,
            JsonValueKind.Array => root.GetArrayLength() == 0 ? null : root,
            JsonValueKind.Object => root.EnumerateObject().Any() ? root : null,
            _ => throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, "The arguments must be a JSON array (by position) or object (by name)."),
        };
    }

    /// <summary>Picks the first overload, fewest parameters first, that the arguments fill.</summary>
    private static (T Member, object?[] Arguments) Bind<T>(SdkSession session, IReadOnlyList<T> candidates, JsonElement? args, string what)
        where T : MethodBase
    {
        // Only the latest argument-conversion failure is kept, and it is thrown if no overload
        // binds; any other exception escapes at once.
        SdkRuntimeException? last = null;
        foreach (var candidate in candidates)
        {
            try
            {
                // TryBind returns null when the arguments don't fit this overload, and the next
                // one is tried.
                if (TryBind(session, candidate.GetParameters(), args) is { } bound) return (candidate, bound);
            }
            catch (Exception exception) when (exception is JsonException or NotSupportedException or InvalidOperationException or FormatException
                                                  || exception is SdkRuntimeException { Code: SdkErrorCode.InvalidArgument })
            {
                last = exception as SdkRuntimeException
                       ?? new SdkRuntimeException(SdkErrorCode.InvalidArgument, $"An argument for {what} could not be read: {exception.Message}", exception);
            }
        }

        throw last ?? new SdkRuntimeException(SdkErrorCode.InvalidArgument, $"No overload of {what} takes the given arguments.");
    }

    private static object?[]? TryBind(SdkSession session, ParameterInfo[] parameters, JsonElement? args)
    {
        // Argument names match parameter names regardless of case.
        var named = args is { ValueKind: JsonValueKind.Object } byName
            ? byName.EnumerateObject().ToDictionary(property => property.Name, property => property.Value, StringComparer.OrdinalIgnoreCase)
            : null;
        // With named arguments the positional list stays empty, and with no arguments both stay
        // empty.
        var positional = args is { ValueKind: JsonValueKind.Array } byPosition ? byPosition.EnumerateArray().ToList() : [];
        var values = new object?[parameters.Length];
        var used = 0;
        for (var i = 0; i < parameters.Length; i++)
        {
            var parameter = parameters[i];
            var type = Unref(parameter.ParameterType);
            // Server-supplied parameters are filled from the session and use up no caller
            // argument; e.g. for (UserSession s, string code) the array ["A"] binds code to A.
            if (IsServerSuppliedType(type))
            {
                values[i] = ServerSuppliedValue(session, type);
                continue;
            }

            JsonElement? element = null;
            if (named is not null)
            {
                if (named.TryGetValue(parameter.Name ?? "", out var value)) element = value;
            }
            else if (used < positional.Count)
            {
                element = positional[used];
            }

            // A missing argument is allowed only for out parameters, which get null, and for
            // optional ones, which get their default or Type.Missing; any other gap rejects the
            // overload.
            if (element is { } given)
            {
                values[i] = ToArgument(session, given, type);
                used++;
            }
            else if (parameter.IsOut) values[i] = null;
            else if (parameter.IsOptional) values[i] = parameter.HasDefaultValue ? parameter.DefaultValue : Type.Missing;
            else return null;
        }

        // Every caller argument must be used: [1, 2] against a one-parameter overload uses one of
        // two and is rejected, and so is a named key that matches no parameter.
        return used == (named?.Count ?? positional.Count) ? values : null;
    }

    /// <summary>{"$handle": "..."} passes a registered object; any other JSON is read as the parameter's type.</summary>
    private static object? ToArgument(SdkSession session, JsonElement element, Type type)
    {
        // Only a string $handle counts; an object whose $handle has any other kind is deserialized
        // like ordinary JSON.
        if (element.ValueKind == JsonValueKind.Object
            && element.TryGetProperty("$handle", out var handle)
            && handle.ValueKind == JsonValueKind.String)
            return session.Resolve(handle.GetString() ?? "", type);
        // A value the type can't take throws JsonException or NotSupportedException; inside Bind
        // that only rules out the current overload.
        return JsonSerializer.Deserialize(element.GetRawText(), type, JsonOptions);
    }

    private static SdkInvokeResult ToInvokeResult(SdkSession session, object? value)
    {
        // A null result is the JSON text null, with no handle.
        if (value is null) return new SdkInvokeResult("null", "", "");
        // A DataTable becomes an array of row objects keyed by column name, with DBNull cells
        // written as null; e.g. one row with Code A and an empty Qty gives
        // [{"Code":"A","Qty":null}].
        if (value is DataTable table)
        {
            var rows = table.Rows.Cast<DataRow>()
                .Select(row => table.Columns.Cast<DataColumn>().ToDictionary(
                    column => column.ColumnName,
                    column => row.IsNull(column) ? null : row[column]))
                .ToList();
            return new SdkInvokeResult(JsonSerializer.Serialize(rows), "", "");
        }

        // Serialized with its runtime type, so a List<int> held as object still comes out as a
        // JSON array.
        if (IsJsonValue(value.GetType())) return new SdkInvokeResult(JsonSerializer.Serialize(value, value.GetType()), "", "");
        // Anything else is registered in the session and travels as a handle plus its runtime type
        // name.
        return new SdkInvokeResult("", session.Register(value), value.GetType().FullName ?? "");
    }

    /// <summary>Plain values and collections of them travel as JSON; anything else stays behind a handle.</summary>
    private static bool IsJsonValue(Type type)
    {
        // A Nullable type is judged by its underlying type, so int? counts like int.
        type = Nullable.GetUnderlyingType(type) ?? type;
        if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime)
            || type == typeof(DateTimeOffset) || type == typeof(Guid) || type == typeof(TimeSpan))
            return true;
        // An array qualifies when its element type does, checked recursively: int[][] does,
        // object[] does not.
        if (type.IsArray) return IsJsonValue(type.GetElementType()!);
        // Other collections qualify through their IEnumerable<T> element type: List<string> does,
        // but Dictionary<string, int> does not, because KeyValuePair is not a JSON value.
        var enumerable = type.GetInterfaces().FirstOrDefault(i => i.IsGenericType && i.GetGenericTypeDefinition() == typeof(IEnumerable<>));
        return enumerable is not null && typeof(IEnumerable).IsAssignableFrom(type) && IsJsonValue(enumerable.GetGenericArguments()[0]);
    }

    private static T Locked<T>(SdkSession session, Func<T> call)
    {
        // Waits with no timeout or cancellation; the finally releases the gate whether the call
        // returns or throws.
        session.Gate.Wait();
        try
        {
            return call();
        }
        catch (Exception exception)
        {
            throw FromSdk(exception);
        }
        finally
        {
            session.Gate.Release();
        }
    }

    /// <summary>Unwraps reflection and task wrappers; what the SDK itself threw is an AutocountError.</summary>
    private static SdkRuntimeException FromSdk(Exception exception)
    {
        // Unwraps nested wrappers; e.g. a TargetInvocationException around an AggregateException
        // around an InvalidOperationException yields the InvalidOperationException's message.
        while (exception is TargetInvocationException or AggregateException && exception.InnerException is { } inner)
            exception = inner;
        // TaskCanceledException is an OperationCanceledException, so both become Cancelled; an
        // SdkRuntimeException passes through with its own code.
        return exception switch
        {
            SdkRuntimeException sdk => sdk,
            OperationCanceledException => new SdkRuntimeException(SdkErrorCode.Cancelled, "The AutoCount call was cancelled.", exception),
            _ => new SdkRuntimeException(SdkErrorCode.AutocountError, exception.Message, exception),
        };
    }

    /// <summary>
    /// Removes ref and out from a parameter type, e.g. Int32&amp; becomes Int32.
    /// </summary>
    private static Type Unref(Type type) => type.IsByRef ? type.GetElementType()! : type;

    /// <summary>
    /// E.g. bool Save(string code, out int count) is shown as Boolean Save(String code, Int32&amp;
    /// count).
    /// </summary>
    private static string Signature(MethodInfo method)
        => $"{FriendlyName(method.ReturnType)} {method.Name}({string.Join(", ", method.GetParameters().Select(p => FriendlyName(p.ParameterType) + " " + p.Name))})";

    private static string FriendlyName(Type type)
    {
        if (type.IsByRef) return FriendlyName(type.GetElementType()!) + "&";
        if (!type.IsGenericType) return type.Name;
        // The arity suffix is cut and type arguments are named recursively: Dictionary`2 of string
        // and int becomes Dictionary<String, Int32>. Names carry no namespace.
        var name = type.Name.Substring(0, type.Name.IndexOf('`') is var tick and >= 0 ? tick : type.Name.Length);
        return name + "<" + string.Join(", ", type.GetGenericArguments().Select(FriendlyName)) + ">";
    }

    /// <summary>
    /// One catalog entry: the type and its public methods, already filtered and sorted by
    /// LoadCatalog.
    /// </summary>
    private sealed record CatalogType(Type Type, IReadOnlyList<MethodInfo> Methods);
}
