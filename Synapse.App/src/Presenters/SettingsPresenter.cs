using Synapse.App.Services;
using Synapse.Core.Config;

namespace Synapse.App.Presenters;

/// <summary>The settings screen's own actions: forgetting secrets and applying the options.</summary>
public sealed class SettingsPresenter(ISecretStore secrets, IAutoStartService autoStart)
{
    public void ForgetAutoCountPassword() => secrets.Delete("autocount-password");

    public void ForgetDeviceToken(string? connectorId)
    {
        if (!string.IsNullOrWhiteSpace(connectorId)) secrets.Delete(SynapseSecrets.DeviceToken(connectorId!));
    }

    public bool IsStartAtLoginEnabled(string profile) => autoStart.IsEnabled(profile);

    /// <summary>Writes the options into the config file and sets or clears start at login.</summary>
    public void ApplyOptions(SynapseConfig config, string configPath, bool allowWrites, bool startAtLogin, string? executablePath, string profile)
    {
        ArgumentNullException.ThrowIfNull(config);
        config.AllowWrites = allowWrites;
        config.ReadOnly = !allowWrites;
        config.StartAtLogin = startAtLogin && executablePath is not null;
        config.Save(configPath);
        if (config.StartAtLogin) autoStart.Enable(executablePath!, profile);
        else autoStart.Disable(profile);
    }
}
