using Synapse.Core.Auth;
using Synapse.Core.Logging;
using Synapse.Core.Policy;
using Synapse.Core.Protocol;
using Synapse.Core.Transport;

namespace Synapse.Core.Transport;

/// <summary>
/// Error is null when the state change carries no protocol error.
/// </summary>
public sealed record SynapseStateChangedEventArgs(
    SynapseConnectionState State,
    ProtocolError? Error);
