/*
 * Checks core rules that run without a gateway: the request journal, protocol message JSON, CSV
 * export, connection strings, policy order, error mapping, config files and the DPAPI secret
 * store. Tests that touch disk share a temporary folder for each test instance, which Dispose
 * deletes.
 */
using System.Text.Json;
using AutoCountGrpc;
using Synapse.Core.Artifacts;
using Synapse.Core.Config;
using Synapse.Core.Protocol;
using Synapse.Core.Runtime;
using Xunit;

namespace Synapse.Tests;

public sealed class CoreRulesTests : IDisposable
{
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "synapse-tests-" + Guid.NewGuid().ToString("N"));

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void JournalBeginsOnceAndPrunesOnlyOldCompletedRows()
    {
        using var journal = new RequestJournal(Path.Combine(_dir, "journal.db"));
        var first = journal.BeginOnce("r1", "invoke", "Item", 100);
        // A second BeginOnce with the same id inserts nothing and hands back the first entry, so
        // its type name stays Item rather than Other.
        var retry = journal.BeginOnce("r1", "invoke", "Other", 200);
        journal.Succeed("r1", "{\"ok\":1}", 300);
        journal.Begin("r2", "invoke", "Item", 100);
        journal.Fail("r2", "{}", 5000);
        // Times used below: r1 succeeds at 300, r2 fails at 5000, and r3 begins at 100 and never
        // finishes.
        journal.Begin("r3", "invoke", "Item", 100);

        Assert.True(first.Inserted);
        Assert.False(retry.Inserted);
        Assert.Equal("Item", retry.Entry.TypeName);
        // Failing a request that already succeeded leaves it succeeded, because a finished entry
        // is not overwritten.
        Assert.Equal("succeeded", journal.Fail("r1", "{}", 400).Status);
        // Prune(1000) removes one row, r1, which finished at 300; r2 stays even though it began at
        // 100, and r3, which never finished, stays too.
        Assert.Equal(1, journal.Prune(1000));
        Assert.Null(journal.Get("r1"));
        Assert.Equal("failed", journal.Get("r2")!.Status);
        Assert.Equal("in_progress", journal.Get("r3")!.Status);
    }

    [Fact]
    public void ProtocolJsonRoundTripsByTypeAndEventAndRefusesTheRest()
    {
        var request = new RequestMessage { Id = "1", Method = "ping", Params = JsonDocument.Parse("{}").RootElement, IdempotencyKey = "k" };
        var artifact = new EventArtifactMessage { RequestId = "r", ArtifactId = "a", ExpiresAt = 5, RowCount = 2, Format = "both" };

        var json = ProtocolJson.Serialize(request);
        Assert.Contains("\"type\":\"request\"", json);
        // TimeoutMs was left unset, so the field is omitted from the JSON rather than written as
        // null.
        Assert.DoesNotContain("timeoutMs", json);
        Assert.Equal("k", Assert.IsType<RequestMessage>(ProtocolJson.Parse(json)).IdempotencyKey);
        Assert.Equal("a", Assert.IsType<EventArtifactMessage>(ProtocolJson.Parse(ProtocolJson.Serialize(artifact))).ArtifactId);
        // Parsing dispatches on type and, for events, on the event name. An unknown value of
        // either, text that is not JSON, or a cancel without its fields all raise
        // ProtocolParseException.
        Assert.Throws<ProtocolParseException>(() => ProtocolJson.Parse("{\"type\":\"bogus\"}"));
        Assert.Throws<ProtocolParseException>(() => ProtocolJson.Parse("{\"type\":\"event\",\"event\":\"bogus\"}"));
        Assert.Throws<ProtocolParseException>(() => ProtocolJson.Parse("not json"));
        Assert.Throws<ProtocolParseException>(() => ProtocolJson.Parse("{\"type\":\"cancel\"}"));
    }

    [Fact]
    public void CsvTakesTheUnionOfColumnsQuotesFieldsAndWritesNestedValuesAsJson()
        => Assert.Equal("a,b,c\r\n\"x,y\",\"{\"\"n\"\":1}\",\r\n,,\"q\"\"\"\r\n",
            CsvWriter.FromJsonArray("[{\"a\":\"x,y\",\"b\":{\"n\":1}},{\"c\":\"q\\\"\",\"a\":null}]"));

    [Fact]
    public void ConnectionStringParsesTheUrlAndTokenAndExplainsWhatIsWrong()
    {
        var parsed = ConnectionString.Parse("velmevex://pair?url=http%3A%2F%2F127.0.0.1%3A5080%2F&token=abc");
        // The url parameter is percent-decoded and its trailing slash is dropped.
        Assert.Equal("http://127.0.0.1:5080", parsed.PairingBaseUrl);
        Assert.Equal("abc", parsed.Token);

        // Each malformed form gets its own message: wrong prefix, missing url, non-http url, or
        // missing token.
        Assert.Contains("velmevex://pair?", Assert.Throws<ConnectionStringException>(() => ConnectionString.Parse("https://x")).Message);
        Assert.Contains("no VelmeVex URL", Assert.Throws<ConnectionStringException>(() => ConnectionString.Parse("velmevex://pair?token=abc")).Message);
        Assert.Contains("not an http", Assert.Throws<ConnectionStringException>(() => ConnectionString.Parse("velmevex://pair?url=ftp%3A%2F%2Fx&token=a")).Message);
        Assert.Contains("no pairing token", Assert.Throws<ConnectionStringException>(() => ConnectionString.Parse("velmevex://pair?url=http%3A%2F%2Fx")).Message);
    }

    [Fact]
    public void PolicyChecksBlockedThenReadOnlyThenApprovalThenConfirmation()
    {
        var approved = new Approval { Approved = true, ApprovalId = "a", Approver = "u" };

        // The order of checks decides which error wins. A blocked type or raw SQL is refused even
        // with approval, read-only mode beats approval, Settle then needs approval, and DeleteItem
        // also needs the typed confirmation DELETE.
        Assert.Contains("never exposes", PolicyEnforcer.Enforce("AutoCount.Data.DBSetting", "GetItems", false, approved).Error!.Message);
        Assert.Contains("raw SQL", PolicyEnforcer.Enforce("ItemDataAccess", "ExecuteSql", false, approved).Error!.Message);
        Assert.StartsWith("Read-only mode", PolicyEnforcer.Enforce("ItemDataAccess", "SaveItem", true, approved).Error!.Message);
        Assert.StartsWith("Approval is required", PolicyEnforcer.Enforce("ItemDataAccess", "Settle", false).Error!.Message);
        Assert.Contains("confirmation 'DELETE'", PolicyEnforcer.Enforce("ItemDataAccess", "DeleteItem", false, approved).Error!.Message);
        Assert.True(PolicyEnforcer.Enforce("ItemDataAccess", "DeleteItem", false, approved with { Confirmation = "DELETE" }).Allowed);
        // A read without approval passes even in read-only mode and is classified as read; an
        // empty type name is an invalid argument.
        Assert.Equal("read", PolicyEnforcer.Enforce("ItemDataAccess", "GetItems", true).Classification!.Kind);
        Assert.Equal(ErrorCodes.InvalidArgument, PolicyEnforcer.Enforce("", "GetItems", false).Error!.Code);
    }

    [Fact]
    public void RuntimeErrorsMapSdkCodesAndUnwrapReflection()
    {
        // The TargetInvocationException is unwrapped to the SDK error inside it before mapping.
        var refused = RuntimeErrors.Map(new System.Reflection.TargetInvocationException(new SdkRuntimeException(SdkErrorCode.Unauthenticated, "no")));
        var sdkOwn = RuntimeErrors.Map(new SdkRuntimeException(SdkErrorCode.AutocountError, "Item X does not exist."));
        var busy = RuntimeErrors.Map(new SdkRuntimeException(SdkErrorCode.ResourceExhausted, "full"));
        var other = RuntimeErrors.Map(new InvalidOperationException("boom"));
        var timedOut = RuntimeErrors.Map(new SdkRuntimeException(SdkErrorCode.OperationTimeout, "gave up"));

        Assert.Equal((ErrorCodes.Unauthenticated, false), (refused.Code, refused.Retryable));
        Assert.Equal(ErrorUserMessages.For(ErrorCodes.Unauthenticated), refused.UserMessage);
        // An AutoCount error maps to Internal but keeps the SDK's own message for the user.
        Assert.Equal((ErrorCodes.Internal, "Item X does not exist."), (sdkOwn.Code, sdkOwn.UserMessage));
        Assert.Equal((ErrorCodes.Busy, true), (busy.Code, busy.Retryable));
        Assert.Equal("InvalidOperationException: boom", other.Message);
        // A timeout maps to UnknownOutcome and is not retryable, whereas a plain cancellation
        // becomes DeadlineExceeded.
        Assert.Equal((ErrorCodes.UnknownOutcome, false), (timedOut.Code, timedOut.Retryable));
        Assert.Equal(ErrorCodes.DeadlineExceeded, RuntimeErrors.Map(new OperationCanceledException()).Code);
    }

    [Fact]
    public void ConfigSavesLoadsAndValidates()
    {
        var path = Path.Combine(_dir, "config.json");
        var fresh = SynapseConfig.LoadOrCreate(path);
        // A missing file yields defaults: read-only, writes off and an empty connector id, and
        // validation names the missing server.
        Assert.True(fresh.ReadOnly);
        Assert.False(fresh.AllowWrites);
        Assert.Equal("", fresh.ConnectorId);
        Assert.Contains("AutoCount server is required.", Assert.Throws<SynapseConfigException>(fresh.Validate).Message);

        fresh.AutoCountServer = "srv";
        fresh.AutoCountBook = "DEMO";
        fresh.AutoCountUsername = "ADMIN";
        // A null connector id comes back from save and load as an empty string.
        fresh.ConnectorId = null!;
        fresh.VelmeVexBaseUrl = "ftp://x";
        Assert.Contains("VelmeVex URL", Assert.Throws<SynapseConfigException>(fresh.Validate).Message);
        fresh.VelmeVexBaseUrl = "http://127.0.0.1:5080";
        fresh.Validate();
        fresh.Save(path);

        var loaded = SynapseConfig.LoadOrCreate(path);
        Assert.Equal(("DEMO", "http://127.0.0.1:5080", ""), (loaded.AutoCountBook, loaded.VelmeVexBaseUrl, loaded.ConnectorId));
        // Truncated JSON raises SynapseConfigException instead of falling back to defaults.
        File.WriteAllText(path, "{");
        Assert.Throws<SynapseConfigException>(() => SynapseConfig.LoadOrCreate(path));
    }

    [Fact]
    public void DpapiSecretStoreKeepsSecretsProtectedOnDisk()
    {
        var store = new DpapiSecretStore(Path.Combine(_dir, "secrets"));
        // A name that contains a slash still ends up as exactly one file in the folder.
        var name = SynapseSecrets.DeviceToken("conn/1");
        store.Save(name, "s3cret");

        Assert.True(store.Contains(name));
        // A second store on the same folder reads the secret back, so it is kept on disk, and the
        // file holds no plaintext copy of it.
        Assert.True(new DpapiSecretStore(Path.Combine(_dir, "secrets")).TryGet(name, out var value));
        Assert.Equal("s3cret", value);
        Assert.DoesNotContain("s3cret", File.ReadAllText(Assert.Single(Directory.GetFiles(Path.Combine(_dir, "secrets")))));
        store.Delete(name);
        Assert.False(store.TryGet(name, out _));
    }
}
