/*
 * End-to-end tests that run the connector's pairing client and WebSocket client against a
 * separately launched gateway process. VelmeVexStandIn is an xUnit class fixture, so one process
 * is started before the first test in GatewayTests and killed after the last. Every test shares
 * its port, HttpClient and server state. Each test pairs afresh through PairAsync to get its own
 * connector id and device token, so no test depends on another's connector. A test then builds a
 * SynapseWebSocketClient with Client, waits with WaitFor until it is connected, drives the gateway
 * over HTTP through Relay or Post, and checks the JSON it returns.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Synapse.Core.Artifacts;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Pairing;
using Synapse.Core.Protocol;
using Synapse.Core.Runtime;
using Synapse.Core.Testing;
using Synapse.Core.Transport;
using Xunit;

namespace Synapse.Tests;

/// <summary>The VelmeVex stand-in, started once for these tests on a port of its own.</summary>
public sealed class VelmeVexStandIn : IDisposable
{
    /// <summary>
    /// The gateway child process; its standard output is redirected so the constructor can wait for
    /// the readiness line, and Dispose kills it.
    /// </summary>
    private readonly Process _process;

    /// <summary>
    /// Starts the built gateway DLL under dotnet on a random port and returns only after the
    /// process prints its connection string, so no test runs before the gateway is listening.
    /// </summary>
    public VelmeVexStandIn()
    {
        // Walks up from the test assembly's folder until it finds a directory holding Synapse.sln;
        // if none is found, dir ends null and the dir! dereference below throws while building the
        // path.
        var dir = new FileInfo(new Uri(typeof(VelmeVexStandIn).Assembly.CodeBase).LocalPath).Directory;
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Synapse.sln"))) dir = dir.Parent;
        // Random.Next excludes its upper bound, so the port lies between 41000 and 48999.
        Port = new Random().Next(41000, 49000);
        BaseUrl = $"http://127.0.0.1:{Port}";
        // The threshold of 16 passed here is what
        // TheConnectorAnswersRelayedRequestsAndUploadsLargeResults later reads back as
        // host.ArtifactThresholdBytes. UseShellExecute must be false for standard output to be
        // redirected.
        _process = Process.Start(new ProcessStartInfo("dotnet",
            $"\"{Path.Combine(dir!.FullName, "stubs", "VelmeVex", "bin", "VelmeVex.dll")}\" --port {Port} --artifact-threshold 16 --heartbeat 1")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Discards output lines until the readiness line appears; if the process exits first,
        // ReadLine returns null and the loop ends with line null.
        string? line;
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.StartsWith("Connection string: ", StringComparison.Ordinal))
        {
        }

        // A null line fails fixture construction, and with it every test in the class.
        Assert.NotNull(line);
        // Keeps draining and discarding the rest of standard output in the background, so the
        // child never stalls on a full pipe.
        _ = _process.StandardOutput.ReadToEndAsync();
    }

    public int Port { get; }
    public string BaseUrl { get; }
    /// <summary>
    /// The 30-second timeout bounds every relay call, including the one in the cancel test that
    /// stays open until the request is cancelled.
    /// </summary>
    public HttpClient Http { get; } = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>
    /// Asks the gateway for a fresh pairing token and parses its connectionString field. Each
    /// string can pair only once, as PairingStoresTheDeviceTokenAndRefusesAUsedToken shows.
    /// </summary>
    public async Task<ConnectionString> NewConnectionStringAsync()
        => ConnectionString.Parse(JsonDocument.Parse(await Post("/api/pairing-tokens", "{}")).RootElement.GetProperty("connectionString").GetString()!);

    /// <summary>
    /// PostAsync does not throw on an error status, so error replies reach the tests as JSON bodies
    /// to inspect rather than as exceptions.
    /// </summary>
    public async Task<string> Post(string path, string json)
    {
        using var response = await Http.PostAsync(BaseUrl + path, new StringContent(json, Encoding.UTF8, "application/json"));
        return await response.Content.ReadAsStringAsync();
    }

    public void Dispose()
    {
        _process.Kill();
        _process.Dispose();
    }
}

/// <summary>
/// xUnit passes the shared fixture instance into the primary constructor because of IClassFixture.
/// </summary>
public sealed class GatewayTests(VelmeVexStandIn gateway) : IClassFixture<VelmeVexStandIn>
{
    /// <summary>
    /// Pairs a new connector using an in-memory secret store and no logging, and returns the store
    /// so a caller can read what pairing saved.
    /// </summary>
    private async Task<(PairResponse Paired, InMemorySecretStore Secrets)> PairAsync()
    {
        var secrets = new InMemorySecretStore();
        var paired = await new PairingClient(gateway.Http, secrets, NullSynapseLogger.Instance).PairAsync(await gateway.NewConnectionStringAsync());
        return (paired, secrets);
    }

    /// <summary>
    /// Reconnect delays of 50 to 200 ms keep reconnect checks fast. With maxPending set to 1, a
    /// second concurrent request is answered BUSY. Setting deviceToken replaces the paired token so
    /// a rejected identity can be tried.
    /// </summary>
    private SynapseWebSocketClient Client(PairResponse paired, Func<RequestMessage, CancellationToken, Task<ResponseMessage>> handler, int maxPending = 50, string? deviceToken = null)
        => new(new SynapseWebSocketOptions
        {
            WebSocketUrl = $"ws://127.0.0.1:{gateway.Port}/api/connectors/ws",
            DeviceToken = deviceToken ?? paired.DeviceToken,
            ConnectorId = paired.ConnectorId,
            Handler = handler,
            AccountBook = StandIn.Book,
            ReconnectMinMs = 50,
            ReconnectMaxMs = 200,
            MaxPendingRequests = maxPending,
        });

    /// <summary>
    /// Polls up to 200 times, 50 ms apart, which is about 10 seconds. It then asserts once more, so
    /// a timeout fails as an assertion instead of hanging.
    /// </summary>
    private static async Task WaitFor(Func<bool> condition)
    {
        for (var i = 0; i < 200 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    /// <summary>
    /// Posts a method and params to the gateway's request endpoint for the connector and returns
    /// the connector's reply envelope (ok, result or error) as parsed JSON.
    /// </summary>
    private async Task<JsonElement> Relay(string connectorId, object body)
        => JsonDocument.Parse(await gateway.Post($"/api/connectors/{connectorId}/requests", JsonSerializer.Serialize(body))).RootElement;

    /// <summary>
    /// Carries the request's Id, so the reply answers that particular request.
    /// </summary>
    private static ResponseMessage Answer(RequestMessage request)
        => new() { Id = request.Id, Ok = true, Result = JsonDocument.Parse("{}").RootElement };

    [Fact]
    public async Task PairingStoresTheDeviceTokenAndRefusesAUsedToken()
    {
        var connection = await gateway.NewConnectionStringAsync();
        var secrets = new InMemorySecretStore();
        var client = new PairingClient(gateway.Http, secrets, NullSynapseLogger.Instance);

        var paired = await client.PairAsync(connection);
        // Reuses the same connection string; its token was consumed by the first pairing, so this
        // call must throw PairingException.
        var reused = await Assert.ThrowsAsync<PairingException>(() => client.PairAsync(connection));

        // Pairing stores the device token in the secret store under a key built from the connector
        // id.
        Assert.True(secrets.TryGet(SynapseSecrets.DeviceToken(paired.ConnectorId), out var token));
        Assert.Equal(paired.DeviceToken, token);
        Assert.Contains("already been used", reused.Message);
    }

    [Fact]
    public async Task TheConnectorAnswersRelayedRequestsAndUploadsLargeResults()
    {
        var (paired, _) = await PairAsync();
        // ReadOnly false and AllowWrites true must both be set for the approved SaveItem below to
        // run.
        var config = new SynapseConfig
        {
            AutoCountServer = StandIn.Server, AutoCountBook = StandIn.Book, AutoCountUsername = StandIn.User,
            ConnectorId = paired.ConnectorId, VelmeVexBaseUrl = gateway.BaseUrl, ReadOnly = false, AllowWrites = true,
        };
        // The journal sits in a new temp folder on each run, so no earlier recorded request is
        // replayed.
        using var journal = new RequestJournal(Path.Combine(Path.GetTempPath(), "synapse-gw-" + Guid.NewGuid().ToString("N"), "journal.db"));
        using var host = new AutoCountRuntimeHost(options => new GeneratedAutoCountRuntime(options), config, journal, new ArtifactUploader(gateway.Http));
        await host.LoginAsync(StandIn.Password, default);
        host.DeviceToken = paired.DeviceToken;
        await using var client = Client(paired, host.HandleAsync);
        // Applies the gateway's settings to the host when the welcome arrives; that is how
        // ArtifactThresholdBytes becomes 16.
        client.WelcomeReceived += (_, _) => host.ApplyServerSettings(client.Settings);
        // Each uploaded artifact is announced to the gateway as an event over the same socket; the
        // final WaitFor looks for its id in the event list.
        host.ArtifactUploaded = (message, token) => client.SendEventAsync(message, token);
        await client.StartAsync();
        await WaitFor(() => client.IsConnected);

        var ping = await Relay(paired.ConnectorId, new { method = "ping", @params = new { } });
        var unknown = await Relay(paired.ConnectorId, new { method = "bogus", @params = new { } });
        // A setProperty with these params is expected back as INVALID_ARGUMENT.
        var noKey = await Relay(paired.ConnectorId, new { method = "setProperty", @params = new { requestId = "s", handle = "h", name = "n", value = 1 } });
        // An approved save, so the later GetItems returns a row and its result exceeds the 16-byte
        // threshold.
        var saved = await Relay(paired.ConnectorId, new
        {
            method = "invoke",
            @params = new { requestId = "gw-save", typeName = "ItemDataAccess", method = "SaveItem", args = new[] { new { ItemCode = "GW-1" } }, approval = new { approved = true, approvalId = "a", approver = "o" } },
        });
        var rows = await Relay(paired.ConnectorId, new { method = "invoke", @params = new { requestId = "gw-rows", typeName = "ItemDataAccess", method = "GetItems" } });

        Assert.Equal(StandIn.Book, ping.GetProperty("result").GetProperty("accountBook").GetString());
        Assert.Equal(16, host.ArtifactThresholdBytes);
        Assert.Equal("UNSUPPORTED", unknown.GetProperty("error").GetProperty("code").GetString());
        Assert.True(saved.GetProperty("ok").GetBoolean());
        Assert.Equal("INVALID_ARGUMENT", noKey.GetProperty("error").GetProperty("code").GetString());
        var artifactId = rows.GetProperty("result").GetProperty("artifact").GetProperty("artifactId").GetString();
        // Fetches the uploaded artifact back from the gateway to check that it holds both the JSON
        // and the CSV forms.
        var stored = JsonDocument.Parse(await gateway.Http.GetStringAsync($"{gateway.BaseUrl}/api/artifacts/{artifactId}")).RootElement;
        Assert.Contains("GW-1", stored.GetProperty("json").GetString());
        Assert.StartsWith("ItemCode,Description,UnitPrice", stored.GetProperty("csv").GetString());
        // Polls the event list because the artifact event is sent asynchronously; .Result blocks
        // because the predicate is synchronous.
        await WaitFor(() => gateway.Http.GetStringAsync($"{gateway.BaseUrl}/api/connectors/{paired.ConnectorId}/events").Result.Contains(artifactId!));
    }

    [Fact]
    public async Task RunningRequestsCanBeCancelledAndExtraOnesAreBusy()
    {
        var (paired, _) = await PairAsync();
        // Completes when the handler starts, which gives the test the request id it needs for the
        // cancel URL.
        var running = new TaskCompletionSource<string>();
        await using var client = Client(paired, async (request, token) =>
        {
            running.TrySetResult(request.Id);
            // Never completes unless the token is cancelled, so the first request stays pending.
            await Task.Delay(Timeout.Infinite, token);
            return Answer(request);
        }, maxPending: 1);
        await client.StartAsync();
        await WaitFor(() => client.IsConnected);

        // Not awaited yet: the HTTP call stays open until the pending request ends.
        var slow = Relay(paired.ConnectorId, new { method = "ping", @params = new { } });
        var requestId = await running.Task.WaitAsync(TimeSpan.FromSeconds(10));
        // With maxPending set to 1 and one request already running, this second request is refused
        // as BUSY.
        var busy = await Relay(paired.ConnectorId, new { method = "ping", @params = new { } });
        // Cancelling cancels the handler's token, and the first relay then ends with CANCELLED.
        await gateway.Post($"/api/connectors/{paired.ConnectorId}/requests/{requestId}/cancel", "{}");

        Assert.Equal("BUSY", busy.GetProperty("error").GetProperty("code").GetString());
        Assert.Equal("CANCELLED", (await slow).GetProperty("error").GetProperty("code").GetString());
    }

    [Fact]
    public async Task CloseCodesStopOrReconnectTheConnector()
    {
        var (paired, _) = await PairAsync();
        await using var client = Client(paired, (request, _) => Task.FromResult(Answer(request)));
        await client.StartAsync();
        await WaitFor(() => client.IsConnected);

        // After close code 1011 the client reconnects by itself, and ReconnectCount records it.
        await gateway.Post($"/api/connectors/{paired.ConnectorId}/close?code=1011", "{}");
        await WaitFor(() => client.ReconnectCount > 0 && client.IsConnected);
        // A second client with the same identity displaces the first. The first client stops
        // instead of reconnecting and reports the displacement message.
        await using var replacement = Client(paired, (request, _) => Task.FromResult(Answer(request)));
        await replacement.StartAsync();
        await WaitFor(() => client.ConnectionState == SynapseConnectionState.Stopped && replacement.IsConnected);
        Assert.Equal("This connector was connected from another Synapse instance.", client.LastError!.UserMessage);

        // Close code 4002 leaves the replacement client in PolicyMismatch rather than
        // reconnecting.
        await gateway.Post($"/api/connectors/{paired.ConnectorId}/close?code=4002", "{}");
        await WaitFor(() => replacement.ConnectionState == SynapseConnectionState.PolicyMismatch);

        // The gateway never issued this device token, so the client stops with an error telling
        // the user to pair again.
        await using var stranger = Client(paired, (request, _) => Task.FromResult(Answer(request)), deviceToken: "not-issued");
        await stranger.StartAsync();
        await WaitFor(() => stranger.ConnectionState == SynapseConnectionState.Stopped && stranger.LastError is not null);
        Assert.Equal("This connector is no longer authorized. Pair it again.", stranger.LastError!.UserMessage);
    }
}
