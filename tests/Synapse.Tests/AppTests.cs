/*
 * Exercises the tray application's pieces: argument parsing, per-profile paths, the
 * single-instance lock across processes, the setup and settings presenters pairing against the
 * shared VelmeVexStandIn fixture with an in-memory secret store, and the mapping from runtime
 * status to tray state and status view. Each test gets its own temporary folder, which Dispose
 * deletes.
 */
using System.Diagnostics;
using System.Windows.Forms;
using Synapse.App;
using Synapse.App.Forms;
using Synapse.App.Presenters;
using Synapse.App.Services;
using Synapse.App.Tray;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Pairing;
using Synapse.Core.Runtime;
using Synapse.Core.Testing;
using Synapse.Core.Transport;
using Xunit;

namespace Synapse.Tests;

public sealed class AppTests(VelmeVexStandIn gateway) : IClassFixture<VelmeVexStandIn>, IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets a fresh folder; the N format is
    /// 32 hex digits without dashes.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "synapse-app-" + Guid.NewGuid().ToString("N"));
    private readonly InMemorySecretStore _secrets = new();

    public void Dispose()
    {
        // IOException also covers DirectoryNotFoundException, so a test that never wrote a file
        // does not fail during cleanup.
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    [Fact]
    public void OptionsAndProfileNamesAreRefusedWithAMessage()
    {
        var options = AppOptions.Parse(["--profile", "shop-2", "--minimized", "--exit-after", "5"]);
        // AppOptions compares by value, so one assertion checks every parsed field; the flag that
        // was not passed stays false.
        Assert.Equal(new AppOptions("shop-2", true, false, 5), options);
        Assert.Equal(AppOptions.DefaultProfile, AppOptions.Parse([]).Profile);
        Assert.True(AppOptions.Parse(["--demo"]).Demo);

        Assert.Contains("Unknown argument '--bogus'", Assert.Throws<ArgumentException>(() => AppOptions.Parse(["--bogus"])).Message);
        Assert.Contains("needs a value", Assert.Throws<ArgumentException>(() => AppOptions.Parse(["--profile"])).Message);
        Assert.Contains("greater than zero", Assert.Throws<ArgumentException>(() => AppOptions.Parse(["--exit-after", "0"])).Message);
        // Path-like profile names are refused at parsing, and AppPaths refuses a name that starts
        // with a dot on its own, so both entry points check the name.
        Assert.Contains("profile name", Assert.Throws<ArgumentException>(() => AppOptions.Parse(["--profile", "../x"])).Message);
        Assert.Throws<ArgumentException>(() => new AppPaths(".hidden"));

        var paths = new AppPaths("shop-2");
        // A profile's log goes to LocalApplicationData/Synapse/<profile>/logs/synapse.log.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synapse", "shop-2", "logs", "synapse.log"), paths.LogPath);
    }

    [Fact]
    public void SingleInstanceIsHeldAcrossProcesses()
    {
        var profile = "test-" + Guid.NewGuid().ToString("N");
        string path;
        // The first owner is disposed before the child starts, which releases its lock; its path
        // is kept only to hand to the child.
        using (var first = new SingleInstance(profile))
        {
            Assert.True(first.IsOwner);
            path = first.LockPath;
        }

        // The child takes an exclusive, non-blocking POSIX lock on one byte at offset zero of the
        // same file and holds it for 30 seconds, so the second instance meets a lock owned by
        // another process. This step needs python3 on the path.
        using var holder = Process.Start(new ProcessStartInfo("python3",
            $"-c \"import fcntl,sys,time; f=open(sys.argv[1],'a+'); fcntl.lockf(f, fcntl.LOCK_EX|fcntl.LOCK_NB, 1, 0); print('held', flush=True); time.sleep(30)\" \"{path}\"")
        {
            RedirectStandardOutput = true,
            UseShellExecute = false,
        })!;
        // Reading the line waits until the child holds the lock, so the next check cannot run
        // before the lock exists; if python3 fails, the line is null and the test fails here.
        Assert.Equal("held", holder.StandardOutput.ReadLine());
        using (var second = new SingleInstance(profile)) Assert.False(second.IsOwner);
        // Killing the child drops its lock when the process ends, and waiting for exit makes sure
        // of that before the third instance tries.
        holder.Kill();
        holder.WaitForExit();
        using (var third = new SingleInstance(profile)) Assert.True(third.IsOwner);
        File.Delete(path);
    }

    [Fact]
    public async Task SetupValidatesTestsPairsAndSaves()
    {
        var presenter = new SetupPresenter(new AutoCountConnectionTester(), new PairingService(new PairingClient(gateway.Http, _secrets, NullSynapseLogger.Instance)), _secrets);
        var config = new SynapseConfig();
        var configPath = Path.Combine(_dir, "config.json");
        var draft = SetupDraft.FromConfig(config);
        draft.ConnectionString = "nonsense";

        // A draft built from an empty config with a garbage connection string is expected to yield
        // exactly five errors when a password is required.
        Assert.Equal(5, presenter.Validate(draft, requirePassword: true).Errors.Count);
        draft.Server = StandIn.Server;
        draft.Book = StandIn.Book;
        draft.Username = StandIn.User;
        draft.ConnectionString = "velmevex://pair?url=" + Uri.EscapeDataString(gateway.BaseUrl) + "&token=used-or-unknown";
        // Nothing is stored in _secrets yet and the draft has no password, so the stored-password
        // test ends with this message.
        Assert.Equal("AutoCount password is required.", (await presenter.TestConnectionAsync(draft, useStoredPassword: true)).Error);
        Assert.Equal("Pair with VelmeVex before saving this profile.", Assert.Single(presenter.ValidateForSave(draft, true, null, false).Errors));
        await Assert.ThrowsAsync<PairingException>(() => presenter.PairAsync(draft));
        Assert.Null(draft.Pairing);

        draft.ConnectionString = "velmevex://pair?url=" + Uri.EscapeDataString(gateway.BaseUrl) + "&token=" + (await gateway.NewConnectionStringAsync()).Token;
        var paired = await presenter.PairAsync(draft);
        draft.Password = StandIn.Password;
        draft.AllowWrites = true;
        Assert.True((await presenter.TestConnectionAsync(draft, useStoredPassword: false)).Success);
        Assert.True(presenter.ValidateForSave(draft, false, null, false).IsValid);
        presenter.Save(draft, config, configPath);

        var saved = SynapseConfig.LoadOrCreate(configPath);
        // Setting AllowWrites on the draft saves ReadOnly as false and AllowWrites as true, next
        // to the paired connector id and the gateway URL.
        Assert.Equal((paired.ConnectorId, gateway.BaseUrl, false, true), (saved.ConnectorId, saved.VelmeVexBaseUrl, saved.ReadOnly, saved.AllowWrites));
        Assert.True(presenter.HasStoredPassword);
        Assert.True(presenter.HasStoredDeviceToken(saved.ConnectorId));
        var stored = new SetupDraft { Server = StandIn.Server, Book = StandIn.Book, Username = StandIn.User };
        // A new draft without a password still passes by using the secret that Save stored, and
        // the password is not copied back into the draft.
        Assert.True((await presenter.TestConnectionAsync(stored, useStoredPassword: true)).Success);
        Assert.Equal("", stored.Password);
        AssertTheTestButtonIsNotCovered(new SetupForm(new AppPaths("test"), saved, presenter, firstRun: false));
    }

    [Fact]
    public void SettingsForgetSecretsAndApplyOptions()
    {
        // A random profile keeps this test's start-at-login entry apart from any other; the entry
        // is switched off again before the test ends.
        var profile = "test-" + Guid.NewGuid().ToString("N");
        var autoStart = new RegistryAutoStartService();
        var presenter = new SettingsPresenter(_secrets, autoStart);
        var config = new SynapseConfig { ConnectorId = "conn-9" };
        var configPath = Path.Combine(_dir, "config.json");
        _secrets.Save("autocount-password", "pw");
        _secrets.Save(SynapseSecrets.DeviceToken("conn-9"), "token");

        presenter.ApplyOptions(config, configPath, allowWrites: true, startAtLogin: true, "/opt/Synapse.App.exe", profile);
        Assert.True(presenter.IsStartAtLoginEnabled(profile));
        Assert.False(SynapseConfig.LoadOrCreate(configPath).ReadOnly);
        presenter.ApplyOptions(config, configPath, allowWrites: false, startAtLogin: false, null, profile);
        presenter.ForgetAutoCountPassword();
        presenter.ForgetDeviceToken(config.ConnectorId);

        Assert.False(autoStart.IsEnabled(profile));
        Assert.True(SynapseConfig.LoadOrCreate(configPath).ReadOnly);
        Assert.False(_secrets.Contains("autocount-password"));
        Assert.False(_secrets.Contains(SynapseSecrets.DeviceToken("conn-9")));
        var setup = new SetupPresenter(new AutoCountConnectionTester(), new PairingService(new PairingClient(gateway.Http, _secrets, NullSynapseLogger.Instance)), _secrets);
        AssertTheTestButtonIsNotCovered(new SettingsForm(new AppPaths("test"), config, setup, presenter, () => { }));
    }

    /// <summary>
    /// Finds the AutoCount group box and its Test connection button, then checks that the group's
    /// only TableLayoutPanel does not overlap the button. Single throws if the layout has more or
    /// fewer of any of these, and the form is disposed afterwards.
    /// </summary>
    private static void AssertTheTestButtonIsNotCovered(Form form)
    {
        using (form)
        {
            var group = form.Controls.OfType<GroupBox>().Single(g => g.Text == "AutoCount");
            var button = group.Controls.OfType<Button>().Single(b => b.Text == "Test connection");
            Assert.False(group.Controls.OfType<TableLayoutPanel>().Single().Bounds.IntersectsWith(button.Bounds));
        }
    }

    [Fact]
    public void StatusMapsToTrayStateAndView()
    {
        var status = SynapseStatus.Initial(new SynapseConfig { ConnectorId = "conn-1", VelmeVexBaseUrl = "http://127.0.0.1:5080" });
        var online = status with { AutoCount = AutoCountState.Connected, VelmeVex = SynapseApplicationContext.MapConnection(SynapseConnectionState.Online, false) };
        var autoCountOnly = status with { AutoCount = AutoCountState.Connected, VelmeVex = SynapseApplicationContext.MapConnection(SynapseConnectionState.Offline, true) };
        // The second MapConnection argument matters: with false, Stopped maps to Disconnected,
        // while with true and a LastError the tray shows Disconnected and the headline reads
        // VelmeVex error.
        var rejected = status with { VelmeVex = SynapseApplicationContext.MapConnection(SynapseConnectionState.Stopped, true), LastError = "Pair it again." };

        Assert.Equal(TrayState.Online, SynapseApplicationContext.TrayStateFor(online));
        Assert.Equal(TrayState.AutoCountOnly, SynapseApplicationContext.TrayStateFor(autoCountOnly));
        Assert.Equal(TrayState.Disconnected, SynapseApplicationContext.TrayStateFor(rejected));
        Assert.Equal("AutoCount only", new StatusPresenter().Build(autoCountOnly, DateTimeOffset.Now).Headline);
        var view = new StatusPresenter().Build(rejected, DateTimeOffset.Now);
        Assert.Equal(("VelmeVex error", "Pair it again.", true), (view.Headline, view.LastErrorText, view.HasError));
        Assert.Equal(VelmeVexState.Error, SynapseApplicationContext.MapConnection(SynapseConnectionState.PolicyMismatch, false));
        Assert.Equal(VelmeVexState.Disconnected, SynapseApplicationContext.MapConnection(SynapseConnectionState.Stopped, false));
        Assert.Equal("wss://gw.example/base/api/connectors/ws", SynapseApplicationContext.WebSocketUrl("https://gw.example/base/"));
    }
}
