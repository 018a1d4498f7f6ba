/*
 * Handles traffic on one socket after the handshake. ReceiveLoopAsync reads whole text messages
 * through ReceiveTextAsync, parses them and dispatches pings, pongs, requests, cancels and later
 * welcomes. TrackRequest starts requests as tasks and records them in _pendingRequests (id to
 * cancellation source) and _requestTasks, so CancelRequest can reach them and WaitForRequestsAsync
 * can await them at teardown. HeartbeatLoopAsync pings on a fixed interval and aborts the socket
 * when pongs stop, which makes the pending receive fail. All outgoing frames pass through
 * SendAsync, which holds _sendLock so only one send is in progress at a time.
 */
namespace Synapse.Core.Transport;

using System.Net.WebSockets;
using Synapse.Core.Protocol;

/// <summary>
/// Inbound message handling, request tracking, heartbeats, serialized sending, and close helpers.
/// </summary>
public sealed partial class SynapseWebSocketClient
{
    /// <summary>
    /// Ends only by exception from a close frame, a receive error or cancellation. Parse failures
    /// are skipped so one bad message does not drop the connection, but a binary frame or an
    /// oversized message throws and ends it.
    /// </summary>
    private async Task ReceiveLoopAsync(ClientWebSocket socket, CancellationToken connectionToken)
    {
        var buffer = new byte[16 * 1024];
        while (!connectionToken.IsCancellationRequested)
        {
            var raw = await ReceiveTextAsync(socket, buffer, _options.MaxMessageBytes, connectionToken)
                .ConfigureAwait(false);

            ProtocolMessage message;
            try
            {
                message = ProtocolJson.Parse(raw);
            }
            catch (ProtocolParseException ex)
            {
                _logger.Warn("Ignoring an invalid protocol message.", ex);
                continue;
            }

            RaiseMessageReceived(message);
            switch (message)
            {
                case PingMessage ping:
                    await SendAsync(
                        socket,
                        new PongMessage { Id = ping.Id, Ts = ping.Ts },
                        connectionToken).ConfigureAwait(false);
                    break;

                case PongMessage:
                    MarkPong();
                    break;

                case RequestMessage request:
                    // Requests are started without awaiting, so the loop keeps reading and can
                    // process a later cancel for the same id while the handler runs.
                    TrackRequest(request, socket, connectionToken);
                    break;

                case CancelMessage cancel:
                    CancelRequest(cancel.RequestId);
                    break;

                case WelcomeMessage welcome:
                    // A welcome after the handshake is not validated again; it only replaces the
                    // settings and the last welcome.
                    ApplyWelcome(welcome);
                    break;

                default:
                    _logger.Debug($"Ignoring protocol message type '{message.Type}'.");
                    break;
            }
        }
    }

    /// <summary>
    /// The busy check and tracking run under _requestsGate. ProcessRequestAsync runs synchronously
    /// up to its first await, and Monitor locks are reentrant, so its pending entry is added before
    /// this lock is released and the next request sees the new count. Example: with
    /// MaxPendingRequests 4 and four handlers pending, a fifth request gets a BUSY response.
    /// </summary>
    private void TrackRequest(
        RequestMessage request,
        ClientWebSocket socket,
        CancellationToken connectionToken)
    {
        Task handlerTask;
        lock (_requestsGate)
        {
            _logger.Debug($"Accepted request '{request.Id}' ({request.Method}); " +
                $"pending={_pendingRequests.Count}/{_options.MaxPendingRequests}.");

            handlerTask = _pendingRequests.Count >= _options.MaxPendingRequests
                ? SendBusyAsync(request, socket, connectionToken)
                : ProcessRequestAsync(request, socket, connectionToken);
            _requestTasks.Add(handlerTask);
        }

        // Not awaited here. ObserveRequestAsync logs a failure and removes the task from
        // _requestTasks when it ends.
        _ = ObserveRequestAsync(handlerTask);
    }

    private async Task SendBusyAsync(
        RequestMessage request,
        ClientWebSocket socket,
        CancellationToken connectionToken)
    {
        _logger.Warn($"Rejecting request '{request.Id}' with BUSY; {_options.MaxPendingRequests} requests are already pending.");
        // No BUSY reply is attempted on a socket that is no longer open. Send failures caused by
        // closing are logged, not thrown.
        if (socket.State != WebSocketState.Open)
        {
            return;
        }

        try
        {
            var response = Error(
                request.Id,
                "BUSY",
                "Too many requests are pending for this connector.");
            await SendAsync(socket, response, connectionToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.Debug($"Could not send the BUSY response for request '{request.Id}'.", ex);
        }
    }

    private async Task ObserveRequestAsync(Task task)
    {
        try
        {
            await task.ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Error("A request processing task failed.", ex);
        }
        finally
        {
            lock (_requestsGate)
            {
                _requestTasks.Remove(task);
            }
        }
    }

    /// <summary>
    /// Registers the request id with its own cancellation source linked to the connection, checks
    /// the method against the registry, then calls the configured handler. Each outcome becomes one
    /// response, except a duplicate id, which is dropped without a reply, and connection shutdown,
    /// which sends nothing.
    /// </summary>
    private async Task ProcessRequestAsync(
        RequestMessage request,
        ClientWebSocket socket,
        CancellationToken connectionToken)
    {
        CancellationTokenSource requestCts;
        lock (_requestsGate)
        {
            if (_pendingRequests.ContainsKey(request.Id))
            {
                _logger.Warn($"A request with id '{request.Id}' is already in flight.");
                // Returning before the try block means the finally below does not remove the entry
                // of the request already running under this id.
                return;
            }

            requestCts = CancellationTokenSource.CreateLinkedTokenSource(connectionToken);
            _pendingRequests.Add(request.Id, requestCts);
        }

        try
        {
            ResponseMessage response;
            try
            {
                if (!RequestMethod.Registry.IsKnownMethod(request.Method))
                {
                    response = Error(request.Id, "UNSUPPORTED", $"Unsupported method '{request.Method}'.");
                }
                else if (RequestMethod.Registry.IsWriteMethod(request.Method)
                    && request.IdempotencyKey is null)
                {
                    // Write methods need an idempotency key; known non-write methods go straight
                    // to the handler.
                    response = Error(
                        request.Id,
                        "INVALID_ARGUMENT",
                        $"Method '{request.Method}' requires an idempotencyKey.");
                }
                else
                {
                    response = await _options.Handler(request, requestCts.Token)
                        .ConfigureAwait(false);
                }
            }
            catch (OperationCanceledException) when (requestCts.IsCancellationRequested &&
                !connectionToken.IsCancellationRequested)
            {
                // Only a cancel from the gateway through CancelRequest gets a CANCELLED reply; the
                // filter excludes the case where the whole connection is going down.
                response = new ResponseMessage
                {
                    Id = request.Id,
                    Ok = false,
                    Error = new ProtocolError { Code = "CANCELLED", Message = "Request cancelled by the gateway.", UserMessage = "The request was cancelled.", Retryable = false },
                };
            }
            catch (OperationCanceledException)
            {
                // The connection is shutting down, so no response is sent.
                return;
            }
            catch (Exception ex)
            {
                _logger.Error($"Unhandled error while handling request '{request.Id}'.", ex);
                response = Error(
                    request.Id,
                    "INTERNAL_ERROR",
                    "The connector failed while handling the request.");
            }

            // Checked here because the socket can close while the handler runs; SendAsync checks
            // again under the send lock.
            if (socket.State != WebSocketState.Open)
            {
                _logger.Warn("Dropping a response because the socket is no longer open.");
                return;
            }

            await SendAsync(socket, response, connectionToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException or InvalidOperationException)
        {
            _logger.Warn($"Could not send the response for request '{request.Id}'.", ex);
        }
        finally
        {
            lock (_requestsGate)
            {
                // The id is removed before its source is disposed; a CancelRequest that fetched
                // the source just before this catches the resulting ObjectDisposedException.
                _pendingRequests.Remove(request.Id);
            }

            requestCts.Dispose();
        }
    }

    /// <summary>
    /// The lookup runs under the lock, but Cancel runs outside it, so the request may finish and
    /// dispose its source in between; that case is ignored. Unknown ids are only logged.
    /// </summary>
    private void CancelRequest(string requestId)
    {
        CancellationTokenSource? cts;
        lock (_requestsGate)
        {
            _pendingRequests.TryGetValue(requestId, out cts);
        }

        if (cts is null)
        {
            _logger.Debug($"Cancel for unknown or finished request '{requestId}'.");
            return;
        }

        try
        {
            cts.Cancel();
        }
        catch (ObjectDisposedException)
        {
            // The request finished while the cancel was in flight.
        }
    }

    /// <summary>
    /// Takes a snapshot of the tracked tasks under the lock so ObserveRequestAsync can keep
    /// removing entries during the wait. After the timeout it stops waiting and leaves the handlers
    /// running.
    /// </summary>
    private async Task WaitForRequestsAsync(TimeSpan timeout)
    {
        Task[] inFlight;
        lock (_requestsGate)
        {
            inFlight = _requestTasks.ToArray();
        }

        if (inFlight.Length == 0)
        {
            return;
        }

        try
        {
            await Task.WhenAll(inFlight).WaitAsync(timeout).ConfigureAwait(false);
        }
        catch (TimeoutException)
        {
            _logger.Warn("Timed out waiting for request handlers to stop.");
        }
        catch (Exception ex)
        {
            _logger.Debug("A request handler ended with an error during shutdown.", ex);
        }
    }

    /// <summary>
    /// Waits one interval, checks the last pong, then sends a ping. Example: with 20 seconds, a
    /// ping goes out every 20 seconds, and the socket is aborted once 60000 ms have passed since
    /// the last pong or welcome. Values below 1 are raised to one second.
    /// </summary>
    private async Task HeartbeatLoopAsync(
        ClientWebSocket socket,
        int heartbeatSeconds,
        CancellationToken connectionToken)
    {
        var interval = TimeSpan.FromSeconds(Math.Max(1, heartbeatSeconds));
        var timeoutMs = (long)(interval.TotalMilliseconds * 3);

        while (!connectionToken.IsCancellationRequested)
        {
            await Task.Delay(interval, connectionToken).ConfigureAwait(false);

            var last = Interlocked.Read(ref _lastPongUnixMs);
            var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // A zero timestamp means nothing has been recorded yet, so it never triggers the
            // timeout.
            if (last > 0 && now - last >= timeoutMs)
            {
                SetLastError(Offline(new TimeoutException(
                    "The gateway did not answer three heartbeats; reconnecting.")));
                _logger.Warn("No pong for three heartbeat intervals; closing the socket.");
                // Aborting makes the pending receive throw, which RunAsync handles as a failed
                // connection followed by a backoff.
                socket.Abort();
                break;
            }

            try
            {
                await SendAsync(
                    socket,
                    new PingMessage
                    {
                        Id = $"ping_{Guid.NewGuid():N}",
                        Ts = DateTimeOffset.UtcNow.ToString("O"),
                    },
                    connectionToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // Any send failure, including the closed-socket exception from SendAsync, aborts
                // the socket so the receive side ends too.
                _logger.Debug("Heartbeat send failed; closing the socket.", ex);
                socket.Abort();
                break;
            }
        }
    }

    /// <summary>
    /// Written atomically because the receive loop updates it while the heartbeat loop reads it.
    /// </summary>
    private void MarkPong()
    {
        Interlocked.Exchange(ref _lastPongUnixMs, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// Serialization and encoding happen before the lock, so only the socket write is serialized.
    /// The state check under the lock turns a closed socket into SynapseWebSocketClosedException,
    /// which ConnectAndReceiveAsync handles like a close frame.
    /// </summary>
    private async Task SendAsync(ClientWebSocket socket, ProtocolMessage message, CancellationToken cancellationToken)
    {
        var json = ProtocolJson.Serialize(message);
        var bytes = System.Text.Encoding.UTF8.GetBytes(json);
        await _sendLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (socket.State != WebSocketState.Open)
            {
                throw new SynapseWebSocketClosedException(socket.CloseStatus, socket.CloseStatusDescription);
            }

            await socket.SendAsync(
                new ArraySegment<byte>(bytes),
                WebSocketMessageType.Text,
                endOfMessage: true,
                cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            _sendLock.Release();
        }
    }

    /// <summary>
    /// Collects frames into one message until EndOfMessage, reusing the caller's buffer. Example:
    /// with maxBytes 65536 and a 16 KiB buffer, four full frames reach the limit, and any further
    /// byte throws before it is written.
    /// </summary>
    private static async Task<string> ReceiveTextAsync(
        ClientWebSocket socket,
        byte[] buffer,
        int maxBytes,
        CancellationToken cancellationToken)
    {
        using var message = new MemoryStream();
        ValueWebSocketReceiveResult result;
        do
        {
            result = await socket.ReceiveAsync(buffer.AsMemory(), cancellationToken).ConfigureAwait(false);

            // A close frame ends reading by exception, carrying the gateway's status and
            // description.
            if (result.MessageType == WebSocketMessageType.Close)
            {
                throw new SynapseWebSocketClosedException(socket.CloseStatus, socket.CloseStatusDescription);
            }

            if (result.MessageType != WebSocketMessageType.Text)
            {
                throw new InvalidOperationException(
                    "Binary WebSocket frames are not supported by protocol version 1.");
            }

            if (message.Length + result.Count > maxBytes)
            {
                throw new InvalidOperationException(
                    $"A WebSocket message exceeded the {maxBytes} byte limit.");
            }

            message.Write(buffer, 0, result.Count);
        }
        while (!result.EndOfMessage);

        return System.Text.Encoding.UTF8.GetString(message.ToArray());
    }

    /// <summary>
    /// Attempts the close handshake for at most five seconds. If it fails or times out, the socket
    /// is aborted instead of the exception being passed on.
    /// </summary>
    private static async Task CloseQuietlyAsync(ClientWebSocket socket, int closeCode, string reason)
    {
        if (socket.State != WebSocketState.Open)
        {
            return;
        }

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.CloseAsync((WebSocketCloseStatus)closeCode, reason, cts.Token)
                .ConfigureAwait(false);
        }
        catch (Exception)
        {
            socket.Abort();
        }
    }

    private static SynapseConnectionState? StopStateForClose(WebSocketCloseStatus? closeStatus)
    {
        // Only close code 4002 yields a terminal state; for the other stop codes RunAsync falls
        // back to Stopped.
        return closeStatus == (WebSocketCloseStatus)4002
            ? SynapseConnectionState.PolicyMismatch
            : null;
    }

    private static ProtocolError? StopErrorForClose(WebSocketCloseStatus? closeStatus, string? description)
    {
        // Maps gateway close codes to non-retryable errors. A non-null result stops reconnecting;
        // null, for normal or unknown codes, allows a reconnect. For 4001 and 4003 the gateway's
        // description is included when it is not blank.
        return ((int?)closeStatus) switch
        {
            4000 => new ProtocolError
            {
                Code = "PROTOCOL_TOO_OLD",
                Message = "The gateway does not support this Synapse protocol version. Update Synapse.",
                UserMessage = ErrorUserMessages.For("PROTOCOL_TOO_OLD"),
                Retryable = false,
            },
            4002 => new ProtocolError
            {
                Code = "PROTOCOL_TOO_OLD",
                Message = "The gateway and Synapse policy versions do not match. Update Synapse.",
                UserMessage = ErrorUserMessages.For("PROTOCOL_TOO_OLD"),
                Retryable = false,
            },
            4001 => new ProtocolError
            {
                Code = "UNAUTHENTICATED",
                Message = string.IsNullOrWhiteSpace(description)
                    ? "This connection was replaced by a newer Synapse connection."
                    : $"This connection was replaced: {description}",
                UserMessage = "This connector was connected from another Synapse instance.",
                Retryable = false,
            },
            4003 => new ProtocolError
            {
                Code = "UNAUTHENTICATED",
                Message = string.IsNullOrWhiteSpace(description)
                    ? "The gateway rejected this device token or connector."
                    : $"The gateway rejected this connection: {description}",
                UserMessage = "This connector is no longer authorized. Pair it again.",
                Retryable = false,
            },
            _ => null,
        };
    }
}
