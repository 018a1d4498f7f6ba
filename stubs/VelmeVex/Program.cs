// Stand-in for the VelmeVex gateway (a server that can't be had here): a small working
// replacement on HttpListener that mints pairing tokens, pairs connectors, holds their WebSockets
// and relays the requests a VelmeVex user sends over HTTP. Everything is kept in memory.
using System.Collections.Concurrent;
using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var options = GatewayOptions.Parse(args);
await new Gateway(options).RunAsync();

internal sealed record GatewayOptions(int Port, bool ReadOnly, int PreviewRows, int ArtifactThresholdBytes, int PolicyVersion, int HeartbeatSeconds)
{
    public static GatewayOptions Parse(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i + 1 < args.Length; i += 2)
            values[args[i].TrimStart('-')] = args[i + 1];
        int Number(string name, int fallback) => values.TryGetValue(name, out var text) ? int.Parse(text) : fallback;
        return new GatewayOptions(
            Number("port", 5080),
            values.TryGetValue("read-only", out var readOnly) && bool.Parse(readOnly),
            Number("preview-rows", 30),
            Number("artifact-threshold", 256 * 1024),
            Number("policy-version", 1),
            Number("heartbeat", 20));
    }
}

internal sealed class Connector(string id, string tenantId, string deviceToken)
{
    public string Id { get; } = id;
    public string TenantId { get; } = tenantId;
    public string DeviceToken { get; } = deviceToken;
    public WebSocket? Socket;
    public volatile bool SaidHello;
    public readonly SemaphoreSlim SendLock = new(1, 1);
    public readonly ConcurrentDictionary<string, TaskCompletionSource<string>> Pending = new();
    public readonly List<JsonNode> Events = [];
}

internal sealed class Gateway(GatewayOptions options)
{
    private readonly string _baseUrl = $"http://127.0.0.1:{options.Port}";
    private readonly string _tenantId = "tenant-" + Mint(4);
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly ConcurrentDictionary<string, Connector> _byId = new();
    private readonly ConcurrentDictionary<string, Connector> _byDeviceToken = new();
    private readonly ConcurrentDictionary<string, string> _artifacts = new();

    public async Task RunAsync()
    {
        using var listener = new HttpListener();
        listener.Prefixes.Add(_baseUrl + "/");
        listener.Start();
        Console.WriteLine($"VelmeVex stand-in listening on {_baseUrl}");
        NewConnectionString();
        while (true)
        {
            var context = await listener.GetContextAsync();
            _ = Task.Run(() => HandleAsync(context));
        }
    }

    private string NewConnectionString()
    {
        var token = Mint(12);
        _tokens[token] = true;
        var connection = $"velmevex://pair?url={Uri.EscapeDataString(_baseUrl)}&token={token}";
        Console.WriteLine("Connection string: " + connection);
        return connection;
    }

    private async Task HandleAsync(HttpListenerContext context)
    {
        var request = context.Request;
        var parts = request.Url!.AbsolutePath.Trim('/').Split('/');
        try
        {
            switch (request.HttpMethod, parts)
            {
                case ("POST", ["api", "pairing-tokens"]):
                    await ReplyAsync(context, 200, new JsonObject { ["connectionString"] = NewConnectionString() });
                    break;
                case ("POST", ["api", "connectors", "pair"]):
                    await PairAsync(context);
                    break;
                case ("GET", ["api", "connectors", "ws"]) when request.IsWebSocketRequest:
                    await ConnectAsync(context);
                    break;
                case ("POST", ["api", "connectors", var id, "requests"]):
                    await RelayAsync(context, id);
                    break;
                case ("POST", ["api", "connectors", var id, "requests", var requestId, "cancel"]):
                    await CancelAsync(context, id, requestId);
                    break;
                case ("POST", ["api", "connectors", var id, "close"]):
                    await CloseAsync(context, id);
                    break;
                case ("GET", ["api", "connectors", var id, "events"]) when _byId.TryGetValue(id, out var connector):
                    JsonArray events;
                    lock (connector.Events) events = new JsonArray(connector.Events.Select(e => e.DeepClone()).ToArray());
                    await ReplyAsync(context, 200, events);
                    break;
                case ("POST", ["api", "connectors", var id, "artifacts"]):
                    await StoreArtifactAsync(context, id);
                    break;
                case ("GET", ["api", "artifacts", var artifactId]) when _artifacts.TryGetValue(artifactId, out var body):
                    await ReplyAsync(context, 200, JsonNode.Parse(body));
                    break;
                default:
                    await ReplyAsync(context, 404, Error("No such endpoint: " + request.HttpMethod + " " + request.Url.AbsolutePath));
                    break;
            }
        }
        catch (Exception exception) when (exception is JsonException or FormatException or InvalidOperationException)
        {
            await ReplyAsync(context, 400, Error(exception.Message));
        }
    }

    private async Task PairAsync(HttpListenerContext context)
    {
        var body = await ReadJsonAsync(context);
        var token = body?["token"]?.GetValue<string>() ?? "";
        if (!_tokens.TryRemove(token, out _))
        {
            await ReplyAsync(context, 400, Error("This pairing token is unknown or has already been used. Create a new connection string."));
            return;
        }

        var connector = new Connector("conn-" + Mint(6), _tenantId, Mint(24));
        _byId[connector.Id] = connector;
        _byDeviceToken[connector.DeviceToken] = connector;
        Console.WriteLine($"Paired {connector.Id} ({body?["machineName"]}, Synapse {body?["synapseVersion"]})");
        await ReplyAsync(context, 200, new JsonObject
        {
            ["connectorId"] = connector.Id,
            ["tenantId"] = connector.TenantId,
            ["deviceToken"] = connector.DeviceToken,
        });
    }

    private async Task ConnectAsync(HttpListenerContext context)
    {
        var socket = (await context.AcceptWebSocketAsync(null)).WebSocket;
        if (!_byDeviceToken.TryGetValue(BearerToken(context.Request), out var connector))
        {
            await CloseQuietlyAsync(socket, 4003, "unknown device token");
            await DrainAsync(socket);
            return;
        }

        if (Interlocked.Exchange(ref connector.Socket, socket) is { } older)
            await CloseQuietlyAsync(older, 4001, "replaced by a newer connection");
        connector.SaidHello = false;
        Console.WriteLine($"{connector.Id} connected");
        await SendAsync(connector, socket, new JsonObject
        {
            ["type"] = "welcome",
            ["protocolVersion"] = 1,
            ["tenantId"] = connector.TenantId,
            ["connectorId"] = connector.Id,
            ["readOnly"] = options.ReadOnly,
            ["heartbeatSeconds"] = options.HeartbeatSeconds,
            ["previewRows"] = options.PreviewRows,
            ["artifactThresholdBytes"] = options.ArtifactThresholdBytes,
            ["policyVersion"] = options.PolicyVersion,
        });
        try
        {
            while (await ReceiveAsync(socket) is { } text)
            {
                var message = JsonNode.Parse(text)!;
                switch (message["type"]?.GetValue<string>())
                {
                    case "hello":
                        connector.SaidHello = true;
                        Console.WriteLine($"{connector.Id} said hello: {message["accountBook"]} on {message["server"]} as {message["autocountUser"]}");
                        break;
                    case "ping":
                        await SendAsync(connector, socket, new JsonObject { ["type"] = "pong", ["id"] = message["id"]?.DeepClone(), ["ts"] = message["ts"]?.DeepClone() });
                        break;
                    case "response" when connector.Pending.TryRemove(message["id"]?.GetValue<string>() ?? "", out var waiter):
                        waiter.TrySetResult(text);
                        break;
                    case "event":
                        lock (connector.Events) connector.Events.Add(message);
                        break;
                }
            }
        }
        catch (Exception exception) when (exception is WebSocketException or JsonException or OperationCanceledException)
        {
            Console.WriteLine($"{connector.Id} connection failed: {exception.Message}");
        }
        finally
        {
            Interlocked.CompareExchange(ref connector.Socket, null, socket);
            Console.WriteLine($"{connector.Id} disconnected ({socket.CloseStatus?.ToString() ?? "no close status"})");
        }
    }

    private async Task RelayAsync(HttpListenerContext context, string id)
    {
        // A connector that has just connected gets a moment to say hello.
        for (var i = 0; i < 50 && Connected(id) is ({ SaidHello: false }, _); i++)
            await Task.Delay(100);
        if (Connected(id) is not ({ SaidHello: true } connector, var socket))
        {
            await ReplyAsync(context, 409, Error($"Connector '{id}' is not connected."));
            return;
        }

        var body = await ReadJsonAsync(context) ?? throw new JsonException("The request body must be a JSON object.");
        var requestId = "req-" + Mint(8);
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        connector.Pending[requestId] = waiter;
        Console.WriteLine($"{id} <- {requestId} {body["method"]}");
        await SendAsync(connector, socket, new JsonObject
        {
            ["type"] = "request",
            ["id"] = requestId,
            ["method"] = body["method"]?.DeepClone(),
            ["params"] = body["params"]?.DeepClone() ?? new JsonObject(),
            ["idempotencyKey"] = body["idempotencyKey"]?.DeepClone(),
            ["timeoutMs"] = body["timeoutMs"]?.DeepClone(),
        });
        var timeout = TimeSpan.FromMilliseconds(body["timeoutMs"]?.GetValue<int>() ?? 60_000);
        if (await Task.WhenAny(waiter.Task, Task.Delay(timeout)) != waiter.Task)
        {
            connector.Pending.TryRemove(requestId, out _);
            await ReplyAsync(context, 504, Error($"The connector did not answer {requestId} in time."));
            return;
        }

        await ReplyAsync(context, 200, JsonNode.Parse(await waiter.Task));
    }

    private async Task CancelAsync(HttpListenerContext context, string id, string requestId)
    {
        if (Connected(id) is not (var connector, var socket))
        {
            await ReplyAsync(context, 409, Error($"Connector '{id}' is not connected."));
            return;
        }

        await SendAsync(connector, socket, new JsonObject
        {
            ["type"] = "cancel",
            ["id"] = "cancel-" + Mint(8),
            ["requestId"] = requestId,
            ["reason"] = "Cancelled by the VelmeVex user.",
        });
        await ReplyAsync(context, 202, new JsonObject { ["sent"] = true });
    }

    private async Task CloseAsync(HttpListenerContext context, string id)
    {
        if (Connected(id) is not (_, var socket) || !int.TryParse(context.Request.QueryString["code"], out var code))
        {
            await ReplyAsync(context, 409, Error($"Connector '{id}' is not connected, or no close code was given."));
            return;
        }

        await CloseQuietlyAsync(socket, code, "closed by the VelmeVex user");
        await ReplyAsync(context, 200, new JsonObject { ["closed"] = code });
    }

    /// <summary>The connector and its socket, while it is connected.</summary>
    private (Connector Connector, WebSocket Socket)? Connected(string id)
        => _byId.TryGetValue(id, out var connector) && connector.Socket is { } socket ? (connector, socket) : null;

    private async Task StoreArtifactAsync(HttpListenerContext context, string id)
    {
        if (!_byDeviceToken.TryGetValue(BearerToken(context.Request), out var connector) || connector.Id != id)
        {
            await ReplyAsync(context, 401, Error("Unknown device token for this connector."));
            return;
        }

        var body = await ReadJsonAsync(context) ?? throw new JsonException("The artifact body must be a JSON object.");
        var artifactId = "art-" + Mint(8);
        _artifacts[artifactId] = body.ToJsonString();
        Console.WriteLine($"{id} uploaded {artifactId} ({body["rowCount"]} rows)");
        await ReplyAsync(context, 200, new JsonObject
        {
            ["artifactId"] = artifactId,
            ["expiresAt"] = DateTimeOffset.UtcNow.AddDays(1).ToUnixTimeMilliseconds(),
        });
    }

    private static async Task SendAsync(Connector connector, WebSocket socket, JsonObject message)
    {
        var bytes = Encoding.UTF8.GetBytes(message.ToJsonString());
        await connector.SendLock.WaitAsync();
        try
        {
            await socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            connector.SendLock.Release();
        }
    }

    /// <summary>The next text message, or null once the socket closes.</summary>
    private static async Task<string?> ReceiveAsync(WebSocket socket)
    {
        var buffer = new byte[16 * 1024];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
        }
    }

    private static async Task DrainAsync(WebSocket socket)
    {
        try
        {
            while (await ReceiveAsync(socket) is not null)
            {
            }
        }
        catch (WebSocketException)
        {
        }
    }

    private static async Task CloseQuietlyAsync(WebSocket socket, int code, string reason)
    {
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            await socket.CloseOutputAsync((WebSocketCloseStatus)code, reason, timeout.Token);
        }
        catch (Exception exception) when (exception is WebSocketException or OperationCanceledException or ObjectDisposedException)
        {
            socket.Abort();
        }
    }

    private static string BearerToken(HttpListenerRequest request)
    {
        var header = request.Headers["Authorization"] ?? "";
        return header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
    }

    private static async Task<JsonNode?> ReadJsonAsync(HttpListenerContext context)
    {
        using var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
        return JsonNode.Parse(await reader.ReadToEndAsync());
    }

    private static async Task ReplyAsync(HttpListenerContext context, int status, JsonNode? body)
    {
        var bytes = Encoding.UTF8.GetBytes(body?.ToJsonString() ?? "null");
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json";
        await context.Response.OutputStream.WriteAsync(bytes);
        context.Response.Close();
    }

    private static JsonObject Error(string message) => new() { ["error"] = message };

    private static string Mint(int bytes) => Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
}
