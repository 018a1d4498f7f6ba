/*
 * Maps a validated profile name to its per-user data folder and the fixed paths inside it; the
 * paths are only computed, and only EnsureDirectories touches the disk.
 */
namespace Synapse.App;

/// <summary>
/// One profile's files under LocalApplicationData/Synapse/&lt;profile&gt;/: config.json,
/// logs/synapse.log, journal.db and secrets/.
/// </summary>
public sealed class AppPaths
{
    public AppPaths(string profile)
    {
        Profile = CheckProfile(profile);
        // The name passed CheckProfile, so it holds no path separators and can't be . or ..; e.g.
        // profile work gives ...\Synapse\work.
        Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synapse", Profile);
    }

    public string Profile { get; }
    public string Root { get; }
    public string ConfigPath => Path.Combine(Root, "config.json");
    public string LogDirectory => Path.Combine(Root, "logs");
    public string LogPath => Path.Combine(LogDirectory, "synapse.log");
    public string JournalPath => Path.Combine(Root, "journal.db");
    public string SecretsDirectory => Path.Combine(Root, "secrets");

    /// <summary>
    /// Creating logs and secrets also creates Root as their parent; no other folder is made.
    /// </summary>
    public void EnsureDirectories()
    {
        Directory.CreateDirectory(LogDirectory);
        Directory.CreateDirectory(SecretsDirectory);
    }

    /// <summary>A profile name is 1 to 64 letters, digits, '-', '_' or '.', and does not start with '.'.</summary>
    public static string CheckProfile(string profile)
    {
        // Characters from 128 upward are rejected even when they are letters, so names stay ASCII;
        // e.g. my.profile passes, while .hidden and a b do not.
        if (string.IsNullOrWhiteSpace(profile) || profile.Length > 64 || profile[0] == '.'
            || profile.Any(c => c >= 128 || !(char.IsLetterOrDigit(c) || c is '-' or '_' or '.')))
            throw new ArgumentException(
                $"'{profile}' can't be used as a profile name. Use 1 to 64 letters, digits, '-', '_' or '.', not starting with '.'.");
        return profile;
    }
}
