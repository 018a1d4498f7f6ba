using Synapse.Core.Config;
using Synapse.Core.Protocol;

namespace Synapse.App.Presenters;

/// <summary>
/// The one thing setup does over the network: redeem a one-time token.
/// </summary>
public interface IPairingService
{
    /// <exception cref="Synapse.Core.Pairing.PairingException">Bad HTTP status.</exception>
    /// <exception cref="HttpRequestException">Network failure.</exception>
    Task<PairResponse> PairAsync(ConnectionString connection, CancellationToken cancellationToken = default);
}
