/*
 * Runs one connection attempt from socket creation to teardown. It sends identifying headers,
 * connects under a timeout, waits for the gateway welcome and checks it against the local options.
 * It then replies with a hello and runs the heartbeat and receive loops until the socket closes or
 * the token is cancelled. The outcome goes back to the reconnect loop as a ConnectionResult, whose
 * StopForever flag decides whether reconnecting continues. The socket is published in _socket
 * under _stateGate so StopAsync, IsConnected and SendEventAsync can reach it, and the finally
 * block withdraws it again. The welcome is validated before ApplyWelcome, so settings from a
 * rejected welcome are never applied.
 */
namespace Synapse.Core.Transport;

using System.Globalization;
using System.Net.WebSockets;
using Synapse.Core.Logging;
using Synapse.Core.Protocol;

/// <summary>
/// Connection lifecycle: connect, handshake validation, heartbeats, stop handling,
/// welcome/error handling, and request queue handling.
/// </summary>
public sealed partial class SynapseWebSocketClient
{
    /// <summary>
    /// Every exit path runs the finally block, which stops the heartbeat, closes the socket, waits
    /// briefly for request handlers and disposes the socket. Exceptions other than a close
    /// propagate to RunAsync, which treats them as a failed attempt.
    /// </summary>
    private async Task<ConnectionResult> ConnectAndReceiveAsync(CancellationToken loopToken)
    {
        // Cancelling this linked source in the finally block stops this connection's heartbeat and
        // request handlers without cancelling the outer loop token.
        using var connectionCts = CancellationTokenSource.CreateLinkedTokenSource(loopToken);
        var connectionToken = connectionCts.Token;
        var socket = new ClientWebSocket();
        socket.Options.SetRequestHeader("Authorization", $"Bearer {_options.DeviceToken}");
        socket.Options.SetRequestHeader("X-Synapse-Version", _options.SynapseVersion);
        socket.Options.SetRequestHeader(
            "X-Protocol-Version",
            _options.ProtocolVersion.ToString(CultureInfo.InvariantCulture));
        socket.Options.SetRequestHeader("X-Connector-Id", _options.ConnectorId);

        lock (_stateGate)
        {
            _socket = socket;
        }

        Task? heartbeatTask = null;
        var welcomeReceived = false;
        try
        {
            // A separate linked source bounds only the connect step; the welcome wait has its own
            // timeout.
            using (var connectCts = CancellationTokenSource.CreateLinkedTokenSource(connectionToken))
            {
                connectCts.CancelAfter(_options.ConnectTimeout);
                try
                {
                    await socket.ConnectAsync(new Uri(_options.WebSocketUrl), connectCts.Token).ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!connectionToken.IsCancellationRequested)
                {
                    // The filter turns only the timeout into a TimeoutException. If the connection
                    // token itself was cancelled, the OperationCanceledException passes through so
                    // RunAsync can tell a stop from a failure.
                    throw new TimeoutException("Timed out connecting to the Synapse gateway.");
                }
            }

            var welcome = await WaitForWelcomeAsync(socket, connectionToken).ConfigureAwait(false);
            var validation = ValidateWelcome(welcome);
            if (validation is not null)
            {
                // A failed check closes with the code the validation chose, so the gateway
                // receives the reason, and returns StopForever so RunAsync ends reconnecting in
                // the chosen terminal state.
                await CloseQuietlyAsync(socket, validation.CloseCode, validation.Error.Message)
                    .ConfigureAwait(false);
                return new ConnectionResult(
                    Connected: false,
                    StopForever: true,
                    Error: validation.Error,
                    TerminalState: validation.State);
            }

            ApplyWelcome(welcome);
            await SendAsync(socket, BuildHello(), connectionToken).ConfigureAwait(false);

            // Set only after the hello is sent. The close handler below reports this as Connected,
            // which makes RunAsync reset its backoff to the first step.
            welcomeReceived = true;
            // The error is cleared before SetState so the StateChanged event for Online carries no
            // stale error.
            SetLastError(null);
            SetState(SynapseConnectionState.Online);
            RaiseWelcome(welcome);

            // A configured override takes precedence over the interval announced in the welcome.
            var heartbeatSeconds = _options.HeartbeatSecondsOverride
                ?? welcome.HeartbeatSeconds;
            // The heartbeat runs concurrently and is not awaited here. It ends through
            // connectionCts in the finally block, or by aborting the socket, which makes the
            // receive loop throw.
            heartbeatTask = HeartbeatLoopAsync(socket, heartbeatSeconds, connectionToken);
            await ReceiveLoopAsync(socket, connectionToken).ConfigureAwait(false);

            // Reached when the receive loop ends. Close codes 4000 to 4003 map to a stop error and
            // end reconnecting; any other status leads to an ordinary reconnect.
            var closeError = StopErrorForClose(socket.CloseStatus, socket.CloseStatusDescription);
            return closeError is not null
                ? new ConnectionResult(true, true, closeError, StopStateForClose(socket.CloseStatus))
                : new ConnectionResult(true, false, null);
        }
        catch (SynapseWebSocketClosedException closed)
        {
            // Lands here for a close frame, or for a send on a socket that is no longer open.
            // Before the welcome, Connected is false, so the backoff keeps growing.
            var closeError = StopErrorForClose(closed.CloseStatus, closed.CloseStatusDescription);
            return closeError is not null
                ? new ConnectionResult(
                    welcomeReceived,
                    true,
                    closeError,
                    StopStateForClose(closed.CloseStatus))
                : new ConnectionResult(welcomeReceived, false, null);
        }
        finally
        {
            connectionCts.Cancel();
            if (heartbeatTask is not null)
            {
                try
                {
                    // Awaited before closing so no ping goes out on a socket being closed.
                    // Cancellation is the expected end; other errors are only logged.
                    await heartbeatTask.ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception loopError)
                {
                    _logger.Debug("Heartbeat loop ended.", loopError);
                }
            }

            // CloseQuietlyAsync does nothing when the socket is no longer open, for example after
            // a validation close or an abort.
            await CloseQuietlyAsync(socket, 1000, "closing").ConfigureAwait(false);
            // Handlers see the cancelled connection token. The wait is capped at five seconds so a
            // stuck handler cannot hold up reconnecting.
            await WaitForRequestsAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false);
            lock (_stateGate)
            {
                // Cleared only when _socket still refers to this socket.
                if (ReferenceEquals(_socket, socket))
                {
                    _socket = null;
                }
            }

            socket.Dispose();
        }
    }

    private HelloMessage BuildHello()
    {
        return new HelloMessage
        {
            ConnectorId = _options.ConnectorId,
            SynapseVersion = _options.SynapseVersion,
            AccountBook = _options.AccountBook,
            Server = _options.Server,
            AutocountUser = _options.AutoCountUser,
            SdkVersion = _options.SdkVersion,
        };
    }

    /// <summary>
    /// Reads messages until a welcome arrives within WelcomeTimeout. Pings are answered and pongs
    /// recorded during the wait, invalid JSON is logged and skipped, and other types are dropped. A
    /// close frame surfaces as SynapseWebSocketClosedException from ReceiveTextAsync.
    /// </summary>
    private async Task<WelcomeMessage> WaitForWelcomeAsync(ClientWebSocket socket, CancellationToken connectionToken)
    {
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
        timeoutCts.CancelAfter(_options.WelcomeTimeout);
        var buffer = new byte[16 * 1024];

        try
        {
            while (true)
            {
                var raw = await ReceiveTextAsync(socket, buffer, _options.MaxMessageBytes, timeoutCts.Token)
                    .ConfigureAwait(false);

                ProtocolMessage message;
                try
                {
                    message = ProtocolJson.Parse(raw);
                }
                catch (ProtocolParseException ex)
                {
                    _logger.Warn("Ignoring an invalid message during the handshake.", ex);
                    continue;
                }

                RaiseMessageReceived(message);
                switch (message)
                {
                    case WelcomeMessage welcome:
                        return welcome;

                    case PingMessage ping:
                        // The pong is sent with connectionToken rather than the timeout token, so
                        // the welcome deadline does not cancel the reply.
                        await SendAsync(
                            socket,
                            new PongMessage { Id = ping.Id, Ts = ping.Ts },
                            connectionToken).ConfigureAwait(false);
                        break;

                    case PongMessage:
                        MarkPong();
                        break;

                    default:
                        _logger.Debug($"Ignoring '{message.Type}' while waiting for welcome.");
                        break;
                }
            }
        }
        catch (OperationCanceledException) when (!connectionToken.IsCancellationRequested)
        {
            // As when connecting, only the deadline becomes a TimeoutException; a stop keeps its
            // OperationCanceledException.
            throw new TimeoutException("Timed out waiting for the gateway welcome.");
        }
    }

    /// <summary>
    /// Checks connector id, then protocol version, then policy version. Returns the first mismatch
    /// with its close code and terminal state, or null when all match. The id comparison is
    /// ordinal, so a difference in case counts as a mismatch.
    /// </summary>
    private WelcomeValidation? ValidateWelcome(WelcomeMessage welcome)
    {
        if (!StringComparer.Ordinal.Equals(welcome.ConnectorId, _options.ConnectorId))
        {
            return new WelcomeValidation(
                new ProtocolError
                {
                    Code = "UNAUTHENTICATED",
                    Message = $"The gateway resolved this device token to connector " +
                        $"'{welcome.ConnectorId}', not '{_options.ConnectorId}'.",
                    UserMessage = ErrorUserMessages.For("UNAUTHENTICATED"),
                    Retryable = false,
                },
                4003,
                SynapseConnectionState.Stopped);
        }

        if (welcome.ProtocolVersion != _options.ProtocolVersion)
        {
            return new WelcomeValidation(
                new ProtocolError
                {
                    Code = "PROTOCOL_TOO_OLD",
                    Message = $"Gateway protocol version {welcome.ProtocolVersion} is not " +
                        $"supported by this Synapse (version {_options.ProtocolVersion}).",
                    UserMessage = ErrorUserMessages.For("PROTOCOL_TOO_OLD"),
                    Retryable = false,
                },
                4000,
                SynapseConnectionState.Stopped);
        }

        if (welcome.PolicyVersion != _options.PolicyVersion)
        {
            return new WelcomeValidation(
                new ProtocolError
                {
                    Code = "PROTOCOL_TOO_OLD",
                    Message = $"Gateway policy version {welcome.PolicyVersion} does not match " +
                        $"the local policy version {_options.PolicyVersion}.",
                    UserMessage = ErrorUserMessages.For("PROTOCOL_TOO_OLD"),
                    Retryable = false,
                },
                4002,
                SynapseConnectionState.PolicyMismatch);
        }

        return null;
    }

    /// <summary>
    /// Settings are swapped with a volatile write so the Settings property can read them without
    /// the lock. MarkPong counts the welcome as a sign of life, so the three-interval timeout in
    /// HeartbeatLoopAsync is measured from it.
    /// </summary>
    private void ApplyWelcome(WelcomeMessage welcome)
    {
        Volatile.Write(ref _settings, Settings.Apply(welcome));
        lock (_stateGate)
        {
            _lastWelcome = welcome;
        }

        MarkPong();
    }

    /// <summary>
    /// Result of a failed welcome check: the error to report, the WebSocket close code to send and
    /// the state to end in.
    /// </summary>
    private sealed record WelcomeValidation(ProtocolError Error, int CloseCode, SynapseConnectionState State);
}
