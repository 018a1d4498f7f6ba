// Stand-in for the AutoCount SDK (the accounting program can't be had here): only what
// AutoCountGrpc calls. A DBSetting names one account book on one server.
using System.Data;

namespace AutoCount.Data;

public sealed class DBSetting
{
    private DBSetting(string server, string dbName)
    {
        ServerName = server;
        DBName = dbName;
    }

    public string ServerName { get; }
    public string DBName { get; }

    public static DBSetting CreateAutoCountDefaultDBSetting(string server, string dbName) => new(server, dbName);

    /// <summary>The stand-in has no database engine: every query answers an empty table.</summary>
    public DataTable GetDataTable(string sql, bool loadSchema, object[] parameters) => new();
}
