using Synapse.Core.Config;
using Synapse.Core.Protocol;

namespace Synapse.App.Presenters;

/// <summary>What the setup and settings screens edit before Save writes it into the config.</summary>
public sealed class SetupDraft
{
    public string Server { get; set; } = "";
    public string Book { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string? ConnectionString { get; set; }
    public bool AllowWrites { get; set; }
    public bool StartAtLogin { get; set; }

    /// <summary>Set by a pairing in this session; Save copies it into the config.</summary>
    public PairResponse? Pairing { get; set; }
    public string? PairingBaseUrl { get; set; }

    /// <summary>The password is never copied back out of the store.</summary>
    public static SetupDraft FromConfig(SynapseConfig config)
    {
        ArgumentNullException.ThrowIfNull(config);
        return new SetupDraft
        {
            Server = config.AutoCountServer,
            Book = config.AutoCountBook,
            Username = config.AutoCountUsername,
            AllowWrites = config.AllowWrites && !config.ReadOnly,
            StartAtLogin = config.StartAtLogin,
        };
    }
}
