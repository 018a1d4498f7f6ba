/*
 * Holds per-login state. An SdkSession wraps one AutoCount session and its DB setting, a table of
 * string handles mapped to live SDK objects, and one cached default instance per type for calls
 * that name no handle. Callers pass objects back by handle, and Resolve checks the stored object
 * against the expected type. A semaphore sized from maxConcurrency is exposed as Gate and is also
 * held while default instances are created. ReleaseSession runs once: it drops all handles and
 * instances, logs out and disposes the semaphore. Failures carry an SdkErrorCode through
 * SdkRuntimeException.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace AutoCountGrpc;

public sealed class SdkRuntimeException(SdkErrorCode code, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public SdkErrorCode Code { get; } = code;

    /// <summary>
    /// Passes an SdkRuntimeException through unchanged. Anything else becomes Internal, with the
    /// exception's type name prefixed to its message, e.g. "InvalidOperationException: " followed
    /// by the original text.
    /// </summary>
    public static SdkRuntimeException Wrap(Exception exception)
        => exception as SdkRuntimeException ?? new(SdkErrorCode.Internal, exception.GetType().Name + ": " + exception.Message, exception);
}

public sealed class SdkSession : IDisposable
{
    private readonly SemaphoreSlim _gate;
    /// <summary>
    /// Keys are compared ordinally, and Register issues lowercase 32-hex-digit GUIDs, so a handle
    /// echoed back in another case is not found.
    /// </summary>
    private readonly ConcurrentDictionary<string, HandleEntry> _handles = new(StringComparer.Ordinal);
    /// <summary>
    /// One default instance per requested type, used by ResolveTarget when no handle is given, and
    /// cleared on release.
    /// </summary>
    private readonly ConcurrentDictionary<Type, object> _autoInstances = new();
    /// <summary>
    /// Ticks are stored as a long so that Touch and LastUsedUtc can use Interlocked without taking
    /// a lock.
    /// </summary>
    private long _lastUsedTicks;
    /// <summary>
    /// Stays 0 until ReleaseSession first runs, then becomes 1.
    /// </summary>
    private int _released;

    internal SdkSession(object session, object dbSetting, string username, string accountBook, string serverName, int maxConcurrency)
    {
        Session = session;
        DBSetting = dbSetting;
        Username = username;
        AccountBook = accountBook;
        ServerName = serverName;
        CreatedUtc = DateTime.UtcNow;
        Interlocked.Exchange(ref _lastUsedTicks, CreatedUtc.Ticks);
        // Clamped so a zero or negative limit still admits one concurrent holder.
        _gate = new(Math.Max(1, maxConcurrency));
    }

    public object Session { get; }
    public object DBSetting { get; }
    public string Username { get; }
    public string AccountBook { get; }
    public string ServerName { get; }
    public DateTime CreatedUtc { get; }
    public DateTime LastUsedUtc => new(Interlocked.Read(ref _lastUsedTicks), DateTimeKind.Utc);
    public int HandleCount => _handles.Count;
    // Returns "" if the login user cannot be read from the AutoCount session.
    public string LoginUserId
    {
        get { try { return AutoCountSdk.GetLoginUserId(Session); } catch { return ""; } }
    }
    internal SemaphoreSlim Gate => _gate;
    internal IEnumerable<string> HandleKeys => _handles.Keys;

    internal void Touch() => Interlocked.Exchange(ref _lastUsedTicks, DateTime.UtcNow.Ticks);

    /// <summary>
    /// A non-blank handle must already be registered and hold a compatible type. A blank one
    /// selects the per-type default instance, created on first request.
    /// </summary>
    internal object ResolveTarget(Type type, string handle)
    {
        if (!string.IsNullOrWhiteSpace(handle)) return Resolve(handle, type);
        return _autoInstances.GetOrAdd(type, CreateAutoInstance);
    }

    /// <summary>
    /// Tries creation strategies in this order: a public parameterless constructor; a static Create
    /// returning the type whose parameters all pass IsServerSuppliedType, fewest parameters first;
    /// a public constructor with only such parameters, fewest first; then a parameterless static
    /// New, NewXxx or Create.
    /// </summary>
    internal object CreateAutoInstance(Type type)
    {
        // A semaphore slot is held for the whole creation, so building default instances counts
        // against the session's concurrency limit.
        _gate.Wait();
        try
        {
            if (!type.IsAbstract && !type.IsInterface)
            {
                var defaultConstructor = type.GetConstructor(Type.EmptyTypes);
                if (defaultConstructor is not null) return defaultConstructor.Invoke(null);
            }

            // FlattenHierarchy includes public static methods inherited from base classes, and
            // IsAssignableFrom lets a factory return a derived type.
            var serverConstructor = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(method => type.IsAssignableFrom(method.ReturnType))
                .Where(method => method.Name == "Create")
                .OrderBy(method => method.GetParameters().Length)
                .FirstOrDefault(method => method.GetParameters().All(parameter => SdkRuntime.IsServerSuppliedType(parameter.ParameterType)));
            if (serverConstructor is not null)
            {
                var arguments = serverConstructor.GetParameters()
                    .Select(parameter => SdkRuntime.ServerSuppliedValue(this, parameter.ParameterType))
                    .ToArray();
                return serverConstructor.Invoke(null, arguments)!;
            }

            if (!type.IsAbstract && !type.IsInterface)
            {
                var serverConstructorOnly = type.GetConstructors(BindingFlags.Public | BindingFlags.Instance)
                    .Where(constructor => constructor.GetParameters().Length > 0)
                    .Where(constructor => constructor.GetParameters().All(parameter => SdkRuntime.IsServerSuppliedType(parameter.ParameterType)))
                    .OrderBy(constructor => constructor.GetParameters().Length)
                    .FirstOrDefault();
                if (serverConstructorOnly is not null)
                {
                    var arguments = serverConstructorOnly.GetParameters()
                        .Select(parameter => SdkRuntime.ServerSuppliedValue(this, parameter.ParameterType))
                        .ToArray();
                    return serverConstructorOnly.Invoke(arguments);
                }
            }

            // OrderBy is stable, so the exact name New wins, and other candidates keep the order
            // reflection returned them in.
            var factory = type.GetMethods(BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy)
                .Where(method => type.IsAssignableFrom(method.ReturnType))
                .Where(method => method.GetParameters().Length == 0)
                .OrderBy(method => method.Name == "New" ? 0 : 1)
                .FirstOrDefault(method => method.Name.StartsWith("New", StringComparison.Ordinal) || method.Name == "Create");
            if (factory is not null) return factory.Invoke(null, null)!;

            throw new SdkRuntimeException(
                SdkErrorCode.FailedPrecondition,
                "No instance handle was supplied and " + type.FullName + " cannot be auto-created. Create one through a static Create/New method and pass its handle.");
        }
        catch (TargetInvocationException exception)
        {
            // Unwraps TargetInvocationException so the SDK's own exception supplies the message.
            // The SdkRuntimeException thrown above is not caught here and passes through
            // unchanged.
            throw Wrap(exception.InnerException ?? exception);
        }
        finally
        {
            _gate.Release();
        }
    }

    internal string Register(object? value)
    {
        // A null value maps to "", meaning no handle. Each non-null value gets a fresh id, so
        // registering the same object twice yields two independent handles.
        if (value is null) return "";
        var handle = Guid.NewGuid().ToString("N");
        _handles[handle] = new(value, value.GetType());
        return handle;
    }

    internal object Resolve(string handle, Type expected)
    {
        // NotFound covers unknown and already released handles. InvalidArgument is raised when the
        // object is not an instance of expected; subclasses and implementing types pass.
        if (!_handles.TryGetValue(handle, out var entry))
            throw new SdkRuntimeException(SdkErrorCode.NotFound, "Unknown object handle '" + handle + "'.");
        if (!expected.IsInstanceOfType(entry.Value))
            throw new SdkRuntimeException(SdkErrorCode.InvalidArgument, $"Handle '{handle}' is {entry.Value.GetType().FullName}, expected {expected.FullName}.");
        return entry.Value;
    }

    /// <summary>
    /// Returns false for an unknown handle. The object itself is only dropped from the table, not
    /// disposed.
    /// </summary>
    internal bool Release(string handle) => _handles.TryRemove(handle, out _);

    /// <summary>
    /// Returns "" for an unknown handle instead of throwing.
    /// </summary>
    internal string TypeOf(string handle)
        => _handles.TryGetValue(handle, out var entry) ? entry.Value.GetType().FullName ?? "" : "";

    private static SdkRuntimeException Wrap(Exception exception) => SdkRuntimeException.Wrap(exception);

    internal void ReleaseSession()
    {
        // The exchange lets only the first call proceed, so later calls from Dispose or elsewhere
        // return at once and logout and semaphore disposal happen once.
        if (Interlocked.Exchange(ref _released, 1) != 0) return;
        _handles.Clear();
        _autoInstances.Clear();
        // A logout error is written to stderr and does not stop the semaphore from being disposed.
        try { AutoCountSdk.Logout(Session); }
        catch (Exception exception)
        {
            Console.Error.WriteLine("AutoCount logout failed for '" + Username + "': " + exception.Message);
        }
        _gate.Dispose();
    }

    public void Dispose() => ReleaseSession();

    private sealed record HandleEntry(object Value, Type Type);
}
