/*
 * Provides shared helpers: building error objects, recording state and the last error under
 * _stateGate, raising public events, and checking options once in the constructor.
 */
namespace Synapse.Core.Transport;

using System.Net.WebSockets;
using Synapse.Core.Protocol;

/// <summary>
/// Cross-cutting helpers for error construction, state transitions, event invocation,
/// and options validation.
/// </summary>
public sealed partial class SynapseWebSocketClient
{
    /// <summary>
    /// Wraps any exception as a retryable offline error, used for connection failures that lead to
    /// a reconnect.
    /// </summary>
    private static ProtocolError Offline(Exception error)
    {
        return new ProtocolError
        {
            Code = "CONNECTOR_OFFLINE",
            Message = error.Message,
            UserMessage = ErrorUserMessages.For("CONNECTOR_OFFLINE"),
            Retryable = true,
        };
    }

    /// <summary>
    /// Fires the event only on a real change, and outside the lock, so a handler can read the
    /// client's properties without blocking. The last error is read under the same lock, so callers
    /// set it first for the event to carry it.
    /// </summary>
    private void SetState(SynapseConnectionState state)
    {
        SynapseStateChangedEventArgs? eventArgs = null;
        lock (_stateGate)
        {
            if (_state != state)
            {
                _state = state;
                eventArgs = new SynapseStateChangedEventArgs(state, _lastError);
            }
        }

        if (eventArgs is not null)
        {
            Raise(() => StateChanged?.Invoke(this, eventArgs));
        }
    }

    private void SetLastError(ProtocolError? error)
    {
        lock (_stateGate)
        {
            _lastError = error;
        }
    }

    private void RaiseWelcome(WelcomeMessage welcome)
    {
        Raise(() => WelcomeReceived?.Invoke(this, welcome));
    }

    private void RaiseMessageReceived(ProtocolMessage message)
    {
        Raise(() => MessageReceived?.Invoke(this, message));
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed, so a failing subscriber cannot end the receive
    /// or reconnect loop that raised the event.
    /// </summary>
    private void Raise(Action action)
    {
        try
        {
            action();
        }
        catch (Exception ex)
        {
            _logger.Error("A WebSocket client event handler failed.", ex);
        }
    }

    /// <summary>
    /// Runs from the constructor, so a client is never built with these settings missing or out of
    /// range. A null HeartbeatSecondsOverride passes; only a set value of zero or less is rejected.
    /// </summary>
    private static void ValidateOptions(SynapseWebSocketOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.WebSocketUrl))
        {
            throw new ArgumentException("WebSocketUrl is required.", nameof(options));
        }

        if (!Uri.TryCreate(options.WebSocketUrl, UriKind.Absolute, out var uri)
            || uri.Scheme is not ("ws" or "wss"))
        {
            throw new ArgumentException("WebSocketUrl must be an absolute ws or wss URL.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.DeviceToken))
        {
            throw new ArgumentException("DeviceToken is required.", nameof(options));
        }

        if (string.IsNullOrWhiteSpace(options.ConnectorId))
        {
            throw new ArgumentException("ConnectorId is required.", nameof(options));
        }

        if (options.Handler is null)
        {
            throw new ArgumentException("Handler is required.", nameof(options));
        }

        if (options.ReconnectMinMs <= 0 || options.ReconnectMaxMs < options.ReconnectMinMs)
        {
            throw new ArgumentException(
                "ReconnectMinMs must be positive and no greater than ReconnectMaxMs.",
                nameof(options));
        }

        if (options.MaxMessageBytes <= 0)
        {
            throw new ArgumentException("MaxMessageBytes must be positive.", nameof(options));
        }

        if (options.MaxPendingRequests <= 0)
        {
            throw new ArgumentException("MaxPendingRequests must be positive.", nameof(options));
        }

        if (options.HeartbeatSecondsOverride is <= 0)
        {
            throw new ArgumentException("HeartbeatSecondsOverride must be positive when set.", nameof(options));
        }
    }

    /// <summary>
    /// Builds a failed response. Only the listed temporary codes are marked retryable, so BUSY is
    /// retryable while UNSUPPORTED and INVALID_ARGUMENT are not.
    /// </summary>
    private static ResponseMessage Error(string id, string code, string message)
    {
        return new ResponseMessage
        {
            Id = id,
            Ok = false,
            Error = new ProtocolError
            {
                Code = code,
                Message = message,
                UserMessage = ErrorUserMessages.For(code),
                Retryable = code is "DEADLINE_EXCEEDED" or "UNAVAILABLE" or "BUSY" or "CONNECTOR_OFFLINE" or "IN_PROGRESS",
            },
        };
    }
}
