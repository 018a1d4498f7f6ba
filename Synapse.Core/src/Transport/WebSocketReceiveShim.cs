/*
 * Supplies a Memory<byte> receive for WebSocket where the framework offers only the ArraySegment
 * overload. The extension unwraps the memory to its backing array, calls the array-based receive,
 * and repackages the framework result as a ValueWebSocketReceiveResult.
 */
using System.Runtime.InteropServices;

namespace System.Net.WebSockets;

/// <summary>net48 has no Memory-based receive: the result and the overload SynapseWebSocketClient uses.</summary>
internal readonly struct ValueWebSocketReceiveResult(int count, WebSocketMessageType messageType, bool endOfMessage)
{
    public int Count { get; } = count;
    public WebSocketMessageType MessageType { get; } = messageType;
    public bool EndOfMessage { get; } = endOfMessage;
}

internal static class WebSocketReceiveShim
{
    public static async ValueTask<ValueWebSocketReceiveResult> ReceiveAsync(this WebSocket socket, Memory<byte> buffer, CancellationToken cancellationToken)
    {
        // Memory that no managed array backs, such as native memory, is refused rather than
        // copied, so the socket always writes straight into the caller's buffer.
        if (!MemoryMarshal.TryGetArray<byte>(buffer, out var segment))
            throw new ArgumentException("The receive buffer must be backed by an array.", nameof(buffer));
        var result = await socket.ReceiveAsync(segment, cancellationToken).ConfigureAwait(false);
        return new ValueWebSocketReceiveResult(result.Count, result.MessageType, result.EndOfMessage);
    }
}
