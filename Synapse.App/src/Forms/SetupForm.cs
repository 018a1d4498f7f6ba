/*
 * Builds the setup dialog, fills its controls from the loaded config, and runs three async
 * actions: test the AutoCount connection, pair with VelmeVex, and save. Before calling the
 * presenter, each action copies the controls into the shared draft with SyncDraft. Each action
 * goes through BeginOperation and EndOperation, which share one cancellation source and a busy
 * flag, so only one action runs at a time and the three buttons are disabled meanwhile. Saving
 * validates the draft, writes the config, switches the registry auto-start entry on or off, awaits
 * the optional callback, and then closes with OK. Closing the form cancels the running action, and
 * any result that arrives after cancellation or disposal is dropped.
 */
using System.Drawing;
using System.Windows.Forms;
using Synapse.App.Presenters;
using Synapse.App.Services;
using Synapse.Core.Config;
using Synapse.Core.Pairing;
using Synapse.Core.Runtime;

namespace Synapse.App.Forms;

/// <summary>
/// The single setup screen: AutoCount session fields, the VelmeVex pairing string,
/// start-at-login, and allow-writes. Used first-run and for later edits — one screen, not two.
/// </summary>
public sealed class SetupForm : Form
{
    private readonly AppPaths _paths;
    private readonly SynapseConfig _config;
    private readonly SetupPresenter _presenter;
    /// <summary>
    /// Awaited only after the config and the auto-start entry are written, and before the form
    /// closes; when null, that step is skipped.
    /// </summary>
    private readonly Func<Task>? _onSaved;
    private readonly bool _firstRun;
    /// <summary>
    /// Mutable snapshot seeded from the config; SyncDraft overwrites it from the controls at the
    /// start of every action, so it reflects the screen as of the last button press.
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
    /// The running action's token source; it is null between actions.
    /// </summary>
    private CancellationTokenSource? _operation;
    /// <summary>
    /// While set, all three handlers return at once, so a second click or an Enter press through
    /// AcceptButton cannot start an overlapping action.
    /// </summary>
    private bool _busy;

    public SetupForm(
        AppPaths paths,
        SynapseConfig config,
        SetupPresenter presenter,
        bool firstRun,
        Func<Task>? onSaved = null)
    {
        _paths = paths ?? throw new ArgumentNullException(nameof(paths));
        _config = config ?? throw new ArgumentNullException(nameof(config));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));
        _onSaved = onSaved;
        _firstRun = firstRun;
        _draft = SetupDraft.FromConfig(config);

        Text = $"{StatusPresenter.ProductTitle} — Setup ({paths.Profile})";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(760, 620);
        MinimumSize = new Size(680, 560);
        ShowIcon = false;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;

        var subtitle = new Label
        {
            Text = firstRun
                ? "Connect this machine's AutoCount book to VelmeVex. Nothing is saved until you press Save."
                : "Update the AutoCount connection and/or re-pair this profile.",
            Location = new Point(16, 12),
            Size = new Size(720, 34),
            ForeColor = SystemColors.GrayText,
        };
        Controls.Add(subtitle);

        // --- AutoCount ---
        var autoCountGroup = new GroupBox
        {
            Text = "AutoCount",
            Location = new Point(16, 50),
            Size = new Size(724, 190),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };
        var fields = NewFieldTable();
        _server = AddField(fields, "Server", config.AutoCountServer, 1);
        _book = AddField(fields, "Account book", config.AutoCountBook, 2);
        _username = AddField(fields, "Username", config.AutoCountUsername, 3);
        // The password box never shows the saved value; the presenter decides whether a blank
        // entry is acceptable, because it is also passed HasStoredPassword.
        _password = AddField(fields, "Password", string.Empty, 4, password: true);
        _password.PlaceholderText = presenter.HasStoredPassword
            ? "Leave blank to keep the stored password"
            : "Required";
        autoCountGroup.Controls.Add(fields);

        _testButton = new Button
        {
            Text = "Test connection",
            Location = new Point(16, 150),
            Size = new Size(130, 28),
        };
        // Async lambda handler; each handler catches its own exceptions, so failures surface as
        // label text.
        _testButton.Click += async (_, _) => await OnTestConnectionAsync();
        autoCountGroup.Controls.Add(_testButton);

        _testResult = new Label
        {
            Location = new Point(156, 150),
            Size = new Size(552, 34),
            AutoEllipsis = true,
            Text = "Not tested yet.",
            ForeColor = SystemColors.GrayText,
        };
        autoCountGroup.Controls.Add(_testResult);
        Controls.Add(autoCountGroup);

        // --- VelmeVex ---
        var velmeVexGroup = new GroupBox
        {
            Text = "VelmeVex",
            Location = new Point(16, 248),
            Size = new Size(724, 142),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };

        var pairHelp = new Label
        {
            Text = "Connection string",
            Location = new Point(16, 26),
            Size = new Size(120, 22),
        };
        _connectionString = new TextBox
        {
            Location = new Point(140, 24),
            Size = new Size(568, 46),
            Multiline = true,
            ScrollBars = ScrollBars.Vertical,
            PlaceholderText = "velmevex://pair?url=...&token=...",
        };

        _pairButton = new Button
        {
            Text = "Pair",
            Location = new Point(16, 84),
            Size = new Size(120, 28),
        };
        _pairButton.Click += async (_, _) => await OnPairAsync();

        _pairResult = new Label
        {
            Location = new Point(148, 84),
            Size = new Size(560, 40),
            AutoEllipsis = true,
            Text = config.ConnectorId.Length > 0
                ? $"Already paired: {config.ConnectorId}. Paste a new string to re-pair."
                : "Not paired yet.",
            ForeColor = SystemColors.GrayText,
        };

        velmeVexGroup.Controls.Add(pairHelp);
        velmeVexGroup.Controls.Add(_connectionString);
        velmeVexGroup.Controls.Add(_pairButton);
        velmeVexGroup.Controls.Add(_pairResult);
        Controls.Add(velmeVexGroup);

        // --- Options ---
        var optionsGroup = new GroupBox
        {
            Text = "Options",
            Location = new Point(16, 398),
            Size = new Size(724, 96),
            Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
        };

        _allowWrites = new CheckBox
        {
            Text = "Allow VelmeVex to make changes (read-only until enabled)",
            Location = new Point(16, 26),
            Size = new Size(500, 24),
            Checked = config.AllowWrites && !config.ReadOnly,
        };

        _startAtLogin = new CheckBox
        {
            Text = "Start Synapse at login",
            Location = new Point(16, 56),
            Size = new Size(300, 24),
            Checked = IsStartAtLoginEnabled(),
        };

        // Without a resolvable executable the box is forced off and locked, so Save takes the
        // Disable path instead of failing on the start-at-login check.
        if (AppHostLocator.ResolveExecutablePath() is null)
        {
            _startAtLogin.Checked = false;
            _startAtLogin.Enabled = false;
            _startAtLogin.Text = "Start Synapse at login (Synapse.App.exe not found)";
        }

        optionsGroup.Controls.Add(_allowWrites);
        optionsGroup.Controls.Add(_startAtLogin);
        Controls.Add(optionsGroup);

        _message = new Label
        {
            Location = new Point(16, 502),
            Size = new Size(724, 56),
            ForeColor = Color.FromArgb(180, 30, 30),
            AutoEllipsis = true,
        };
        Controls.Add(_message);

        _saveButton = new Button
        {
            Text = firstRun ? "Save and connect" : "Save",
            Location = new Point(502, 566),
            Size = new Size(130, 32),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
        };
        _saveButton.Click += async (_, _) => await OnSaveAsync();

        var cancel = new Button
        {
            Text = "Cancel",
            Location = new Point(640, 566),
            Size = new Size(100, 32),
            Anchor = AnchorStyles.Bottom | AnchorStyles.Right,
            DialogResult = DialogResult.Cancel,
        };

        Controls.Add(_saveButton);
        Controls.Add(cancel);
        // Esc closes with Cancel and Enter triggers Save; the _busy guard makes a repeated Enter
        // harmless.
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
            // Also passes HasStoredPassword, so a blank password can be tested against the stored
            // one.
            var result = await _presenter.TestConnectionAsync(_draft, _presenter.HasStoredPassword, operation.Token);
            // The await can outlast the form or be cancelled by OnFormClosing; writing to disposed
            // labels would throw, so the result is dropped.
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
        }
        catch (Exception exception)
        {
            if (IsGone)
            {
                return;
            }

            _testResult.ForeColor = Color.FromArgb(180, 30, 30);
            // Failures stay on the test label and leave the Save message area untouched.
            _testResult.Text = SafeMessage(exception);
        }
        finally
        {
            // Runs on every path, including early returns, so the buttons are re-enabled and the
            // token source is disposed.
            EndOperation(operation);
        }
    }

    private async Task OnPairAsync()
    {
        if (_busy)
        {
            return;
        }

        SyncDraft();
        // Checked before BeginOperation, so an empty string gives an immediate hint without
        // entering the busy state.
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
            var response = await _presenter.PairAsync(_draft, operation.Token);
            if (IsGone || operation.IsCancellationRequested)
            {
                return;
            }

            _pairResult.ForeColor = Color.FromArgb(24, 120, 60);
            _pairResult.Text = $"Paired connector {response.ConnectorId} (tenant {response.TenantId}).";
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception exception) when (exception is ConnectionStringException or PairingException)
        {
            if (IsGone)
            {
                return;
            }

            // Connection-string and pairing errors show just their own message, because
            // SafeMessage passes these types through unprefixed.
            _pairResult.ForeColor = Color.FromArgb(180, 30, 30);
            _pairResult.Text = SafeMessage(exception);
        }
        catch (Exception exception)
        {
            if (IsGone)
            {
                return;
            }

            // Any other failure, such as an HttpRequestException, shows its type name ahead of the
            // message.
            _pairResult.ForeColor = Color.FromArgb(180, 30, 30);
            _pairResult.Text = SafeMessage(exception);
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
        // Clears the previous validation or save error before a new attempt.
        _message.Text = string.Empty;
        try
        {
            SyncDraft();
            // Validation also receives the existing connector id and whether a device token is
            // stored for it, so an already-paired profile can be saved without a new connection
            // string.
            var validation = _presenter.ValidateForSave(
                _draft,
                _presenter.HasStoredPassword,
                _config.ConnectorId,
                _presenter.HasStoredDeviceToken(_config.ConnectorId));
            if (!validation.IsValid)
            {
                if (!IsGone)
                {
                    // The null-forgiving operator relies on ValidateForSave always supplying
                    // ErrorText when IsValid is false.
                    _message.Text = validation.ErrorText!;
                }

                return;
            }

            // Resolved again at save time rather than reusing the constructor's check, because the
            // executable could have moved while the dialog was open.
            var startupExecutable = _startAtLogin.Checked ? AppHostLocator.ResolveExecutablePath() : null;
            if (_startAtLogin.Checked && startupExecutable is null)
            {
                if (!IsGone)
                {
                    _message.Text = "Start at login needs Synapse.App.exe. Run the published app, or turn this option off.";
                }

                return;
            }

            // The config is written before the registry is touched; if the auto-start step or the
            // callback then throws, the config stays saved, the error is shown, and the form stays
            // open.
            _presenter.Save(_draft, _config, _paths.ConfigPath);

            var autoStart = new RegistryAutoStartService();
            if (startupExecutable is not null)
            {
                autoStart.Enable(startupExecutable, _paths.Profile);
            }
            else
            {
                autoStart.Disable(_paths.Profile);
            }

            if (_onSaved is not null)
            {
                // The user may close the form during this await; the check after it then skips
                // setting DialogResult on a closing or disposed form.
                await _onSaved();
            }

            if (IsGone || operation.IsCancellationRequested)
            {
                return;
            }

            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (operation.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsGone)
            {
                return;
            }

            _message.Text = SafeMessage(exception);
        }
        finally
        {
            EndOperation(operation);
        }
    }

    /// <summary>
    /// True once disposal has begun; every UI write after an await checks this first.
    /// </summary>
    private bool IsGone => IsDisposed || Disposing;

    /// <summary>
    /// Reads the real registry state, so the checkbox reflects what Windows will do rather than
    /// what the config last recorded.
    /// </summary>
    private bool IsStartAtLoginEnabled()
    {
        try
        {
            return new RegistryAutoStartService().IsEnabled(_paths.Profile);
        }
        catch (Exception)
        {
            // Existing configured value is a reasonable fallback if the registry is unavailable.
            return _config.StartAtLogin;
        }
    }

    /// <summary>
    /// Cancels and disposes any earlier source before taking ownership, then disables the buttons
    /// for the duration.
    /// </summary>
    private CancellationTokenSource BeginOperation()
    {
        _operation?.Cancel();
        _operation?.Dispose();
        var operation = new CancellationTokenSource();
        _operation = operation;
        _busy = true;
        SetActionButtons(false);
        return operation;
    }

    private void EndOperation(CancellationTokenSource operation)
    {
        // Only the operation that currently owns _operation may clear it; a superseded operation's
        // finally block returns here and leaves the newer one running.
        if (!ReferenceEquals(_operation, operation))
        {
            return;
        }

        _operation = null;
        operation.Dispose();
        _busy = false;
        // The buttons are re-enabled only if the form is still alive; the flag and field are reset
        // either way.
        if (!IsGone)
        {
            SetActionButtons(true);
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
        // Cancels the in-flight token so the pending handler sees IsCancellationRequested after
        // its await and skips all UI updates.
        _operation?.Cancel();
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Every field except the password is trimmed, because spaces may be part of the password.
    /// </summary>
    private void SyncDraft()
    {
        _draft.Server = _server.Text.Trim();
        _draft.Book = _book.Text.Trim();
        _draft.Username = _username.Text.Trim();
        _draft.Password = _password.Text;
        _draft.ConnectionString = _connectionString.Text.Trim();
        _draft.AllowWrites = _allowWrites.Checked;
        _draft.StartAtLogin = _startAtLogin.Checked;
    }

    private static TableLayoutPanel NewFieldTable() =>
        new()
        {
            Dock = DockStyle.Top,
            Height = 130,
            ColumnCount = 2,
            Padding = new Padding(12, 8, 12, 8),
        };

    /// <summary>
    /// The row argument is 1-based and placed at index row-1; for example, the password call with
    /// row 4 lands at index 3 and sets RowCount to 4.
    /// </summary>
    private static TextBox AddField(TableLayoutPanel table, string caption, string value, int row, bool password = false)
    {
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        table.Controls.Add(new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row - 1);
        var input = new TextBox { Dock = DockStyle.Fill, Text = value, UseSystemPasswordChar = password };
        table.Controls.Add(input, 1, row - 1);
        // One explicit entry per declared row: the empty trailing row TableLayoutPanel otherwise
        // generates stretches to absorb all leftover height and shoves these rows over it.
        table.RowCount = row;
        return input;
    }

    /// <summary>
    /// Known domain exceptions keep their own message; anything else is prefixed with its type
    /// name, for example "TimeoutException: …", so unexpected failures can be told apart.
    /// </summary>
    private static string SafeMessage(Exception exception) =>
        exception is PairingException or ConnectionStringException or SynapseConfigException
            ? exception.Message
            : $"{exception.GetType().Name}: {exception.Message}";
}
