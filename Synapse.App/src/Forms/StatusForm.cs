/*
 * Shows the connector's live state in a window that refreshes every second while visible. Each
 * refresh asks the status delegate for a snapshot, has the presenter turn it into a StatusView
 * using the current UTC time, copies the view's texts into the labels, and colours the header by
 * the view's tone. The timer starts when the form becomes visible and stops when it is hidden or
 * closed. A user close only hides the form; it really closes only after CloseForExit. The buttons
 * call the delegates supplied by the caller, and Reconnect locks all four buttons until its task
 * finishes.
 */
using System.Drawing;
using System.Windows.Forms;
using Synapse.App.Presenters;

namespace Synapse.App.Forms;

/// <summary>
/// Status panel. One screen, built by the presenter; this class only owns the WinForms
/// widgets and ties the 1-second refresh to the form's visibility.
/// </summary>
public sealed class StatusForm : Form
{
    /// <summary>
    /// Header colours per tone; the disconnected red is also the fallback for any other tone value.
    /// </summary>
    private static readonly Color OnlineColor = Color.FromArgb(34, 160, 80);
    private static readonly Color AutoCountOnlyColor = Color.FromArgb(214, 147, 18);
    private static readonly Color DisconnectedColor = Color.FromArgb(190, 48, 44);

    /// <summary>
    /// Called on the UI thread at every refresh, so it should return quickly.
    /// </summary>
    private readonly Func<SynapseStatus> _statusProvider;
    private readonly StatusPresenter _presenter;
    private readonly Panel _header;
    private readonly Label _headline;
    private readonly Label _autoCountValue;
    private readonly Label _velmeVexValue;
    private readonly Label _connectorValue;
    private readonly Label _queueValue;
    private readonly Label _lastErrorValue;
    private readonly Label _uptimeValue;
    /// <summary>
    /// A WinForms timer raises Tick on the UI thread, which lets RefreshStatus write to the labels
    /// directly.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer;
    /// <summary>
    /// Set only by CloseForExit; it separates a real exit from the user pressing the close box.
    /// </summary>
    private bool _allowClose;

    public StatusForm(
        string profile,
        Func<SynapseStatus> statusProvider,
        StatusPresenter presenter,
        Func<Task> reconnect,
        Action openSettings,
        Action openLogs,
        Action hideToTray)
    {
        _statusProvider = statusProvider ?? throw new ArgumentNullException(nameof(statusProvider));
        _presenter = presenter ?? throw new ArgumentNullException(nameof(presenter));

        Text = $"{StatusPresenter.ProductTitle} — {profile}";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(680, 430);
        MinimumSize = new Size(560, 380);
        ShowIcon = false;

        _header = new Panel
        {
            Dock = DockStyle.Top,
            Height = 64,
            Padding = new Padding(16, 10, 16, 10),
        };

        _headline = new Label
        {
            Dock = DockStyle.Fill,
            AutoSize = false,
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            ForeColor = Color.White,
            TextAlign = ContentAlignment.MiddleLeft,
            Text = "Starting…",
        };
        _header.Controls.Add(_headline);

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            Padding = new Padding(16, 14, 16, 8),
            AutoSize = false,
        };
        // Captions get a fixed 120 pixels, and the value column takes the rest of the width.
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));

        _autoCountValue = AddRow(table, "AutoCount");
        _velmeVexValue = AddRow(table, "VelmeVex");
        _connectorValue = AddRow(table, "Connector");
        _queueValue = AddRow(table, "Queue");
        _lastErrorValue = AddRow(table, "Last error");
        _uptimeValue = AddRow(table, "Uptime");

        var buttons = new FlowLayoutPanel
        {
            Dock = DockStyle.Bottom,
            Height = 52,
            Padding = new Padding(16, 8, 16, 8),
            FlowDirection = FlowDirection.RightToLeft,
        };

        // Status must always be able to get back to the tray without a prior Exit.
        var hideButton = new Button { Text = "Hide to tray", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        hideButton.Click += (_, _) => hideToTray();

        var logsButton = new Button { Text = "View logs", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        logsButton.Click += (_, _) => openLogs();

        var settingsButton = new Button { Text = "Settings", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        settingsButton.Click += (_, _) => openSettings();

        var reconnectButton = new Button { Text = "Reconnect", AutoSize = true, Padding = new Padding(8, 0, 8, 0) };
        // All four buttons stay disabled while reconnecting, and the finally block re-enables them
        // even if the reconnect task throws.
        reconnectButton.Click += async (_, _) =>
        {
            reconnectButton.Enabled = false;
            hideButton.Enabled = logsButton.Enabled = settingsButton.Enabled = false;
            try
            {
                await reconnect();
            }
            finally
            {
                reconnectButton.Enabled = true;
                hideButton.Enabled = logsButton.Enabled = settingsButton.Enabled = true;
            }
        };

        buttons.Controls.Add(hideButton);
        buttons.Controls.Add(logsButton);
        buttons.Controls.Add(settingsButton);
        buttons.Controls.Add(reconnectButton);

        // WinForms docks controls in reverse z-order, so the Fill table is added first and fills
        // whatever the header and button bar leave after they dock.
        Controls.Add(table);
        Controls.Add(buttons);
        Controls.Add(_header);

        _timer = new System.Windows.Forms.Timer { Interval = 1000 };
        _timer.Tick += (_, _) => RefreshStatus();

        // Fills the labels once so the first showing has data; the timer itself is started only by
        // OnVisibleChanged.
        RefreshStatus();
    }

    /// <summary>
    /// The view produced by the most recent refresh.
    /// </summary>
    public StatusView? CurrentView { get; private set; }

    public void RefreshStatus()
    {
        // A tick or an external call that arrives after disposal does nothing.
        if (IsDisposed || Disposing)
        {
            return;
        }

        var status = _statusProvider();
        // The time is passed in, so any time-dependent text is computed by the presenter against
        // this moment.
        var view = _presenter.Build(status, DateTimeOffset.UtcNow);
        CurrentView = view;

        _headline.Text = view.Headline;
        _header.BackColor = view.Tone switch
        {
            StatusTone.Online => OnlineColor,
            StatusTone.AutoCountOnly => AutoCountOnlyColor,
            _ => DisconnectedColor,
        };

        _autoCountValue.Text = view.AutoCountText;
        _velmeVexValue.Text = view.VelmeVexText;
        _connectorValue.Text = view.ConnectorText;
        _queueValue.Text = view.QueueText;
        _lastErrorValue.Text = view.LastErrorText;
        // The last-error row turns red only while the view reports an error.
        _lastErrorValue.ForeColor = view.HasError ? Color.FromArgb(180, 30, 30) : SystemColors.ControlText;
        _uptimeValue.Text = view.UptimeText;
    }

    public void CloseForExit()
    {
        _allowClose = true;
        Close();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // The close box and Alt+F4 hide the window and stop the timer; other close reasons, such
        // as application exit or Windows shutdown, close it for real.
        if (e.CloseReason == CloseReason.UserClosing && !_allowClose)
        {
            e.Cancel = true;
            _timer.Stop();
            Hide();
            return;
        }

        _timer.Stop();
        base.OnFormClosing(e);
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        // The timer is disposed only here, after a real close; hiding just stops it.
        _timer.Dispose();
        base.OnFormClosed(e);
    }

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
        // Refreshes at once when shown so stale values are not visible for up to a second before
        // the first tick.
        if (Visible)
        {
            RefreshStatus();
            _timer.Start();
        }
        else
        {
            _timer.Stop();
        }
    }

    /// <summary>
    /// Appends at the current RowCount; the first call uses row 0 and leaves RowCount at 1, and the
    /// sixth uses row 5 and leaves it at 6.
    /// </summary>
    private static Label AddRow(TableLayoutPanel table, string caption)
    {
        var row = table.RowCount;
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 44));
        table.Controls.Add(
            new Label { Text = caption, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, ForeColor = SystemColors.GrayText },
            column: 0,
            row: row);
        var value = new Label { Text = "—", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
        table.Controls.Add(value, column: 1, row: row);
        table.RowCount = row + 1;
        return value;
    }
}
