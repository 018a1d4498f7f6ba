namespace Synapse.Core.Policy;

/// <summary>Kind is "read", "write", "destructive" or "blocked"; Reason says why.</summary>
public sealed record Classification(string Kind, string Reason);

/// <summary>
/// Classifies an AutoCount call plainly from its type and method names. Blocked surfaces come
/// first, then destructive, write and read verbs; a name that fits none counts as a write.
/// </summary>
public static class AutoCountPolicy
{
    public const int Version = 1;
    public const string ConfirmationWord = "DELETE";

    private static readonly string[] BlockedTypeParts = ["Authentication", "UserSession", "DBSetting", "Setting", "Scripting", "ScriptManager"];
    private static readonly string[] SqlMethodParts = ["Sql", "Execute", "GetDataTable", "GetDataSet", "GetScalar"];
    private static readonly string[] DestructiveVerbs = ["Delete", "Remove", "Void", "Cancel", "Purge", "Clear", "Truncate"];
    private static readonly string[] WriteVerbs = ["Save", "New", "Add", "Update", "Set", "Create", "Insert", "Post", "Edit", "Import", "Write", "Apply", "Approve", "Change", "Modify"];
    private static readonly string[] ReadVerbs = ["Get", "Find", "Load", "List", "Search", "Is", "Has", "Can", "Count", "Exists", "Read", "Query", "Lookup", "Check"];

    /// <param name="unknownAsRead">Whether a method name that fits no verb counts as a read instead of a write.</param>
    public static Classification Classify(string typeName, string method, bool unknownAsRead)
    {
        typeName ??= "";
        method ??= "";
        if (BlockedTypeParts.FirstOrDefault(part => typeName.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) is { } surface)
            return new Classification("blocked", $"{typeName} belongs to the AutoCount {surface} surface, which Synapse never exposes.");
        if (SqlMethodParts.FirstOrDefault(part => method.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) is not null)
            return new Classification("blocked", $"{method} runs raw SQL, which Synapse never exposes.");
        if (Verb(method, DestructiveVerbs) is { } destructive)
            return new Classification("destructive", $"'{destructive}' methods delete or void AutoCount data.");
        if (Verb(method, WriteVerbs) is { } write)
            return new Classification("write", $"'{write}' methods change AutoCount data.");
        if (Verb(method, ReadVerbs) is { } read)
            return new Classification("read", $"'{read}' methods only read AutoCount data.");
        return unknownAsRead
            ? new Classification("read", $"'{method}' fits no known verb and is treated as a read.")
            : new Classification("write", $"'{method}' fits no known verb and is treated as a write.");
    }

    /// <summary>The verb the method name starts with, as a whole word: "SetPrice" is Set, "Settle" is not.</summary>
    private static string? Verb(string method, string[] verbs)
        => verbs.FirstOrDefault(verb => method.StartsWith(verb, StringComparison.Ordinal)
                                        && (method.Length == verb.Length || !char.IsLower(method[verb.Length])));
}
