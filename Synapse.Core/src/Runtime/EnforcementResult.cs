/*
 * Holds the outcome of an enforcement check: either allowed with a classification and no error, or
 * denied with a protocol error and no classification.
 */
using Synapse.Core.Policy;
using SynapseProtocol = Synapse.Core.Protocol;

namespace Synapse.Core.Runtime;

public sealed record EnforcementResult(
    bool Allowed,
    Classification? Classification,
    SynapseProtocol.ProtocolError? Error)
{
    public static EnforcementResult Allow(Classification classification) => new(true, classification, null);

    /// <summary>
    /// Every denial built here is marked not retryable and keeps the internal message apart from
    /// the user-facing one.
    /// </summary>
    public static EnforcementResult Deny(string code, string message, string userMessage)
        => new(false, null, new SynapseProtocol.ProtocolError
        {
            Code = code,
            Message = message,
            UserMessage = userMessage,
            Retryable = false
        });
}
