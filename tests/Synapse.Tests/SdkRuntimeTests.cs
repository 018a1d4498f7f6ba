/*
 * Exercises SdkRuntime directly, below the host and protocol layers: sessions, the type catalog,
 * generic invocation, object handles and error codes. xUnit makes a new instance per test, so each
 * test gets its own runtime. LoginOnStartup is false, so each test logs in and passes the session
 * id to every later call. Failures arrive as SdkRuntimeException, and the tests compare its Code.
 */
using System.Text.Json;
using AutoCountGrpc;
using Xunit;

namespace Synapse.Tests;

public sealed class SdkRuntimeTests : IDisposable
{
    /// <summary>
    /// With LoginOnStartup false, no session exists until Login is called.
    /// </summary>
    private readonly SdkRuntime _runtime = SdkRuntime.Create(
        new AutoCountOptions { Server = StandIn.Server, DbName = StandIn.Book, LoginOnStartup = false }, 1, 2, 60);

    public void Dispose() => _runtime.Dispose();

    [Fact]
    public void LoginAndPingReportTheSession()
    {
        var login = _runtime.Login(StandIn.User, StandIn.Password);
        var ping = _runtime.Ping(login.SessionId);

        Assert.True(ping.LoggedIn);
        Assert.Equal(StandIn.Book, ping.AccountBook);
        Assert.Equal(StandIn.User, ping.LoginUserId);
        Assert.Equal("1.0.0.0", login.SdkVersion);
        Assert.True(_runtime.Logout(login.SessionId));
        // After Logout, the same session id is rejected as Unauthenticated.
        Assert.Equal(SdkErrorCode.Unauthenticated, Assert.Throws<SdkRuntimeException>(() => _runtime.Ping(login.SessionId)).Code);
    }

    [Fact]
    public void WrongPasswordIsRefusedByAutoCount()
        => Assert.Equal(SdkErrorCode.AutocountError,
            Assert.Throws<SdkRuntimeException>(() => _runtime.Login(StandIn.User, "wrong")).Code);

    [Fact]
    public void CatalogListsDescribesAndSearchesSdkTypes()
    {
        // A "Stock" query is expected to report a total of 2, with the item data-access type among
        // the results.
        var types = _runtime.ListTypes("Stock", 0, 0, out var total).ToList();
        var described = _runtime.DescribeType("ItemDataAccess");
        var matches = _runtime.SearchMethods("DeleteItem", 10, 0, out _).ToList();

        Assert.Equal(2, total);
        Assert.Contains(types, type => type.Name == "AutoCount.Stock.ItemDataAccess" && type.Assembly == "AutoCount");
        Assert.True(described.Found);
        var create = Assert.Single(described.Methods, method => method.Name == "Create");
        Assert.True(create.IsStatic);
        // Every parameter of the static Create is flagged ServerSupplied.
        Assert.All(create.Parameters, parameter => Assert.True(parameter.ServerSupplied));
        Assert.Equal("Void DeleteItem(String itemCode)", Assert.Single(matches).Signature);
        Assert.False(_runtime.DescribeType("NoSuchType").Found);
    }

    [Fact]
    public async Task InvokeReadsWritesWithAHandleAndDeletes()
    {
        var session = _runtime.Login(StandIn.User, StandIn.Password).SessionId;
        const string type = "AutoCount.Stock.ItemDataAccess";
        // NewItem returns a handle to an object kept by the runtime. Property values are passed as
        // JSON text, so the string is quoted and the number is not.
        var item = await _runtime.InvokeGenericAsync(session, null, type, "NewItem", null, default);
        Assert.Equal("AutoCount.Stock.Item", item.Type);
        _runtime.SetProperty(session, item.Handle, "ItemCode", "\"SDK-1\"", null);
        _runtime.SetProperty(session, item.Handle, "UnitPrice", "12.5", null);

        // {"$handle": id} in the argument array refers to the object behind that handle.
        await _runtime.InvokeGenericAsync(session, null, type, "SaveItem", $"[{{\"$handle\":\"{item.Handle}\"}}]", default);
        var rows = await _runtime.InvokeGenericAsync(session, null, type, "GetItems", null, default);
        Assert.Contains(JsonDocument.Parse(rows.Json).RootElement.EnumerateArray(),
            row => row.GetProperty("ItemCode").GetString() == "SDK-1" && row.GetProperty("UnitPrice").GetDecimal() == 12.5m);

        // Arguments may be a JSON object keyed by parameter name, as here, or an array by
        // position, as in the next calls.
        await _runtime.InvokeGenericAsync(session, null, type, "DeleteItem", "{\"itemCode\":\"SDK-1\"}", default);
        var gone = await _runtime.InvokeGenericAsync(session, null, type, "GetItem", "[\"SDK-1\"]", default);
        Assert.Equal("null", gone.Json);
        // A second delete of the same code is refused with AutocountError.
        var again = await Assert.ThrowsAsync<SdkRuntimeException>(() => _runtime.InvokeGenericAsync(session, null, type, "DeleteItem", "[\"SDK-1\"]", default));
        Assert.Equal(SdkErrorCode.AutocountError, again.Code);
    }

    [Fact]
    public void HandlesCarryPropertiesUntilReleased()
    {
        var session = _runtime.Login(StandIn.User, StandIn.Password).SessionId;
        // The short name "Item" resolves to the full type, as TypeOf confirms.
        var item = _runtime.New(session, "Item", null);
        _runtime.SetProperty(session, item.Handle, "Description", "\"Widget\"", null);

        Assert.Equal("AutoCount.Stock.Item", _runtime.TypeOf(item.Handle));
        Assert.Equal("\"Widget\"", _runtime.GetProperty(session, item.Handle, "Description").Json);
        // An unknown property returns Found false instead of throwing; only a released handle
        // throws NotFound.
        Assert.False(_runtime.GetProperty(session, item.Handle, "Missing").Found);
        Assert.Equal("Widget", JsonDocument.Parse(_runtime.GetProperties(session, item.Handle)).RootElement.GetProperty("Description").GetString());
        Assert.True(_runtime.Release(session, item.Handle));
        Assert.Equal(SdkErrorCode.NotFound, Assert.Throws<SdkRuntimeException>(() => _runtime.GetProperty(session, item.Handle, "Description")).Code);
    }

    [Fact]
    public async Task BadNamesSessionsAndArgumentsAreRefused()
    {
        var session = _runtime.Login(StandIn.User, StandIn.Password).SessionId;
        var item = _runtime.New(session, "Item", null);

        // Invokes the call, expects it to throw, and returns the error code.
        async Task<SdkErrorCode> Code(string id, string type, string method, string? args)
            => (await Assert.ThrowsAsync<SdkRuntimeException>(() => _runtime.InvokeGenericAsync(id, null, type, method, args, default))).Code;

        Assert.Equal(SdkErrorCode.Unauthenticated, await Code("nope", "ItemDataAccess", "GetItems", null));
        Assert.Equal(SdkErrorCode.NotFound, await Code(session, "NoSuchType", "GetItems", null));
        Assert.Equal(SdkErrorCode.NotFound, await Code(session, "ItemDataAccess", "NoSuchMethod", null));
        // GetItem given two positional arguments is rejected as InvalidArgument.
        Assert.Equal(SdkErrorCode.InvalidArgument, await Code(session, "ItemDataAccess", "GetItem", "[1, 2]"));
        // A handle that was never issued is NotFound.
        Assert.Equal(SdkErrorCode.NotFound, await Code(session, "ItemDataAccess", "SaveItem", "[{\"$handle\":\"feed\"}]"));
        // A handle to an Item passed where DeleteItem takes a string is InvalidArgument.
        Assert.Equal(SdkErrorCode.InvalidArgument, await Code(session, "ItemDataAccess", "DeleteItem", $"[{{\"$handle\":\"{item.Handle}\"}}]"));
    }
}
