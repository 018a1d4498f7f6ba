/*
 * Finds an AutoCount installation when the module loads and hooks the default load context so
 * dependent assemblies resolve from the app folder and then from that installation. It also
 * reaches the SDK types UserSession, DBSetting and ScriptManager only through reflection. Each
 * Type is resolved lazily and cached under one shared lock, and resolving any of them first loads
 * AutoCount.dll, reusing a copy already in the process. Missing files, types or members surface as
 * SdkRuntimeException with FailedPrecondition. A typical flow is CreateDefaultSetting,
 * CreateSession and Login, then GetDBSetting or WarmUp, and finally Logout.
 */
using System.Reflection;
using System.Runtime.Loader;

namespace AutoCountGrpc;

/// <summary>
/// Locates the AutoCount Accounting installation and resolves missing assemblies
/// from the application folder first, then from the installation folder.
/// </summary>
internal static class AutoCountInstallResolver
{
    /// <summary>
    /// Set once by Register before other code in the module runs. It is null when no folder holding
    /// AutoCount.dll was found, and then the resolver probes only the application folder.
    /// </summary>
    public static string? InstallDir;

    /// <summary>
    /// The runtime runs this when the module initializes, so the resolver is attached before any
    /// code touches an AutoCount type.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register()
    {
        InstallDir = Find();
        // Fires only for assemblies the default context could not load by itself, and returning
        // null lets that load fail as usual. For example, a request for assembly X checks X.dll
        // beside the app first and then X.dll in InstallDir.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            if (name.Name is null) return null;
            // Because the application folder is probed first, a copy shipped beside the app takes
            // priority over the installed one.
            var local = Path.Combine(AppContext.BaseDirectory, name.Name + ".dll");
            if (File.Exists(local)) return context.LoadFromAssemblyPath(local);
            if (InstallDir is null) return null;
            var installed = Path.Combine(InstallDir, name.Name + ".dll");
            return File.Exists(installed) ? context.LoadFromAssemblyPath(installed) : null;
        };
    }

    /// <summary>
    /// Checks AUTOCOUNT_DIR first and accepts it only if it contains AutoCount.dll. It then scans
    /// each subfolder of AutoCount under Program Files and then Program Files (x86), returning the
    /// first one holding AutoCount.dll in the order Directory.GetDirectories lists them, or null
    /// when none qualifies.
    /// </summary>
    private static string? Find()
    {
        var overridePath = Environment.GetEnvironmentVariable("AUTOCOUNT_DIR");
        if (!string.IsNullOrWhiteSpace(overridePath) && File.Exists(Path.Combine(overridePath, "AutoCount.dll")))
            return overridePath;
        foreach (var programFiles in new[] {
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86) })
        {
            // GetFolderPath returns an empty string when the special folder does not exist on this
            // system, so that entry is skipped.
            if (string.IsNullOrWhiteSpace(programFiles)) continue;
            var root = Path.Combine(programFiles, "AutoCount");
            if (!Directory.Exists(root)) continue;
            foreach (var directory in Directory.GetDirectories(root))
                if (File.Exists(Path.Combine(directory, "AutoCount.dll")))
                    return directory;
        }
        return null;
    }
}

/// <summary>
/// Connection and startup settings. The strings default to empty rather than null, and
/// SkipUserScripts and LoginOnStartup default to true.
/// </summary>
public sealed class AutoCountOptions
{
    public string Server { get; set; } = "";
    public string DbName { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public bool SkipUserScripts { get; set; } = true;
    public bool LoginOnStartup { get; set; } = true;
}

/// <summary>
/// Reflection-based access to the installed AutoCount SDK.
/// </summary>
public static class AutoCountSdk
{
    /// <summary>
    /// Full type names that RequireType looks up in AutoCount.dll, so every wrapper below binds to
    /// these names.
    /// </summary>
    public const string UserSessionTypeName = "AutoCount.Authentication.UserSession";
    public const string DBSettingTypeName = "AutoCount.Data.DBSetting";
    public const string ScriptManagerTypeName = "AutoCount.Scripting.ScriptManager";

    /// <summary>
    /// A single lock guards every cached field below, so concurrent first calls resolve the
    /// assembly and each type only once.
    /// </summary>
    private static readonly object Gate = new();
    private static Assembly? _autoCountAssembly;
    private static Type? _userSessionType;
    private static Type? _dbSettingType;
    private static Type? _scriptManagerType;
    private static string? _sdkVersion;
    private static bool _scriptingHookInstalled;

    /// <summary>
    /// Reflects the folder found at module initialization and is not re-read if AUTOCOUNT_DIR
    /// changes later.
    /// </summary>
    public static string? InstallDir => AutoCountInstallResolver.InstallDir;

    public static string SdkVersion
    {
        get
        {
            // Cached after the first read. ReadVersion never returns null and ??= replaces only
            // null, so an unreadable version stays "" for the rest of the process.
            lock (Gate) return _sdkVersion ??= ReadVersion();
        }
    }

    /// <summary>
    /// Resolves the required AutoCount types up front so a missing or
    /// incompatible SDK is reported clearly.
    /// </summary>
    public static bool TryResolveRequiredTypes(out string error)
    {
        // Touching the two properties forces the assembly load and type lookups. ScriptManager is
        // not checked here, so a missing scripting type does not fail this call.
        try
        {
            _ = UserSessionType;
            _ = DBSettingType;
            error = "";
            return true;
        }
        catch (Exception exception)
        {
            error = exception.Message;
            return false;
        }
    }

    /// <summary>
    /// One-line summary of the located AutoCount SDK.
    /// </summary>
    public static string Diagnostic
    {
        get
        {
            var dir = InstallDir;
            // When AutoCount is not already loaded, the version is read from the file's metadata
            // rather than by loading the assembly.
            var version = SdkVersion;
            // A blank install folder reports "not found" even if an AutoCount assembly was loaded
            // into the process from elsewhere.
            if (string.IsNullOrWhiteSpace(dir))
                return "AutoCount SDK: not found. Install AutoCount Accounting or set AUTOCOUNT_DIR to the folder that contains AutoCount.dll.";
            return string.IsNullOrWhiteSpace(version)
                ? "AutoCount SDK: " + dir + " (AutoCount.dll version unknown)"
                : "AutoCount SDK: " + version + " at " + dir;
        }
    }

    public static string? ReadAssemblyVersion(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
        // GetAssemblyName reads the manifest without loading the assembly. The result is "" when
        // the file carries no version, and null when the path is blank or missing or the file is
        // not a readable assembly.
        try { return AssemblyName.GetAssemblyName(path).Version?.ToString() ?? ""; }
        catch { return null; }
    }

    public static object CreateDefaultSetting(string server, string dbName)
    {
        // Binds the exact (string, string) static overload, so a same-named method with other
        // parameters is never picked.
        var factory = DBSettingType.GetMethod(
                "CreateAutoCountDefaultDBSetting",
                BindingFlags.Public | BindingFlags.Static,
                null,
                [typeof(string), typeof(string)],
                null)
            ?? throw Unavailable(
                "AutoCount.Data.DBSetting has no static CreateAutoCountDefaultDBSetting(string, string). This Synapse build may be incompatible with the installed AutoCount SDK.");
        // The method is static, so the target is null. The returned object is what CreateSession
        // expects as its setting.
        return factory.Invoke(null, [server, dbName])!;
    }

    public static object CreateSession(object setting)
    {
        // Looks only for a public constructor whose single parameter is exactly DBSetting. The
        // setting arrives as object, so a value of the wrong type fails inside Invoke.
        var constructor = UserSessionType.GetConstructor([DBSettingType]);
        return (constructor
                ?? throw Unavailable(
                    "AutoCount.Authentication.UserSession has no public constructor that accepts AutoCount.Data.DBSetting. This Synapse build may be incompatible with the installed AutoCount SDK."))
            .Invoke([setting]);
    }

    public static bool Login(object session, string username, string password)
    {
        var method = UserSessionType.GetMethod("Login", BindingFlags.Public | BindingFlags.Instance, null,
            [typeof(string), typeof(string)], null)
            ?? throw Unavailable("AutoCount.Authentication.UserSession has no Login(string, string) method. This Synapse build may be incompatible with the installed AutoCount SDK.");
        // A null or non-bool return counts as a failed login rather than an error. Exceptions
        // thrown by Login itself arrive wrapped in TargetInvocationException.
        return method.Invoke(session, [username, password]) is bool success && success;
    }

    public static void Logout(object session)
    {
        var method = UserSessionType.GetMethod("Logout", BindingFlags.Public | BindingFlags.Instance, null,
            Type.EmptyTypes, null)
            ?? throw Unavailable("AutoCount.Authentication.UserSession has no Logout() method. This Synapse build may be incompatible with the installed AutoCount SDK.");
        method.Invoke(session, null);
    }

    public static void CheckHasLogined(object session)
    {
        var method = UserSessionType.GetMethod("CheckHasLogined", BindingFlags.Public | BindingFlags.Instance, null,
            Type.EmptyTypes, null)
            ?? throw Unavailable("AutoCount.Authentication.UserSession has no CheckHasLogined() method. This Synapse build may be incompatible with the installed AutoCount SDK.");
        // Any return value is discarded, so this check reports only through an exception from the
        // SDK method.
        method.Invoke(session, null);
    }

    public static string GetLoginUserId(object session)
    {
        var property = UserSessionType.GetProperty("LoginUserID", BindingFlags.Public | BindingFlags.Instance);
        // Unlike the other wrappers, a missing property, a null value or a non-string value yields
        // "" instead of throwing.
        return property?.GetValue(session) as string ?? "";
    }

    public static object GetDBSetting(object session)
    {
        var property = UserSessionType.GetProperty("DBSetting", BindingFlags.Public | BindingFlags.Instance)
            ?? throw Unavailable("AutoCount.Authentication.UserSession has no public DBSetting property. This Synapse build may be incompatible with the installed AutoCount SDK.");
        // Throwing on null lets callers such as WarmUp use the result without their own null
        // check.
        return property.GetValue(session)
            ?? throw Unavailable("AutoCount.Authentication.UserSession.DBSetting returned null. The AutoCount session is not usable.");
    }

    public static void WarmUp(object session, string sql)
    {
        var setting = GetDBSetting(session);
        var settingType = setting.GetType();
        // Prefers GetDataTable(string, bool, object[]) and falls back to GetDataTable(string,
        // bool). If neither exists, the query is skipped silently, and the returned table is
        // discarded either way.
        var method = settingType.GetMethod("GetDataTable", BindingFlags.Public | BindingFlags.Instance, null,
            [typeof(string), typeof(bool), typeof(object[])], null)
            ?? settingType.GetMethod("GetDataTable", BindingFlags.Public | BindingFlags.Instance, null,
                [typeof(string), typeof(bool)], null);
        // Both shapes get false as the second argument, and the three-parameter form also gets an
        // empty parameter array.
        method?.Invoke(setting, method.GetParameters().Length == 3
            ? [sql, false, Array.Empty<object>()]
            : [sql, false]);
    }

    /// <summary>
    /// Disables AutoCount script execution by attaching a handler that always
    /// returns false to AutoCount's ScriptManager.OnCheckScriptingLicense.
    /// </summary>
    public static bool TryDisableUserScripting()
    {
        // The flag is checked under the lock, but the hook is attached outside it, and the flag is
        // set only after AddEventHandler succeeds.
        lock (Gate)
        {
            if (_scriptingHookInstalled) return true;
        }
        try
        {
            var evt = ScriptManagerType.GetEvent(
                "OnCheckScriptingLicense",
                BindingFlags.Public | BindingFlags.Static);
            // A missing event, handler method or compatible delegate returns false rather than
            // throwing, and so does any exception raised below.
            if (evt?.EventHandlerType is null) return false;
            var method = typeof(AutoCountSdk).GetMethod(
                nameof(NoUserScripts),
                BindingFlags.Static | BindingFlags.NonPublic);
            if (method is null) return false;
            // With throwOnBindFailure set to false, a signature mismatch between NoUserScripts and
            // the event's delegate type yields null instead of an exception.
            var handler = Delegate.CreateDelegate(evt.EventHandlerType, method, throwOnBindFailure: false);
            if (handler is null) return false;
            // Removing first keeps at most one copy of this handler on the event, because
            // delegates built from the same static method compare equal.
            evt.RemoveEventHandler(null, handler);
            evt.AddEventHandler(null, handler);
            lock (Gate) _scriptingHookInstalled = true;
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Its shape, no parameters and a bool result, must fit the event's delegate type, or the
    /// binding above yields null.
    /// </summary>
    private static bool NoUserScripts() => false;

    /// <summary>
    /// Each type getter resolves and caches its Type on first use. Monitor is reentrant, so
    /// LoadAutoCountAssembly can take Gate again while it is held here. A failed lookup throws and
    /// leaves the field null, so the next call retries.
    /// </summary>
    private static Type UserSessionType
    {
        get { lock (Gate) return _userSessionType ??= RequireType(UserSessionTypeName, "AutoCount user session"); }
    }

    private static Type DBSettingType
    {
        get { lock (Gate) return _dbSettingType ??= RequireType(DBSettingTypeName, "AutoCount database setting"); }
    }

    private static Type ScriptManagerType
    {
        get { lock (Gate) return _scriptManagerType ??= RequireType(ScriptManagerTypeName, "AutoCount scripting manager"); }
    }

    /// <summary>
    /// Distinguishes a type that exists but cannot be loaded, for example because a dependency is
    /// missing, from a type that is absent. Both cases throw FailedPrecondition and name the
    /// assembly location.
    /// </summary>
    private static Type RequireType(string fullName, string description)
    {
        var assembly = LoadAutoCountAssembly();
        try
        {
            if (assembly.GetType(fullName, throwOnError: false) is { } type) return type;
        }
        catch (Exception exception) when (exception is TypeLoadException or
            ReflectionTypeLoadException or FileNotFoundException or FileLoadException or BadImageFormatException)
        {
            throw Unavailable(
                $"AutoCount type '{fullName}' ({description}) could not be loaded from " +
                $"'{assembly.Location}'. Install a compatible AutoCount Accounting version " +
                $"or update Synapse. Details: {exception.Message}", exception);
        }

        throw Unavailable(
            $"AutoCount type '{fullName}' ({description}) was not found in " +
            $"'{assembly.Location}'. Install a compatible AutoCount Accounting version " +
            "or update Synapse.");
    }

    /// <summary>
    /// Checks in order the cached assembly, any AutoCount assembly already in the process, and only
    /// then AutoCount.dll under InstallDir. This way the method does not load a second copy when
    /// one is present.
    /// </summary>
    private static Assembly LoadAutoCountAssembly()
    {
        lock (Gate)
        {
            if (_autoCountAssembly is not null) return _autoCountAssembly;
            // Reuse AutoCount when it is already loaded in this process.
            if (FindLoadedAssembly() is { } loaded)
            {
                _autoCountAssembly = loaded;
                return loaded;
            }

            // Unlike the resolver, this path never looks for AutoCount.dll in the application
            // folder.
            var dir = InstallDir;
            if (string.IsNullOrWhiteSpace(dir))
                throw Unavailable("AutoCount is not installed or could not be located. Install AutoCount Accounting, or set AUTOCOUNT_DIR to the folder that contains AutoCount.dll.");
            var assemblyPath = Path.Combine(dir, "AutoCount.dll");
            if (!File.Exists(assemblyPath))
                throw Unavailable("AutoCount.dll was not found in '" + dir + "'. Set AUTOCOUNT_DIR to the installed AutoCount Accounting folder.");
            try
            {
                _autoCountAssembly = AssemblyLoadContext.Default.LoadFromAssemblyPath(assemblyPath);
                return _autoCountAssembly;
            }
            catch (Exception exception) when (exception is FileNotFoundException or FileLoadException or BadImageFormatException)
            {
                throw Unavailable(
                    $"AutoCount.dll could not be loaded from '{assemblyPath}'. Install a compatible " +
                    $"AutoCount Accounting version. Details: {exception.Message}", exception);
            }
        }
    }

    /// <summary>
    /// Matches the simple name case-insensitively, ignoring version and public key, and returns the
    /// first match that GetAssemblies reports.
    /// </summary>
    private static Assembly? FindLoadedAssembly()
    {
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            if (string.Equals(assembly.GetName().Name, "AutoCount", StringComparison.OrdinalIgnoreCase))
                return assembly;
        return null;
    }

    /// <summary>
    /// Prefers the version of an AutoCount assembly already in the process over the file under
    /// InstallDir. Returns "" rather than null when neither can be read.
    /// </summary>
    private static string ReadVersion()
    {
        var loadedVersion = FindLoadedAssembly()?.GetName().Version?.ToString();
        if (!string.IsNullOrWhiteSpace(loadedVersion)) return loadedVersion;
        var dir = InstallDir;
        return string.IsNullOrWhiteSpace(dir)
            ? ""
            : ReadAssemblyVersion(Path.Combine(dir, "AutoCount.dll")) ?? "";
    }

    /// <summary>
    /// Gives every installation or compatibility problem raised in this class the
    /// FailedPrecondition code.
    /// </summary>
    private static SdkRuntimeException Unavailable(string message, Exception? inner = null)
        => new(SdkErrorCode.FailedPrecondition, message, inner);
}
