namespace Synapse.Core.Protocol;

/// <summary>VelmeVex's answer to a redeemed pairing token.</summary>
public sealed record PairResponse
{
    public required string ConnectorId { get; init; }
    public required string TenantId { get; init; }
    public required string DeviceToken { get; init; }
}
