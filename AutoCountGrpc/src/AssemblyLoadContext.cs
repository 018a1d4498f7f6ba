using System.Reflection;

namespace System.Runtime.Loader;

/// <summary>
/// net48 has no AssemblyLoadContext: the default context over AppDomain.AssemblyResolve and
/// Assembly.LoadFrom, with only the members AutoCountSdk uses.
/// </summary>
internal sealed class AssemblyLoadContext
{
    public static AssemblyLoadContext Default { get; } = new();

    private AssemblyLoadContext()
        => AppDomain.CurrentDomain.AssemblyResolve += (_, args) => Resolving?.Invoke(this, new AssemblyName(args.Name));

    public event Func<AssemblyLoadContext, AssemblyName, Assembly?>? Resolving;

    public Assembly LoadFromAssemblyPath(string assemblyPath) => Assembly.LoadFrom(assemblyPath);
}
