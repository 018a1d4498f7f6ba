namespace Synapse.Tests;

/// <summary>The book and login that stubs/AutoCount/users.txt ships with (AUTOCOUNT_DIR points at its build).</summary>
internal static class StandIn
{
    public const string Server = "localhost";
    public const string Book = "DEMO";
    public const string User = "ADMIN";
    public const string Password = "admin";
}
