/*
 * Defines the public client, its state enum and event arguments. StartAsync launches RunAsync on
 * the thread pool, which loops over ConnectAndReceiveAsync and backs off between attempts. The
 * loop stops on cancellation or when a connection result says to stop forever. _stateGate guards
 * the socket, state, last error, last welcome and loop handles, while _requestsGate guards the
 * request tables; counters and settings use Interlocked and Volatile instead. StopAsync cancels
 * the loop, closes the socket and waits for the loop, and DisposeAsync runs it once before
 * releasing the semaphores.
 */
namespace Synapse.Core.Transport;

using System.Net.WebSockets;
using Synapse.Core.Logging;
using Synapse.Core.Protocol;

public enum SynapseConnectionState
{
    Stopped,
    Connecting,
    Online,
    Offline,
    /// <summary>
    /// Set when a welcome check or a gateway close reports a policy version mismatch; the reconnect
    /// loop has returned by then.
    /// </summary>
    PolicyMismatch
}

public sealed class SynapseStateChangedEventArgs : EventArgs
{
    public SynapseStateChangedEventArgs(SynapseConnectionState state, ProtocolError? lastError)
    {
        State = state;
        LastError = lastError;
    }

    public SynapseConnectionState State { get; }
    public ProtocolError? LastError { get; }
}

/// <summary>
/// Outbound ws/wss transport to the Synapse gateway.
/// Handshake, heartbeats, and gateway-initiated requests dispatched to a handler.
/// Reconnects forever with exponential backoff and jitter. No persistent queue.
/// </summary>
public sealed partial class SynapseWebSocketClient : IAsyncDisposable
{
    private readonly SynapseWebSocketOptions _options;
    private readonly ISynapseLogger _logger;
    /// <summary>
    /// Allows one outgoing send at a time on the socket.
    /// </summary>
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly SemaphoreSlim _requestGate = new(1, 1);
    private readonly object _stateGate = new();
    private readonly object _requestsGate = new();
    /// <summary>
    /// Maps a request id to the cancellation source of its handler. Keys compare ordinally, so ids
    /// differing only in case are separate requests.
    /// </summary>
    private readonly Dictionary<string, CancellationTokenSource> _pendingRequests = new(StringComparer.Ordinal);
    /// <summary>
    /// Handler and BUSY tasks still running, kept so teardown can wait for them.
    /// </summary>
    private readonly HashSet<Task> _requestTasks = new();

    private ClientWebSocket? _socket;
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;
    private SynapseConnectionState _state = SynapseConnectionState.Stopped;
    private ProtocolError? _lastError;
    private WelcomeMessage? _lastWelcome;
    private SynapseRuntimeSettings _settings = SynapseRuntimeSettings.Default;
    /// <summary>
    /// Unix milliseconds of the last pong or welcome; zero until the first one is recorded.
    /// </summary>
    private long _lastPongUnixMs;
    /// <summary>
    /// Nonzero once DisposeAsync has started; StartAsync reads it to refuse a restart.
    /// </summary>
    private int _disposed;
    private int _reconnectCount;

    public SynapseWebSocketClient(SynapseWebSocketOptions options)
    {
        _options = options ?? throw new ArgumentNullException(nameof(options));
        ValidateOptions(options);
        _logger = options.Logger ?? NullSynapseLogger.Instance;
    }

    public event EventHandler<WelcomeMessage>? WelcomeReceived;
    public event EventHandler<SynapseStateChangedEventArgs>? StateChanged;
    public event EventHandler<ProtocolMessage>? MessageReceived;

    public SynapseConnectionState ConnectionState
    {
        get
        {
            lock (_stateGate)
            {
                return _state;
            }
        }
    }

    /// <summary>
    /// True only when the state is Online and the published socket is open; the socket state is
    /// read after the lock is released.
    /// </summary>
    public bool IsConnected
    {
        get
        {
            ClientWebSocket? socket;
            lock (_stateGate)
            {
                socket = _socket;
                if (_state != SynapseConnectionState.Online)
                {
                    return false;
                }
            }

            return socket?.State == WebSocketState.Open;
        }
    }

    public WelcomeMessage? LastWelcome
    {
        get
        {
            lock (_stateGate)
            {
                return _lastWelcome;
            }
        }
    }

    public ProtocolError? LastError
    {
        get
        {
            lock (_stateGate)
            {
                return _lastError;
            }
        }
    }

    public SynapseRuntimeSettings Settings => Volatile.Read(ref _settings);

    public int PendingRequestCount
    {
        get
        {
            lock (_requestsGate)
            {
                return _pendingRequests.Count;
            }
        }
    }

    /// <summary>Count of reconnection attempts since start.</summary>
    public int ReconnectCount => Volatile.Read(ref _reconnectCount);

    /// <summary>
    /// Returns as soon as the loop is scheduled; connection progress is reported through
    /// StateChanged. A finished loop can be started again, replacing the old cancellation source,
    /// but starting while a loop is running throws.
    /// </summary>
    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

        lock (_stateGate)
        {
            if (_loopTask is not null && !_loopTask.IsCompleted)
            {
                throw new InvalidOperationException("Synapse WebSocket client is already running.");
            }

            _loopCts?.Dispose();
            var loopCts = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            _loopCts = loopCts;
            _loopTask = Task.Run(() => RunAsync(loopCts.Token));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Cancels the loop first, so RunAsync sees the cancelled token after the close and does not
    /// reconnect. It then attempts a normal close and waits up to ten seconds for the loop to end.
    /// Failures are logged, not thrown.
    /// </summary>
    public async Task StopAsync(CancellationToken cancellationToken = default)
    {
        Task? loopTask;
        ClientWebSocket? socket;
        CancellationTokenSource? loopCts;

        lock (_stateGate)
        {
            loopTask = _loopTask;
            socket = _socket;
            loopCts = _loopCts;
        }

        loopCts?.Cancel();

        if (socket is not null && socket.State == WebSocketState.Open)
        {
            try
            {
                await socket.CloseAsync(
                    WebSocketCloseStatus.NormalClosure,
                    "shutdown",
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                _logger.Debug("Graceful close failed; the socket may already be gone.", ex);
            }
        }

        if (loopTask is not null)
        {
            try
            {
                await loopTask.WaitAsync(TimeSpan.FromSeconds(10)).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                _logger.Warn("The WebSocket loop did not stop within 10 seconds.");
            }
            catch (Exception ex)
            {
                _logger.Debug("The WebSocket loop ended with an error during shutdown.", ex);
            }
        }
    }

    /// <summary>
    /// Throws unless the state is Online and the socket is open. The socket can still close before
    /// the send, in which case SendAsync throws SynapseWebSocketClosedException.
    /// </summary>
    public async Task SendEventAsync(EventMessage message, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(message);

        ClientWebSocket socket;
        lock (_stateGate)
        {
            socket = _socket ?? throw new InvalidOperationException("Synapse is not connected.");
            if (_state != SynapseConnectionState.Online || socket.State != WebSocketState.Open)
            {
                throw new InvalidOperationException("Synapse is not connected.");
            }
        }

        await SendAsync(socket, message, cancellationToken).ConfigureAwait(false);
    }

    public async ValueTask DisposeAsync()
    {
        // The exchange makes disposal run only once, even when it is called concurrently.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }

        try
        {
            await StopAsync().ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _logger.Warn("Disposing the WebSocket client did not stop cleanly.", ex);
        }

        _sendLock.Dispose();
        _requestGate.Dispose();
    }

    /// <summary>
    /// attempt drives Backoff: each failed attempt adds one, up to 16, and a connection that had
    /// received the welcome resets it to 1. A stop result returns without reaching the final
    /// Stopped transition, so the terminal state it chose remains.
    /// </summary>
    private async Task RunAsync(CancellationToken loopToken)
    {
        var attempt = 0;
        SetState(SynapseConnectionState.Connecting);

        while (!loopToken.IsCancellationRequested)
        {
            ConnectionResult result;
            try
            {
                result = await ConnectAndReceiveAsync(loopToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (loopToken.IsCancellationRequested)
            {
                break;
            }
            catch (Exception ex)
            {
                SetLastError(Offline(ex));
                Interlocked.Increment(ref _reconnectCount);
                _logger.Warn(
                    $"WebSocket connection failed; reconnecting " +
                    $"(reconnect {ReconnectCount}).", ex);

                SetState(SynapseConnectionState.Offline);
                attempt = Math.Min(attempt + 1, 16);
                if (!await DelayBackoffAsync(attempt, loopToken).ConfigureAwait(false))
                {
                    break;
                }

                SetState(SynapseConnectionState.Connecting);
                continue;
            }

            if (loopToken.IsCancellationRequested)
            {
                break;
            }

            if (result.StopForever)
            {
                // In the shown code a stop result carries an error from validation or the
                // close-code mapping; the generic offline error is only a fallback.
                SetLastError(result.Error ?? Offline(new InvalidOperationException("The gateway closed the connection.")));
                SetState(result.TerminalState ?? SynapseConnectionState.Stopped);
                return;
            }

            SetState(SynapseConnectionState.Offline);
            if (result.Connected)
            {
                Interlocked.Increment(ref _reconnectCount);
                _logger.Info($"VelmeVex connection ended; reconnecting (reconnect {ReconnectCount}).");
            }

            attempt = result.Connected ? 1 : Math.Min(attempt + 1, 16);
            if (!await DelayBackoffAsync(attempt, loopToken).ConfigureAwait(false))
            {
                break;
            }

            SetState(SynapseConnectionState.Connecting);
        }

        SetState(SynapseConnectionState.Stopped);
    }

    private async Task<bool> DelayBackoffAsync(int attempt, CancellationToken cancellationToken)
    {
        var delay = Backoff(attempt);
        try
        {
            await Task.Delay(delay, cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
    }

    /// <summary>
    /// Doubles ReconnectMinMs per attempt up to ReconnectMaxMs, scales the result by a random
    /// factor between 0.8 and 1.2, then clamps it back into range. Example: min 1000, max 30000,
    /// attempt 3 gives 4000 ms before jitter and 3200 to 4800 ms after. Attempt 6 gives 32000,
    /// capped at 30000, and jitter above that is clamped back to 30000.
    /// </summary>
    private TimeSpan Backoff(int attempt)
    {
        var min = Math.Max(1, _options.ReconnectMinMs);
        var max = Math.Max(min, _options.ReconnectMaxMs);
        var exponent = Math.Clamp(attempt - 1, 0, 30);
        var unjittered = Math.Min(max, min * Math.Pow(2, exponent));
        var jitter = 0.8 + (Random.Shared.NextDouble() * 0.4);
        var delayMs = Math.Clamp((int)Math.Round(unjittered * jitter), min, max);
        return TimeSpan.FromMilliseconds(delayMs);
    }

    /// <summary>
    /// Connected means the welcome had been received. StopForever ends the reconnect loop with
    /// Error and TerminalState, where a null state means Stopped.
    /// </summary>
    private sealed record ConnectionResult(
        bool Connected,
        bool StopForever,
        ProtocolError? Error,
        SynapseConnectionState? TerminalState = null);

    /// <summary>
    /// Raised for a close frame or a send on a socket that is not open. It carries the close status
    /// so StopErrorForClose can classify it.
    /// </summary>
    private sealed class SynapseWebSocketClosedException : Exception
    {
        public SynapseWebSocketClosedException(WebSocketCloseStatus? closeStatus, string? description)
            : base(description is null ? "The WebSocket was closed." : $"The WebSocket was closed: {description}")
        {
            CloseStatus = closeStatus;
            CloseStatusDescription = description;
        }

        public WebSocketCloseStatus? CloseStatus { get; }

        public string? CloseStatusDescription { get; }
    }
}
