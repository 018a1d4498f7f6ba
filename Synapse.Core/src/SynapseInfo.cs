/*
 * Publishes product identity and protocol version constants.
 */
namespace Synapse.Core;

public static class SynapseInfo
{
    public static string ProductName => "Synapse";
    public const int ProtocolVersion = 1;

    /// <summary>
    /// ToString(3) keeps major.minor.build; a missing assembly version falls back.
    /// </summary>
    public static string Version { get; } =
        typeof(SynapseInfo).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";
}
