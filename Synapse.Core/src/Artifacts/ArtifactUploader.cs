using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Synapse.Core.Protocol;

namespace Synapse.Core.Artifacts;

/// <summary>A result too large to send inline, as the connector uploads it.</summary>
public sealed record ArtifactUploadRequest
{
    public required string RequestId { get; init; }
    public required string ThreadId { get; init; }
    public required string TypeName { get; init; }
    public required string Method { get; init; }
    public required int RowCount { get; init; }
    public string? Json { get; init; }
    public string? Csv { get; init; }
}

public sealed record ArtifactUploadResult(string ArtifactId, long ExpiresAt);

/// <summary>POSTs a result to {base}/api/connectors/{connectorId}/artifacts with the device token.</summary>
public sealed class ArtifactUploader(HttpClient http)
{
    public async Task<ArtifactUploadResult> UploadAsync(ArtifactUploadRequest request, string baseUrl, string deviceToken, string connectorId, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentException.ThrowIfNullOrWhiteSpace(baseUrl);
        var url = $"{baseUrl.TrimEnd('/')}/api/connectors/{Uri.EscapeDataString(connectorId)}/artifacts";
        using var message = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(JsonSerializer.Serialize(request, ProtocolJson.Options), Encoding.UTF8, "application/json"),
        };
        message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", deviceToken);
        using var response = await http.SendAsync(message, cancellationToken).ConfigureAwait(false);
        var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"The artifact upload was refused ({(int)response.StatusCode}): {text}");
        var result = JsonSerializer.Deserialize<ArtifactUploadResult>(text, ProtocolJson.Options);
        return result is { ArtifactId.Length: > 0 }
            ? result
            : throw new HttpRequestException("The artifact upload answered without an artifact id.");
    }
}
