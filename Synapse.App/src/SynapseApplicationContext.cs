/*
 * Runs the tray application for one profile. Start opens the journal, builds the tray icon with a
 * one-second refresh timer, and starts the connector in the background. The connector logs into
 * AutoCount through a runtime host and then, if the profile is paired, opens a WebSocket client
 * whose requests that host handles. The connector tasks and the UI share _host, _client and
 * _status, and CurrentStatus reads them for the tray and the status window. Reconnect stops and
 * restarts the connector, and ExitAsync tears everything down once before ending the message loop.
 */
using System.Diagnostics;
using AutoCountGrpc;
using Synapse.App.Forms;
using Synapse.App.Presenters;
using Synapse.App.Services;
using Synapse.App.Tray;
using Synapse.Core.Artifacts;
using Synapse.Core.Config;
using Synapse.Core.Logging;
using Synapse.Core.Pairing;
using Synapse.Core.Runtime;
using Synapse.Core.Transport;

namespace Synapse.App;

/// <summary>
/// Owns the connector (AutoCount host, journal and WebSocket client) and the UI around it: the
/// tray icon and its menu, and the status, log and settings windows.
/// </summary>
public sealed class SynapseApplicationContext : ApplicationContext
{
    private readonly AppPaths _paths;
    private readonly SynapseConfig _config;
    private readonly ISecretStore _secrets;
    private readonly ISynapseLogger _logger;
    private readonly PairingClient _pairing;
    private readonly bool _minimized;
    private readonly SetupPresenter _setupPresenter;
    private readonly StatusPresenter _statusPresenter = new();
    /// <summary>
    /// One generated icon per tray state, made on first use and disposed with the context.
    /// </summary>
    private readonly Dictionary<TrayState, Icon> _icons = new();
    private NotifyIcon? _tray;
    private System.Windows.Forms.Timer? _trayTimer;
    private StatusForm? _statusForm;
    private LogForm? _logForm;
    private SettingsForm? _settingsForm;
    private RequestJournal? _journal;
    private AutoCountRuntimeHost? _host;
    private SynapseWebSocketClient? _client;
    /// <summary>
    /// Base status written by the connector; CurrentStatus lays the live client and host state over
    /// it.
    /// </summary>
    private SynapseStatus _status;
    /// <summary>
    /// Set once an exit starts; it stops a second exit and keeps a restart from starting the
    /// connector again.
    /// </summary>
    private bool _exiting;

    public SynapseApplicationContext(
        AppPaths paths, SynapseConfig config, ISecretStore secrets, ISynapseLogger logger, PairingClient pairing, bool minimized)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _secrets = secrets ?? throw new ArgumentNullException(nameof(secrets));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _pairing = pairing ?? throw new ArgumentNullException(nameof(pairing));
        _minimized = minimized;
        // The setup window and the settings window share this presenter.
        _setupPresenter = new SetupPresenter(new AutoCountConnectionTester(), new PairingService(pairing), secrets, logger);
        _status = SynapseStatus.Initial(config);
    }

    /// <summary>Shows the setup window; true when the user saved.</summary>
    public bool ShowSetup(bool prompt)
    {
        // firstRun is set when prompted, and only an OK result counts as saved.
        using var form = new SetupForm(_paths, _config, _setupPresenter, firstRun: prompt);
        return form.ShowDialog() == DialogResult.OK;
    }

    public void Start()
    {
        _logger.Info(AutoCountSdk.Diagnostic);
        // The journal must exist before the connector starts, because StartConnectorAsync passes
        // it to the host.
        _journal = new RequestJournal(_config.JournalPath);
        // Records the start time; later restarts keep it by passing StartedAt back in.
        _status = SynapseStatus.Initial(_config, DateTimeOffset.Now);
        _tray = new NotifyIcon { Visible = true, ContextMenuStrip = BuildMenu() };
        _tray.DoubleClick += (_, _) => ShowStatus();
        _trayTimer = new System.Windows.Forms.Timer { Interval = 1000 };
        _trayTimer.Tick += (_, _) => RefreshTray();
        _trayTimer.Start();
        RefreshTray();
        // With --minimized only the tray icon appears.
        if (!_minimized) ShowStatus();
        // Not awaited, so the message loop runs while login and connection go on, and the tray
        // timer shows their progress.
        _ = StartConnectorAsync();
    }

    public void ScheduleExit(TimeSpan delay)
    {
        // A zero or negative delay still gets a 1 ms interval; e.g. 30 seconds gives 30000.
        var timer = new System.Windows.Forms.Timer { Interval = (int)Math.Max(1, delay.TotalMilliseconds) };
        timer.Tick += async (_, _) =>
        {
            // Disposing on the first tick makes the timer fire only once.
            timer.Dispose();
            _logger.Info("Exiting after --exit-after.");
            await ExitAsync();
        };
        timer.Start();
    }

    /// <summary>The status as the tray and the status window show it, with the client's live state.</summary>
    public SynapseStatus CurrentStatus()
    {
        // The fields are copied to locals because a restart can clear them between reads.
        var client = _client;
        var host = _host;
        // When a host exists, its effective read-only flag replaces the stored one.
        var status = _status with { ReadOnly = host?.EffectiveReadOnly ?? _status.ReadOnly };
        if (client is null) return status;
        var lastError = client.LastError;
        // The client's live state wins over the base status; e.g. Stopped with a last error maps
        // to Error and without one to Disconnected. The error and tenant fall back to stored
        // values when the client has none.
        return status with
        {
            VelmeVex = MapConnection(client.ConnectionState, lastError is not null),
            LastError = lastError?.UserMessage ?? status.LastError,
            QueueDepth = client.PendingRequestCount,
            TenantId = client.LastWelcome?.TenantId ?? status.TenantId,
        };
    }

    /// <summary>Offline is between reconnects; a stop with an error, or a policy mismatch, needs the user.</summary>
    public static VelmeVexState MapConnection(SynapseConnectionState state, bool hasError) => state switch
    {
        SynapseConnectionState.Online => VelmeVexState.Online,
        SynapseConnectionState.Connecting => VelmeVexState.Connecting,
        SynapseConnectionState.PolicyMismatch => VelmeVexState.Error,
        SynapseConnectionState.Stopped when hasError => VelmeVexState.Error,
        _ => VelmeVexState.Disconnected,
    };

    /// <summary>TrayState has the same members as StatusTone, in the same order.</summary>
    public static TrayState TrayStateFor(SynapseStatus status) => (TrayState)StatusPresenter.Tone(status);

    /// <summary>http becomes ws and https wss, at {base}/api/connectors/ws.</summary>
    public static string WebSocketUrl(string baseUrl)
    {
        var url = new UriBuilder(baseUrl.TrimEnd('/') + "/api/connectors/ws");
        url.Scheme = url.Scheme == "https" ? "wss" : "ws";
        return url.Uri.ToString();
    }

    // ---- Connector ---------------------------------------------------------

    private async Task StartConnectorAsync()
    {
        // The host is stored before login so CurrentStatus can already read its read-only state.
        var host = new AutoCountRuntimeHost(
            options => new GeneratedAutoCountRuntime(options), _config, _journal!, new ArtifactUploader(_pairing.Http), _logger);
        _host = host;
        _status = SynapseStatus.Initial(_config, _status.StartedAt) with { AutoCount = AutoCountState.LoggingIn };
        AutoCountLoginResult? login = null;
        try
        {
            // Without a stored AutoCount password the login is recorded as failed by the catch
            // below, and the method goes on.
            if (!_secrets.TryGet("autocount-password", out var password) || string.IsNullOrEmpty(password))
                throw new InvalidOperationException("No AutoCount password is stored. Enter it in Settings.");
            // Task.Run keeps the SDK login off the UI thread.
            login = await Task.Run(() => host.LoginAsync(password!, CancellationToken.None));
            _status = _status with
            {
                AutoCount = AutoCountState.Connected,
                AccountBook = login.AccountBook,
                Server = login.Server,
                AutoCountUser = login.LoginUserId,
                SdkVersion = login.SdkVersion,
            };
        }
        catch (Exception exception)
        {
            // A failed login is recorded but does not stop the connection attempt below, which
            // then falls back to the configured book, server and user.
            var message = exception is AutoCountRuntimeException runtime ? runtime.Error.UserMessage : exception.Message;
            _logger.Warn("AutoCount login failed: " + message);
            _status = _status with { AutoCount = AutoCountState.LoginFailed, AutoCountError = message, LastError = message };
        }

        string? deviceToken = null;
        // Without a connector id, a base URL or a stored device token the client is never created,
        // so CurrentStatus shows only the base status.
        if (string.IsNullOrWhiteSpace(_config.ConnectorId) || string.IsNullOrWhiteSpace(_config.VelmeVexBaseUrl)
            || !_secrets.TryGet(SynapseSecrets.DeviceToken(_config.ConnectorId), out deviceToken) || string.IsNullOrEmpty(deviceToken))
        {
            _logger.Warn("VelmeVex is not paired; the connector stays offline.");
            _status = _status with { LastError = "This profile is not paired with VelmeVex. Pair it in Settings." };
            return;
        }

        host.DeviceToken = deviceToken;
        var client = new SynapseWebSocketClient(new SynapseWebSocketOptions
        {
            WebSocketUrl = WebSocketUrl(_config.VelmeVexBaseUrl),
            DeviceToken = deviceToken!,
            ConnectorId = _config.ConnectorId,
            Handler = host.HandleAsync,
            AccountBook = login?.AccountBook ?? _config.AutoCountBook,
            Server = login?.Server ?? _config.AutoCountServer,
            AutoCountUser = login?.LoginUserId ?? _config.AutoCountUsername,
            SdkVersion = login?.SdkVersion,
            Logger = _logger,
        });
        // Each welcome applies the server's settings and the device token to the host again.
        client.WelcomeReceived += (_, _) =>
        {
            host.ApplyServerSettings(client.Settings);
            host.DeviceToken = deviceToken;
        };
        client.StateChanged += (_, e) => _logger.Info($"VelmeVex connection: {e.State}{(e.LastError is null ? "" : " (" + e.LastError.Message + ")")}.");
        // Uploaded artifacts are reported as events over the same client.
        host.ArtifactUploaded = (message, token) => client.SendEventAsync(message, token);
        // Stored before StartAsync, so the status shows the connection while it opens.
        _client = client;
        await client.StartAsync();
    }

    private async Task StopConnectorAsync()
    {
        var client = _client;
        var host = _host;
        // Clearing the fields first stops the tray and the status window from reading a connector
        // that is shutting down; the client is disposed before the host logs out.
        _client = null;
        _host = null;
        if (client is not null)
        {
            await client.DisposeAsync();
            _logger.Info("VelmeVex connector stopped.");
        }

        if (host is not null)
        {
            await host.LogoutAsync(CancellationToken.None);
            host.Dispose();
            _logger.Info("AutoCount logged out.");
        }
    }

    /// <summary>Logs in again and restarts the client, on the config as it is now.</summary>
    private async Task RestartConnectorAsync()
    {
        _logger.Info("Restarting the connector.");
        await StopConnectorAsync();
        // An exit that began during the stop wins over the restart.
        if (!_exiting) await StartConnectorAsync();
    }

    private async Task ExitAsync()
    {
        // A second Exit click, or a timed exit, that arrives while an exit is running returns
        // here.
        if (_exiting) return;
        _exiting = true;
        _trayTimer?.Stop();
        await StopConnectorAsync();
        // Windows close only after the connector has stopped, and the journal is disposed after
        // the host that was given it.
        _statusForm?.CloseForExit();
        _logForm?.Close();
        _settingsForm?.Close();
        _journal?.Dispose();
        // Hiding the icon before ExitThread keeps it from lingering in the notification area.
        if (_tray is not null) _tray.Visible = false;
        _logger.Info("Synapse exited.");
        ExitThread();
    }

    // ---- Tray and windows ---------------------------------------------------

    private ContextMenuStrip BuildMenu()
    {
        var menu = new ContextMenuStrip();
        // Status must stay the first item, because RefreshTray rewrites Items[0] with the
        // headline.
        menu.Items.Add("Status", null, (_, _) => ShowStatus());
        menu.Items.Add("Settings…", null, (_, _) => ShowSettings());
        menu.Items.Add("Logs", null, (_, _) => ShowLogs());
        menu.Items.Add("Reconnect", null, async (_, _) => await RestartConnectorAsync());
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Exit", null, async (_, _) => await ExitAsync());
        return menu;
    }

    private void RefreshTray()
    {
        if (_tray is null) return;
        var status = CurrentStatus();
        var view = _statusPresenter.Build(status, DateTimeOffset.Now);
        _tray.Icon = IconFor(TrayStateFor(status));
        var text = $"Synapse ({_paths.Profile}): {view.Headline}";
        // Text longer than 63 characters is cut, not set whole, so a long headline loses its end.
        _tray.Text = text.Length > 63 ? text.Substring(0, 63) : text;
        _tray.ContextMenuStrip.Items[0].Text = "Status: " + view.Headline;
    }

    /// <summary>There is no icon art: each state gets a blank placeholder in the status colour.</summary>
    private Icon IconFor(TrayState state)
    {
        // Cached so each state is drawn once; the bitmap is freed, but the icon made from it stays
        // in _icons until Dispose.
        if (_icons.TryGetValue(state, out var icon)) return icon;
        using var bitmap = new Bitmap(16, 16);
        using (var graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(state switch
            {
                TrayState.Online => Color.FromArgb(34, 160, 80),
                TrayState.AutoCountOnly => Color.FromArgb(214, 147, 18),
                _ => Color.FromArgb(190, 48, 44),
            });
        }

        return _icons[state] = Icon.FromHandle(bitmap.GetHicon());
    }

    private void ShowStatus()
    {
        // Made once and reused: its hide callback hides the form instead of closing it.
        _statusForm ??= new StatusForm(
            _paths.Profile, CurrentStatus, _statusPresenter, RestartConnectorAsync, ShowSettings, ShowLogs, () => _statusForm?.Hide());
        _statusForm.Show();
        _statusForm.Activate();
    }

    private void ShowLogs()
    {
        if (_logForm is null)
        {
            _logForm = new LogForm(_paths.LogPath, OpenLogFolder);
            // A closed log window is forgotten, so the next ShowLogs builds a new one.
            _logForm.FormClosed += (_, _) => _logForm = null;
        }

        _logForm.Show();
        _logForm.Activate();
    }

    private void ShowSettings()
    {
        // Only one settings dialog at a time; a second request brings the open one forward.
        if (_settingsForm is not null)
        {
            _settingsForm.Activate();
            return;
        }

        var settings = new SettingsPresenter(_secrets, new RegistryAutoStartService());
        // _settingsForm is set while the modal dialog runs so that ExitAsync can close it.
        using var form = _settingsForm = new SettingsForm(_paths, _config, _setupPresenter, settings, OpenLogFolder, RestartConnectorAsync);
        try
        {
            form.ShowDialog();
        }
        finally
        {
            _settingsForm = null;
        }

        // An exit while the dialog was open ended only its modal loop; end the application's loop too.
        if (_exiting) ExitThread();
    }

    private void OpenLogFolder()
    {
        try
        {
            // Shell execution opens the folder in the desktop's file browser; a failure is only
            // logged.
            Process.Start(new ProcessStartInfo(_paths.LogDirectory) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            _logger.Warn("The log folder could not be opened: " + _paths.LogDirectory, exception);
        }
    }

    /// <summary>
    /// Frees the UI objects, the journal and the cached icons; the connector is stopped by
    /// ExitAsync, not here.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _trayTimer?.Dispose();
            _tray?.Dispose();
            _statusForm?.Dispose();
            _journal?.Dispose();
            foreach (var icon in _icons.Values) icon.Dispose();
        }

        base.Dispose(disposing);
    }
}
