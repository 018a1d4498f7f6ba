using Synapse.Core.Policy;
using Synapse.Core.Protocol;

namespace Synapse.Core.Transport;

/// <summary>
/// Laufzeit-Parameter, die nach Welcome mit den tatsaechlichen Server-Limits
/// ueberschrieben werden. Defaults dienen als Vor-Welcome-Zustand.
/// </summary>
public sealed record SynapseRuntimeSettings(
    int ProtocolVersion,
    string TenantId,
    string ConnectorId,
    bool ReadOnly,
    int HeartbeatSeconds,
    int PreviewRows,
    long ArtifactThresholdBytes,
    int PolicyVersion)
{
    /// <summary>
    /// This is the state before any welcome. TenantId and ConnectorId stay null until a welcome is
    /// applied. ReadOnly starts true, and 256 * 1024 gives 262,144 bytes.
    /// </summary>
    public static SynapseRuntimeSettings Default { get; } = new(
        ProtocolVersion: SynapseInfo.ProtocolVersion,
        TenantId: null!,
        ConnectorId: null!,
        ReadOnly: true,
        HeartbeatSeconds: 20,
        PreviewRows: 30,
        ArtifactThresholdBytes: 256 * 1024,
        PolicyVersion: 0);

    /// <summary>
    /// Erzeugt Runtime-Einstellungen aus einer akzeptierten WelcomeMessage.
    /// Fuer externe SDK-Nutzer stabiler Einstieg statt implizitem
    /// Fallback auf Default.
    /// </summary>
    public static SynapseRuntimeSettings FromWelcome(WelcomeMessage welcome)
    {
        ArgumentNullException.ThrowIfNull(welcome);
        // Starting from Default means no value from an earlier connection can carry over.
        return Default.Apply(welcome);
    }

    /// <summary>
    /// Replaces every field with the welcome's value, so nothing in this instance survives. A new
    /// record field must be added here too.
    /// </summary>
    internal SynapseRuntimeSettings Apply(WelcomeMessage welcome) =>
        this with
        {
            ProtocolVersion = welcome.ProtocolVersion,
            TenantId = welcome.TenantId,
            ConnectorId = welcome.ConnectorId,
            ReadOnly = welcome.ReadOnly,
            HeartbeatSeconds = welcome.HeartbeatSeconds,
            PreviewRows = welcome.PreviewRows,
            ArtifactThresholdBytes = welcome.ArtifactThresholdBytes,
            PolicyVersion = welcome.PolicyVersion,
        };
}
