/*
 * Base record for protocol messages, each serialising its kind as the JSON "type" property.
 */
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace Synapse.Core.Protocol;

public abstract record ProtocolMessage
{
    [JsonPropertyName("type")]
    public abstract string Type { get; }
}
