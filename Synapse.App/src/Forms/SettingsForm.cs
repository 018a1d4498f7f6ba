/*
 * Builds a fixed-size settings dialog that edits the connection fields, pairing string and options
 * held in a draft, then saves them through the setup and settings presenters. The test, pair and
 * save buttons each run one async operation at a time, tracked by a shared cancellation source and
 * busy flag, with all three buttons disabled while one runs. Every operation first copies the
 * controls into the draft, awaits the presenter, then checks that the form still exists and was
 * not cancelled before touching any label. Closing the form cancels the running operation, and
 * `EndOperation` only clears state that belongs to the operation that is ending.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Synapse.App.Presenters;
using Synapse.App.Services;
using Synapse.Core.Config;
using Synapse.Core.Pairing;

namespace Synapse.App.Forms;

/// <summary>
/// Reconfiguration form for the AutoCount connection, pairing, and options, saved with a "Save" button.
/// Validation, pairing, and SDK work run through the shared <see cref="SetupPresenter"/>.
/// </summary>
public sealed class SettingsForm : Form
{
    private readonly AppPaths _paths;
    private readonly SynapseConfig _config;
    private readonly SetupPresenter _setup;
    private readonly SettingsPresenter _settings;
    private readonly Action _openLogs;
    private readonly Func<Task>? _onSaved;
    /// <summary>
    /// Seeded once from the loaded config. `SyncDraft` overwrites every field from the controls
    /// before each test, pair or save, so edits made between clicks are always picked up.
    /// </summary>
    private readonly SetupDraft _draft;

    private readonly TextBox _server;
    private readonly TextBox _book;
    private readonly TextBox _username;
    private readonly TextBox _password;
    private readonly TextBox _connectionString;
    private readonly CheckBox _allowWrites;
    private readonly CheckBox _startAtLogin;
    private readonly Label _testResult;
    private readonly Label _pairResult;
    private readonly Label _message;
    private readonly Button _testButton;
    private readonly Button _pairButton;
    private readonly Button _saveButton;
    /// <summary>
    /// The source for the operation now running, or null when idle. `BeginOperation` replaces it,
    /// `EndOperation` clears it, and `OnFormClosing` cancels it.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// Set while an operation runs. Each handler returns at once when it is set, so a second click
    /// cannot start overlapping presenter calls.
    /// </summary>
    private bool _busy;

    public SettingsForm(
        AppPaths paths,
        SynapseConfig config,
        SetupPresenter setupPresenter,
        SettingsPresenter settingsPresenter,
        Action openLogs,
        Func<Task>? onSaved = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _setup = setupPresenter ?? throw new ArgumentNullException(nameof(setupPresenter));
        _settings = settingsPresenter ?? throw new ArgumentNullException(nameof(settingsPresenter));
        _openLogs = openLogs ?? throw new ArgumentNullException(nameof(openLogs));
        _onSaved = onSaved;
        // The draft is built before any control exists and is only filled from the controls later,
        // so the form's initial values come from the config arguments passed to `AddField` and the
        // checkboxes.
        _draft = SetupDraft.FromConfig(config);

        Text = $"{StatusPresenter.ProductTitle} — Settings ({paths.Profile})";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 690);
        MinimumSize = new Size(680, 640);
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var autoCountGroup = new GroupBox { Text = "AutoCount", Location = new Point(16, 12), Size = new Size(724, 190), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var table = new TableLayoutPanel { Dock = DockStyle.Top, Height = 130, ColumnCount = 2, Padding = new Padding(12, 8, 12, 8) };
        _server = AddField(table, "Server", config.AutoCountServer, row: 1);
        _book = AddField(table, "Account book", config.AutoCountBook, row: 2);
        _username = AddField(table, "Username", config.AutoCountUsername, row: 3);
        // The password box always starts empty, so a stored password is never shown. The
        // placeholder only reports whether one exists.
        _password = AddField(table, "Password", string.Empty, row: 4, password: true);
        _password.PlaceholderText = setupPresenter.HasStoredPassword
            ? "Leave blank to keep the stored password"
            : "No password stored";
        autoCountGroup.Controls.Add(table);
        _testButton = new Button { Text = "Test connection", Location = new Point(16, 150), Size = new Size(130, 28) };
        // The handler is async void in effect. Exceptions are handled inside
        // `OnTestConnectionAsync`, so none reach the message loop from here.
        _testButton.Click += async (_, _) => await OnTestConnectionAsync();
        autoCountGroup.Controls.Add(_testButton);
        _testResult = new Label { Location = new Point(156, 150), Size = new Size(552, 34), AutoEllipsis = true, Text = "Not tested yet.", ForeColor = SystemColors.GrayText };
        autoCountGroup.Controls.Add(_testResult);
        Controls.Add(autoCountGroup);

        var pairingGroup = new GroupBox { Text = "VelmeVex pairing", Location = new Point(16, 210), Size = new Size(724, 150), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        pairingGroup.Controls.Add(new Label { Text = "New connection string", Location = new Point(16, 26), Size = new Size(130, 22) });
        _connectionString = new TextBox { Location = new Point(150, 24), Size = new Size(558, 46), Multiline = true, ScrollBars = ScrollBars.Vertical, PlaceholderText = "velmevex://pair?url=...&token=..." };
        _pairButton = new Button { Text = "Pair", Location = new Point(16, 92), Size = new Size(120, 28) };
        _pairButton.Click += async (_, _) => await OnPairAsync();
        // An empty or whitespace connector id shows "Not paired." Otherwise the label names the
        // connector from the loaded config, not the result of any pairing done in this dialog.
        _pairResult = new Label { Location = new Point(150, 92), Size = new Size(558, 40), AutoEllipsis = true, Text = string.IsNullOrWhiteSpace(config.ConnectorId) ? "Not paired." : $"Paired connector: {config.ConnectorId}", ForeColor = SystemColors.GrayText };
        pairingGroup.Controls.Add(_connectionString);
        pairingGroup.Controls.Add(_pairButton);
        pairingGroup.Controls.Add(_pairResult);
        Controls.Add(pairingGroup);

        var optionsGroup = new GroupBox { Text = "Options", Location = new Point(16, 368), Size = new Size(724, 96), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        // Checked only when writes are allowed and read-only is off. For example, AllowWrites true
        // with ReadOnly true starts unchecked.
        _allowWrites = new CheckBox { Text = "Allow VelmeVex to make changes (read-only until enabled)", Location = new Point(16, 26), Size = new Size(500, 24), Checked = config.AllowWrites && !config.ReadOnly };
        // Calls `IsStartAtLoginEnabled`, which reads `_settings`, `_paths` and `_config`, so those
        // fields must be assigned above this point.
        _startAtLogin = new CheckBox { Text = "Start Synapse at login", Location = new Point(16, 56), Size = new Size(300, 24), Checked = IsStartAtLoginEnabled() };
        // With no resolvable executable, the box is forced off and disabled. Saving then never
        // asks for a startup entry that `OnSaveAsync` would reject anyway.
        if (AppHostLocator.ResolveExecutablePath() is null)
        {
            _startAtLogin.Checked = false;
            _startAtLogin.Enabled = false;
            _startAtLogin.Text = "Start Synapse at login (Synapse.App.exe not found)";
        }

        optionsGroup.Controls.Add(_allowWrites);
        optionsGroup.Controls.Add(_startAtLogin);
        Controls.Add(optionsGroup);

        var secretsGroup = new GroupBox { Text = "Stored secrets", Location = new Point(16, 472), Size = new Size(724, 80), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
        var forgetPassword = new Button { Text = "Forget AutoCount password", Location = new Point(16, 28), Size = new Size(190, 30) };
        forgetPassword.Click += (_, _) =>
        {
            // Runs synchronously, without the busy guard, and only updates the test label. Any
            // exception thrown here is not caught by this handler.
            _settings.ForgetAutoCountPassword();
            _testResult.Text = "Stored AutoCount password removed.";
            _testResult.ForeColor = SystemColors.GrayText;
        };
        var forgetToken = new Button { Text = "Forget device token (re-pair)", Location = new Point(216, 28), Size = new Size(200, 30) };
        forgetToken.Click += (_, _) =>
        {
            // Passes the connector id from the loaded config, not one from a pairing done in this
            // session. The label turns red to show that the connection needs pairing again.
            _settings.ForgetDeviceToken(_config.ConnectorId);
            _pairResult.Text = "Device token removed. Pair again to reconnect.";
            _pairResult.ForeColor = Color.FromArgb(180, 30, 30);
        };
        var openLogsButton = new Button { Text = "Open log folder", Location = new Point(426, 28), Size = new Size(130, 30) };
        openLogsButton.Click += (_, _) => _openLogs();
        secretsGroup.Controls.Add(forgetPassword);
        secretsGroup.Controls.Add(forgetToken);
        secretsGroup.Controls.Add(openLogsButton);
        Controls.Add(secretsGroup);

        _message = new Label { Location = new Point(16, 558), Size = new Size(724, 44), ForeColor = Color.FromArgb(180, 30, 30), AutoEllipsis = true };
        Controls.Add(_message);

        _saveButton = new Button { Text = "Save", Location = new Point(502, 620), Size = new Size(130, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right };
        _saveButton.Click += async (_, _) => await OnSaveAsync();
        // Setting `DialogResult` on the button closes a modal dialog without code. `CancelButton`
        // maps Escape to it, and `AcceptButton` maps Enter to Save.
        var cancel = new Button { Text = "Cancel", Location = new Point(640, 620), Size = new Size(100, 34), Anchor = AnchorStyles.Bottom | AnchorStyles.Right, DialogResult = DialogResult.Cancel };
        Controls.Add(_saveButton);
        Controls.Add(cancel);
        CancelButton = cancel;
        AcceptButton = _saveButton;
    }

    private async Task OnTestConnectionAsync()
    {
        if (_busy)
        {
            return;
        }

        var operation = BeginOperation();
        try
        {
            SyncDraft();
            // `useStoredPassword: true` lets the presenter use the stored secret. The draft
            // password may be empty here, because the box is never prefilled.
            var result = await _setup.TestConnectionAsync(_draft, useStoredPassword: true, operation.Token);
            // After the await, the form may have been closed or the operation replaced. Writing to
            // labels then could touch disposed controls or overwrite newer results.
            if (IsGone || operation.IsCancellationRequested)
            {
                return;
            }

            if (result.Success)
            {
                _testResult.ForeColor = Color.FromArgb(24, 120, 60);
                _testResult.Text = $"Connected: {result.AccountBook} on {result.Server} " +
                                   $"as {result.User} (SDK {result.SdkVersion}).";
            }
            else
            {
                _testResult.ForeColor = Color.FromArgb(180, 30, 30);
                _testResult.Text = result.Error ?? "The connection test failed.";
            }
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // The form is closing or a newer operation replaced this one.
        }
        catch (Exception ex)
        {
            if (IsGone)
            {
                return;
            }

            _testResult.ForeColor = Color.FromArgb(180, 30, 30);
            _testResult.Text = SafeMessage(ex);
        }
        finally
        {
            // Runs on every path, including early returns, so the buttons are re-enabled after
            // both success and failure.
            EndOperation(operation);
        }
    }

    private async Task OnPairAsync()
    {
        if (_busy)
        {
            return;
        }

        // The draft is synced and checked before `BeginOperation`. An empty string returns without
        // disabling the buttons or cancelling anything.
        SyncDraft();
        if (string.IsNullOrWhiteSpace(_draft.ConnectionString))
        {
            _pairResult.ForeColor = Color.FromArgb(180, 30, 30);
            _pairResult.Text = "Paste the connection string shown by VelmeVex.";
            return;
        }

        var operation = BeginOperation();
        _pairResult.ForeColor = SystemColors.GrayText;
        _pairResult.Text = "Pairing…";
        try
        {
            var response = await _setup.PairAsync(_draft, operation.Token);
            if (IsGone || operation.IsCancellationRequested)
            {
                return;
            }

            _pairResult.ForeColor = Color.FromArgb(24, 120, 60);
            // Pairing only updates the draft and this label. Nothing is written until Save, which
            // is why the text asks the user to save.
            _pairResult.Text = $"Paired connector {response.ConnectorId} (tenant {response.TenantId}). Save to apply.";
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // The form is closing or a newer operation replaced this one.
        }
        catch (Exception ex)
        {
            if (IsGone)
            {
                return;
            }

            _pairResult.ForeColor = Color.FromArgb(180, 30, 30);
            _pairResult.Text = SafeMessage(ex);
        }
        finally
        {
            EndOperation(operation);
        }
    }

    private async Task OnSaveAsync()
    {
        if (_busy)
        {
            return;
        }

        var operation = BeginOperation();
        _message.Text = string.Empty;
        try
        {
            SyncDraft();
            // Validation is checked against what is already stored (a password, a device token for
            // the current connector id) together with the draft. Invalid input returns through
            // `finally`, so the buttons come back on.
            var validation = _setup.ValidateForSave(
                _draft,
                _setup.HasStoredPassword,
                _config.ConnectorId,
                _setup.HasStoredDeviceToken(_config.ConnectorId));
            if (!validation.IsValid)
            {
                if (!IsGone)
                {
                    _message.Text = validation.ErrorText;
                }
                return;
            }

            // The executable is resolved again at save time because it can change after the
            // constructor ran. A missing path with the box checked blocks the save.
            var appHost = _startAtLogin.Checked ? AppHostLocator.ResolveExecutablePath() : null;
            if (_startAtLogin.Checked && appHost is null)
            {
                if (!IsGone)
                {
                    _message.Text = "Start at login needs Synapse.App.exe. Run the published app, or turn this option off.";
                }
                return;
            }

            // The config file is written before options are applied and before `_onSaved` runs. If
            // a later step throws, the error shows in `_message` while the saved file stays
            // changed.
            _setup.Save(_draft, _config, _paths.ConfigPath);
            _settings.ApplyOptions(
                _config,
                _paths.ConfigPath,
                _allowWrites.Checked,
                _startAtLogin.Checked,
                appHost,
                _paths.Profile);
            if (_onSaved is not null)
            {
                await _onSaved();
            }

            // Checked after `_onSaved`, because the callback may await long enough for the form to
            // close. `Close` must not be called on a disposed form.
            if (IsGone || operation.IsCancellationRequested)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
            // The form is closing or a newer operation replaced this one.
        }
        catch (Exception ex)
        {
            if (IsGone)
            {
                return;
            }

            _message.Text = SafeMessage(ex);
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// True from the moment disposal starts. After that point, no handler writes to controls.
    /// </summary>
    private bool IsGone => IsDisposed || Disposing;

    /// <summary>
    /// Reads the live startup state for the profile. If that read throws, it falls back to the
    /// saved preference in the config.
    /// </summary>
    private bool IsStartAtLoginEnabled()
    {
        try
        {
            return _settings.IsStartAtLoginEnabled(_paths.Profile);
        }
        catch (Exception)
        {
            // Fall back to the saved preference when the startup setting cannot be read.
            return _config.StartAtLogin;
        }
    }

    /// <summary>
    /// Cancels and disposes any previous source before creating a new one, then disables the action
    /// buttons. The returned source is the token that the caller must pass back to `EndOperation`.
    /// </summary>
    private CancellationTokenSource BeginOperation()
    {
        _operation?.Cancel();
        _operation?.Dispose();
        var operation = new CancellationTokenSource();
        _operation = operation;
        _busy = true;
        SetActionButtons(enabled: false);
        return operation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // A replaced operation finds a different source here and returns. Its source was already
        // disposed by `BeginOperation`, and the newer operation keeps the busy flag and the
        // disabled buttons.
        if (!ReferenceEquals(_operation, operation))
        {
            return;
        }

        _operation = null;
        operation.Dispose();
        _busy = false;
        // `EndOperation` still clears the state when the form is gone, but the buttons are left
        // alone because they may already be disposed.
        if (!IsGone)
        {
            SetActionButtons(enabled: true);
        }
    }

    private void SetActionButtons(bool enabled)
    {
        _testButton.Enabled = enabled;
        _pairButton.Enabled = enabled;
        _saveButton.Enabled = enabled;
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Only requests cancellation. The awaiting handler then sees the token, takes the filtered
        // catch or the `IsGone` return, and disposes the source in its `finally`.
        _operation?.Cancel();
        base.OnFormClosing(e);
    }

    private void SyncDraft()
    {
        _draft.Server = _server.Text.Trim();
        _draft.Book = _book.Text.Trim();
        _draft.Username = _username.Text.Trim();
        // The password is not trimmed, so leading or trailing spaces stay part of it. The other
        // text fields are trimmed.
        _draft.Password = _password.Text;
        _draft.ConnectionString = _connectionString.Text.Trim();
        _draft.AllowWrites = _allowWrites.Checked;
        _draft.StartAtLogin = _startAtLogin.Checked;
    }

    /// <summary>
    /// `row` is one-based. Row 4 places its label and box at grid row index 3 and sets `RowCount`
    /// to 4. Each call adds one 32-pixel absolute row style.
    /// </summary>
    private static TextBox AddField(TableLayoutPanel table, string caption, string value, int row, bool password = false)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        table.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = System.Drawing.ContentAlignment.MiddleLeft }, 0, row - 1);
        var input = new TextBox { Dock = DockStyle.Fill, Text = value, UseSystemPasswordChar = password };
        table.Controls.Add(input, 1, row - 1);
        table.RowCount = row;
        return input;
    }

    /// <summary>
    /// Known pairing, connection-string and config exceptions show only their message. Any other
    /// exception is prefixed with its type name, for example "IOException: Access denied".
    /// </summary>
    private static string SafeMessage(Exception exception) =>
        exception is PairingException or ConnectionStringException or SynapseConfigException
            ? exception.Message
            : $"{exception.GetType().Name}: {exception.Message}";
}
