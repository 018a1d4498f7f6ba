using System.Text.Json;
using System.Text.Json.Serialization;

namespace Synapse.Core.Protocol;

public sealed class ProtocolParseException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>camelCase JSON with nulls left out; messages are told apart by "type" (and "event").</summary>
public static class ProtocolJson
{
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static string Serialize(ProtocolMessage message)
    {
        ArgumentNullException.ThrowIfNull(message);
        return JsonSerializer.Serialize(message, message.GetType(), Options);
    }

    public static ProtocolMessage Parse(string json)
    {
        try
        {
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("type", out var type) || type.ValueKind != JsonValueKind.String)
                throw new ProtocolParseException("A protocol message must be a JSON object with a string 'type'.");
            var target = type.GetString() switch
            {
                "hello" => typeof(HelloMessage),
                "welcome" => typeof(WelcomeMessage),
                "request" => typeof(RequestMessage),
                "response" => typeof(ResponseMessage),
                "cancel" => typeof(CancelMessage),
                "ping" => typeof(PingMessage),
                "pong" => typeof(PongMessage),
                "event" => EventType(root),
                var other => throw new ProtocolParseException($"Unknown protocol message type '{other}'."),
            };
            return (ProtocolMessage)(root.Deserialize(target, Options)
                                     ?? throw new ProtocolParseException("The protocol message is null."));
        }
        catch (JsonException exception)
        {
            throw new ProtocolParseException("The protocol message is not valid: " + exception.Message, exception);
        }
    }

    private static Type EventType(JsonElement root)
        => (root.TryGetProperty("event", out var name) ? name.GetString() : null) switch
        {
            "status" => typeof(EventStatusMessage),
            "log" => typeof(EventLogMessage),
            "artifact" => typeof(EventArtifactMessage),
            var other => throw new ProtocolParseException($"Unknown protocol event '{other}'."),
        };
}
