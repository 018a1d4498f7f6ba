// Stand-in for the AutoCount SDK (the accounting program can't be had here): logins are checked
// against users.txt beside AutoCount.dll, one "book user password" per line.
using AutoCount.Data;

namespace AutoCount.Authentication;

public sealed class UserSession(DBSetting dbSetting)
{
    public DBSetting DBSetting { get; } = dbSetting;
    public string? LoginUserID { get; private set; }

    public bool Login(string user, string password)
    {
        var file = Path.Combine(Path.GetDirectoryName(typeof(UserSession).Assembly.Location)!, "users.txt");
        var ok = File.ReadAllLines(file)
            .Select(line => line.Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries))
            .Any(parts => parts.Length == 3
                && string.Equals(parts[0], DBSetting.DBName, StringComparison.OrdinalIgnoreCase)
                && string.Equals(parts[1], user, StringComparison.OrdinalIgnoreCase)
                && parts[2] == password);
        LoginUserID = ok ? user.ToUpperInvariant() : null;
        return ok;
    }

    public void Logout() => LoginUserID = null;

    public void CheckHasLogined()
    {
        if (LoginUserID is null) throw new InvalidOperationException("The user has not logged in.");
    }
}
