using System.Runtime.CompilerServices;

namespace Synapse.Tests;

/// <summary>Points the SDK bridge at the AutoCount stand-in's build before any test touches it.</summary>
internal static class StandIn
{
    public const string Server = "localhost";
    public const string Book = "DEMO";
    public const string User = "ADMIN";
    public const string Password = "admin";

    [ModuleInitializer]
    internal static void PointAtStandIn()
    {
        if (!string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("AUTOCOUNT_DIR"))) return;
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Synapse.sln"))) dir = dir.Parent;
        if (dir is not null) Environment.SetEnvironmentVariable("AUTOCOUNT_DIR", Path.Combine(dir.FullName, "stubs", "AutoCount", "bin"));
    }
}
