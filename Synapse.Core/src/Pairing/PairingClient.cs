using System.Net.Http;
using System.Text;
using System.Text.Json;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Protocol;

namespace Synapse.Core.Pairing;

/// <summary>VelmeVex refused the pairing; the message carries the server's own text.</summary>
public sealed class PairingException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>
/// Redeems a one-time pairing token with VelmeVex and keeps the device token it returns.
/// </summary>
public sealed class PairingClient
{
    private readonly ISecretStore _secrets;
    private readonly ISynapseLogger _logger;

    public PairingClient(HttpClient http, ISecretStore secrets, ISynapseLogger logger)
    {
        Http = http ?? throw new ArgumentNullException(nameof(http));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _logger = logger ?? NullSynapseLogger.Instance;
    }

    /// <summary>The client pairing uses, shared with the connector's artifact uploads.</summary>
    public HttpClient Http { get; }

    public async Task<PairResponse> PairAsync(ConnectionString connection, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(connection);
        var body = JsonSerializer.Serialize(
            new { token = connection.Token, synapseVersion = SynapseInfo.Version, machineName = Environment.MachineName });
        using var content = new StringContent(body, Encoding.UTF8, "application/json");
        _logger.Info($"Pairing with VelmeVex at '{connection.PairingBaseUrl}'.");
        using var response = await Http.PostAsync(connection.PairingBaseUrl + "/api/connectors/pair", content, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new PairingException($"VelmeVex refused the pairing ({(int)response.StatusCode}): {ServerError(text, response.ReasonPhrase)}");

        PairResponse? paired;
        try
        {
            paired = JsonSerializer.Deserialize<PairResponse>(text, ProtocolJson.Options);
        }
        catch (JsonException exception)
        {
            throw new PairingException("VelmeVex answered the pairing with an unreadable response.", exception);
        }

        if (paired is null || string.IsNullOrWhiteSpace(paired.ConnectorId) || string.IsNullOrWhiteSpace(paired.DeviceToken))
            throw new PairingException("VelmeVex answered the pairing without a connector id or device token.");
        _secrets.Save(SynapseSecrets.DeviceToken(paired.ConnectorId), paired.DeviceToken);
        return paired;
    }

    /// <summary>The "error" or "message" of a JSON error body, else the body itself.</summary>
    private static string ServerError(string text, string? reason)
    {
        try
        {
            using var document = JsonDocument.Parse(text);
            foreach (var name in new[] { "error", "message" })
                if (document.RootElement.ValueKind == JsonValueKind.Object
                    && document.RootElement.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String)
                    return value.GetString()!;
        }
        catch (JsonException)
        {
        }

        return string.IsNullOrWhiteSpace(text) ? reason ?? "no details" : text.Trim();
    }
}
