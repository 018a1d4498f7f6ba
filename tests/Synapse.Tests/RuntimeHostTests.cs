/*
 * Drives AutoCountRuntimeHost directly through HandleAsync, with no socket, and checks the
 * response envelopes it builds. xUnit makes a new instance per test, so each test gets a fresh
 * temp folder, journal and logged-in host. _config is the same object the host holds, so a test
 * can change PreviewRows, AllowWrites or VelmeVexBaseUrl partway through and the next request sees
 * the change. Requests go through Request, Send and Invoke, with invoke calls aimed at the item
 * data-access type; Ok asserts success and unwraps the result.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using Synapse.Core.Artifacts;
using Synapse.Core.Config;
using Synapse.Core.Protocol;
using Synapse.Core.Runtime;
using Xunit;

namespace Synapse.Tests;

/// <summary>AutoCountRuntimeHost over GeneratedAutoCountRuntime and a RequestJournal, as the App joins them.</summary>
public sealed class RuntimeHostTests : IDisposable
{
    /// <summary>
    /// Full type name; the short name ItemDataAccess also resolves, as
    /// CatalogRequestsAreAnsweredFromTheSdk shows.
    /// </summary>
    private const string Items = "AutoCount.Stock.ItemDataAccess";
    /// <summary>
    /// Sent with writes; without an approval, a write is refused as needing approval.
    /// </summary>
    private static readonly object Approved = new { approved = true, approvalId = "ap-1", approver = "owner" };
    /// <summary>
    /// A unique folder per test instance, so journals from different tests never share a file.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "synapse-host-" + Guid.NewGuid().ToString("N"));
    private readonly SynapseConfig _config = new()
    {
        AutoCountServer = StandIn.Server,
        AutoCountBook = StandIn.Book,
        AutoCountUsername = StandIn.User,
        ConnectorId = "conn-1",
        ReadOnly = false,
        AllowWrites = true,
    };
    /// <summary>
    /// Opened once per test and shared by every host created in that test, including the
    /// replacement built in the artifact test.
    /// </summary>
    private readonly RequestJournal _journal;
    /// <summary>
    /// Not readonly because LargeResultsGoUpAsAnArtifactWithCsv swaps in a host that has an
    /// uploader; Dispose then disposes whichever host is current.
    /// </summary>
    private AutoCountRuntimeHost _host;

    public RuntimeHostTests()
    {
        _journal = new RequestJournal(Path.Combine(_dir, "journal.db"));
        _host = NewHost();
    }

    public void Dispose()
    {
        // The host is disposed before the journal it records into.
        _host.Dispose();
        _journal.Dispose();
    }

    /// <summary>
    /// Logs in synchronously because the constructor calls it. A null uploader gives a host with no
    /// artifact upload.
    /// </summary>
    private AutoCountRuntimeHost NewHost(ArtifactUploader? uploader = null)
    {
        var host = new AutoCountRuntimeHost(options => new GeneratedAutoCountRuntime(options), _config, _journal, uploader);
        host.LoginAsync(StandIn.Password, default).GetAwaiter().GetResult();
        return host;
    }

    /// <summary>
    /// An empty id makes a new GUID. Params are serialized with ProtocolJson.Options, the same
    /// options the protocol types use.
    /// </summary>
    internal static RequestMessage Request(string method, object parameters, string id = "")
        => new() { Id = id.Length > 0 ? id : Guid.NewGuid().ToString("N"), Method = method, Params = JsonSerializer.SerializeToElement(parameters, ProtocolJson.Options) };

    private Task<ResponseMessage> Send(string method, object parameters) => _host.HandleAsync(Request(method, parameters), default);

    /// <summary>
    /// Each invoke carries a requestId, new unless one is given so a retry can reuse it, and a
    /// threadId that defaults to t1, which handle ownership is keyed on.
    /// </summary>
    private Task<ResponseMessage> Invoke(string method, object? args = null, object? approval = null, string? requestId = null, string? instance = null, string threadId = "t1")
        => Send("invoke", new { requestId = requestId ?? Guid.NewGuid().ToString("N"), threadId, typeName = Items, method, args, approval, instance });

    /// <summary>
    /// On failure, the assertion message is the host's error message.
    /// </summary>
    private static JsonElement Ok(ResponseMessage response)
    {
        Assert.True(response.Ok, response.Error?.Message);
        return response.Result!.Value;
    }

    /// <summary>
    /// An approved single-item save with a description and a unit price of 2.5; Ok makes any
    /// refusal fail the test.
    /// </summary>
    private async Task SaveItem(string code)
        => Ok(await Invoke("SaveItem", new[] { new { ItemCode = code, Description = "Item " + code, UnitPrice = 2.5 } }, Approved));

    [Fact]
    public async Task ConnectionTesterLogsInAndExplainsFailures()
    {
        var tester = new AutoCountConnectionTester();
        var good = await tester.TestAsync(new AutoCountConnectionSettings(StandIn.Server, StandIn.Book, StandIn.User, StandIn.Password));
        var wrong = await tester.TestAsync(new AutoCountConnectionSettings(StandIn.Server, StandIn.Book, StandIn.User, "nope"));
        // An empty account book is rejected by the required-fields check, which the next
        // assertions tell apart from a refused login.
        var missing = await tester.TestAsync(new AutoCountConnectionSettings(StandIn.Server, "", StandIn.User, StandIn.Password));

        Assert.True(good.Success, good.Error);
        Assert.Equal((StandIn.Book, StandIn.Server, StandIn.User, "1.0.0.0"), (good.AccountBook, good.Server, good.User, good.SdkVersion));
        Assert.Equal($"AutoCount refused the login of '{StandIn.User}' to '{StandIn.Book}' on '{StandIn.Server}'.", wrong.Error);
        Assert.Equal("AutoCount server, account book and username are required.", missing.Error);
    }

    [Fact]
    public async Task CatalogRequestsAreAnsweredFromTheSdk()
    {
        var ping = Ok(await Send("ping", new { }));
        var types = Ok(await Send("listTypes", new { query = "ItemDataAccess" }));
        var described = Ok(await Send("describeType", new { typeName = "ItemDataAccess" }));
        var search = Ok(await Send("searchMethods", new { query = "SaveItem" }));

        Assert.True(ping.GetProperty("loggedIn").GetBoolean());
        Assert.Equal(StandIn.User, ping.GetProperty("autocountUser").GetString());
        Assert.Equal(Items, types.GetProperty("types")[0].GetProperty("name").GetString());
        Assert.Equal(Items, described.GetProperty("type").GetString());
        Assert.Contains(described.GetProperty("methods").EnumerateArray(), m => m.GetProperty("name").GetString() == "GetItems");
        Assert.Equal(1, search.GetProperty("total").GetInt32());
        // describeType without typeName is answered INVALID_ARGUMENT rather than an empty type.
        Assert.Equal("INVALID_ARGUMENT", (await Send("describeType", new { })).Error!.Code);
    }

    [Fact]
    public async Task ReadsReturnAPreviewOfTheRows()
    {
        // With PreviewRows at 1 and two saved rows, the preview holds one row and is marked
        // truncated, while resultJson still carries every row, including PV-2.
        _config.PreviewRows = 1;
        await SaveItem("PV-1");
        await SaveItem("PV-2");

        var result = Ok(await Invoke("GetItems"));
        var preview = result.GetProperty("preview");

        Assert.Equal(1, preview.GetProperty("rows").GetArrayLength());
        Assert.True(preview.GetProperty("truncated").GetBoolean());
        Assert.Equal(new[] { "ItemCode", "Description", "UnitPrice" }, preview.GetProperty("columns").EnumerateArray().Select(c => c.GetString()));
        Assert.Contains("PV-2", result.GetProperty("resultJson").GetString());
    }

    [Fact]
    public async Task LargeResultsGoUpAsAnArtifactWithCsv()
    {
        // A local HttpListener on a port from 20000 to 39999 answers one upload and returns the
        // path, the Authorization header and the body it received.
        var port = new Random().Next(20000, 40000);
        using var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        _config.VelmeVexBaseUrl = $"http://127.0.0.1:{port}";
        var upload = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = new StreamReader(context.Request.InputStream).ReadToEnd();
            var reply = Encoding.UTF8.GetBytes("{\"artifactId\":\"art-1\",\"expiresAt\":99}");
            context.Response.OutputStream.Write(reply, 0, reply.Length);
            context.Response.Close();
            return (context.Request.Url!.AbsolutePath, context.Request.Headers["Authorization"], body);
        });
        using var http = new HttpClient();
        // Replaces the default host, which has no uploader, with one that uploads through a plain
        // HttpClient.
        _host.Dispose();
        _host = NewHost(new ArtifactUploader(http));
        // The device token becomes the Bearer value checked below.
        _host.DeviceToken = "dev-token";
        // At 16 bytes, the GetItems JSON for even one item exceeds the threshold and goes up as an
        // artifact.
        _host.SetArtifactThresholdOverride(16);
        EventArtifactMessage? sent = null;
        // Captures the event the host would send to announce the upload.
        _host.ArtifactUploaded = (message, _) =>
        {
            sent = message;
            return Task.CompletedTask;
        };
        await SaveItem("AR-1");

        var result = Ok(await Invoke("GetItems", requestId: "big-1"));
        var (path, authorization, body) = await upload;

        Assert.Equal("art-1", result.GetProperty("artifact").GetProperty("artifactId").GetString());
        // Once a result is uploaded, resultJson is left out and the artifact reference stands in
        // its place.
        Assert.False(result.TryGetProperty("resultJson", out _));
        Assert.Equal("/api/connectors/conn-1/artifacts", path);
        Assert.Equal("Bearer dev-token", authorization);
        using var uploaded = JsonDocument.Parse(body);
        Assert.StartsWith("ItemCode,Description,UnitPrice\r\n", uploaded.RootElement.GetProperty("csv").GetString());
        Assert.Contains("AR-1", uploaded.RootElement.GetProperty("json").GetString());
        // Format "both" matches the upload, which carried both csv and json.
        Assert.Equal(("big-1", "both"), (sent!.RequestId, sent.Format));
    }

    [Fact]
    public async Task WritesObeyReadOnlyApprovalAndTheDeleteConfirmation()
    {
        await SaveItem("WR-1");
        // A save with no approval, refused with the approval message.
        var unapproved = await Invoke("SaveItem", new[] { new { ItemCode = "WR-2" } });
        // Approved but without confirmation "DELETE", so the delete is refused.
        var unconfirmed = await Invoke("DeleteItem", new[] { "WR-1" }, Approved);
        var deleted = await Invoke("DeleteItem", new[] { "WR-1" }, new { approved = true, approvalId = "a", approver = "o", confirmation = "DELETE" });
        // From here on, writes are blocked even when approved.
        _config.AllowWrites = false;
        var readOnly = await Invoke("SaveItem", new[] { new { ItemCode = "WR-3" } }, Approved);

        Assert.Equal("This change needs approval in VelmeVex before it can run.", unapproved.Error!.UserMessage);
        Assert.Equal("This destructive change requires the DELETE confirmation.", unconfirmed.Error!.UserMessage);
        Ok(deleted);
        Assert.StartsWith("Read-only mode blocked", readOnly.Error!.Message);
        // GetItem returning JSON null shows that the confirmed delete actually ran.
        Assert.Equal("null", Ok(await Invoke("GetItem", new[] { "WR-1" })).GetProperty("resultJson").GetString());
    }

    [Fact]
    public async Task RetriedWritesAreServedFromTheJournal()
    {
        await SaveItem("JR-1");
        var args = new[] { "JR-1" };
        var approval = new { approved = true, approvalId = "a", approver = "o", confirmation = "DELETE" };
        // del-1 deletes JR-1. Its retry is served from the journal, so it succeeds even though the
        // item is gone. del-2 fails because JR-1 no longer exists, and its retry returns the same
        // recorded error.
        var first = await Invoke("DeleteItem", args, approval, requestId: "del-1");
        var retry = await Invoke("DeleteItem", args, approval, requestId: "del-1");
        var failed = await Invoke("DeleteItem", args, approval, requestId: "del-2");
        var failedRetry = await Invoke("DeleteItem", args, approval, requestId: "del-2");

        Ok(first);
        Ok(retry);
        Assert.Equal(failed.Error!.Message, failedRetry.Error!.Message);
        Assert.Equal("succeeded", Ok(await Send("getRequestStatus", new { requestId = "del-1" })).GetProperty("status").GetString());
        Assert.Equal("failed", Ok(await Send("getRequestStatus", new { requestId = "del-2" })).GetProperty("status").GetString());
        // An id the journal never saw is reported as unknown, not as an error.
        Assert.Equal("unknown", Ok(await Send("getRequestStatus", new { requestId = "never" })).GetProperty("status").GetString());
    }

    [Fact]
    public async Task HandlesAreUsableOnlyByTheThreadThatGotThem()
    {
        // The handle belongs to thread t1.
        var handle = Ok(await Send("new", new { requestId = "n1", threadId = "t1", typeName = "Item" })).GetProperty("handle").GetString();
        var own = await Send("getProperties", new { requestId = "p1", threadId = "t1", handle });
        // From thread t2 the handle is NOT_FOUND, so other threads cannot tell whether it exists.
        var other = await Send("getProperty", new { requestId = "p2", threadId = "t2", handle, name = "ItemCode" });
        // setProperty is refused even for the owning thread.
        var set = await Send("setProperty", new { requestId = "s1", threadId = "t1", handle, name = "ItemCode", value = "X" });
        var released = Ok(await Send("releaseThread", new { requestId = "r1", threadId = "t1" }));
        // releaseThread freed every handle held by t1, so releasing this one afterwards finds
        // nothing.
        var after = await Send("release", new { requestId = "r2", threadId = "t1", handle });

        Assert.Equal("", Ok(own).GetProperty("json").GetProperty("ItemCode").GetString());
        Assert.Equal("NOT_FOUND", other.Error!.Code);
        Assert.Equal("PERMISSION_DENIED", set.Error!.Code);
        Assert.True(released.GetProperty("released").GetBoolean());
        Assert.Equal("NOT_FOUND", after.Error!.Code);
        // Creating this type through "new" is denied.
        Assert.Equal("PERMISSION_DENIED", (await Send("new", new { requestId = "n2", threadId = "t1", typeName = "AutoCount.Data.DBSetting" })).Error!.Code);
    }
}
