/*
 * Immutable records for the protocol's messages: a hello from the connector, a welcome carrying
 * session settings, requests and responses paired by Id, cancels that name an earlier request, and
 * an abstract base for events. Each record overrides Type with a fixed string, and required
 * members must be set at construction.
 */
using System.Text.Json;

namespace Synapse.Core.Protocol;

public sealed record HelloMessage : ProtocolMessage
{
  public override string Type => "hello";

  public required string ConnectorId { get; init; }
  public required string SynapseVersion { get; init; }
  public required string AccountBook { get; init; }
  public required string Server { get; init; }
  public required string AutocountUser { get; init; }
  public string? SdkVersion { get; init; }
}

public sealed record WelcomeMessage : ProtocolMessage
{
  public override string Type => "welcome";

  public required int ProtocolVersion { get; init; }
  public required string TenantId { get; init; }
  public required string ConnectorId { get; init; }
  public required bool ReadOnly { get; init; }
  public required int HeartbeatSeconds { get; init; }
  public required int PreviewRows { get; init; }
  public required int ArtifactThresholdBytes { get; init; }
  public required int PolicyVersion { get; init; }
}

public sealed record RequestMessage : ProtocolMessage
{
  public override string Type => "request";

  public required string Id { get; init; }
  public required string Method { get; init; }
  /// <summary>
  /// Params stays raw JSON, so its shape is not checked by this record.
  /// </summary>
  public required JsonElement Params { get; init; }
  public int? TimeoutMs { get; init; }
  public string? IdempotencyKey { get; init; }
}

public sealed record ProtocolError
{
  public required string Code { get; init; }
  public required string Message { get; init; }
  public required string UserMessage { get; init; }
  public required bool Retryable { get; init; }
}

public sealed record ResponseMessage : ProtocolMessage
{
  public override string Type => "response";

  public required string Id { get; init; }
  public required bool Ok { get; init; }
  /// <summary>
  /// Result and Error are both optional, and the record itself does not tie either one to Ok.
  /// </summary>
  public JsonElement? Result { get; init; }
  public ProtocolError? Error { get; init; }
}

public sealed record CancelMessage : ProtocolMessage
{
  public override string Type => "cancel";

  public required string Id { get; init; }
  /// <summary>
  /// Id is this cancel's own identifier, while RequestId names the request being cancelled.
  /// </summary>
  public required string RequestId { get; init; }
  public string? Reason { get; init; }
}

public abstract record EventMessage : ProtocolMessage
{
  public override string Type => "event";

  /// <summary>
  /// Every event shares the Type "event", so subclasses tell events apart through this name.
  /// </summary>
  public abstract string Event { get; }
}
