namespace Synapse.App.Services;

/// <summary>Turns starting Synapse at login on or off for a profile.</summary>
public interface IAutoStartService
{
    /// <summary>
    /// Every member takes the profile, so each profile is switched on or off separately.
    /// </summary>
    bool IsEnabled(string profile);

    /// <param name="executablePath">Path to Synapse.App.exe.</param>
    void Enable(string executablePath, string profile);

    void Disable(string profile);
}
