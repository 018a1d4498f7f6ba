/*
 * Shows the end of a log file in a read-only text box and keeps it current. A two-second timer and
 * the Refresh button both call Reload, which asks ReadTail for at most the last 256 KiB and
 * replaces the text only when it changed. The timer is stopped and disposed when the form closes.
 */
using Synapse.App.Presenters;

namespace Synapse.App.Forms;

/// <summary>
/// A simple window that shows the tail of the Synapse log and refreshes itself while it is open.
/// </summary>
public sealed class LogForm : Form
{
    /// <summary>
    /// Upper bound on how much of the file is read per refresh: 256 * 1024 = 262,144 bytes.
    /// </summary>
    private const int MaxBytes = 256 * 1024;
    private readonly string _logPath;
    private readonly Action _openFolder;
    private readonly RichTextBox _text;
    private readonly Label _pathLabel;
    private readonly System.Windows.Forms.Timer _timer;

    public LogForm(string logPath, Action openFolder)
    {
        _logPath = logPath ?? throw new ArgumentNullException(nameof(logPath));
        _openFolder = openFolder ?? throw new ArgumentNullException(nameof(openFolder));

        Text = $"{StatusPresenter.ProductTitle} — Logs";
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(880, 560);
        MinimumSize = new Size(640, 400);
        ShowIcon = false;

        _pathLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 30,
            Padding = new Padding(10, 8, 10, 0),
            Text = logPath,
            AutoEllipsis = true,
            ForeColor = SystemColors.GrayText
        };

        _text = new RichTextBox
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            WordWrap = false,
            Font = new Font("Consolas", 9f),
            BackColor = Color.FromArgb(250, 250, 250),
            BorderStyle = BorderStyle.FixedSingle
        };

        // RightToLeft flow puts the first added button, Close, at the right edge, with Open folder
        // and then Refresh to its left.
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 48, Padding = new Padding(10, 8, 10, 8), FlowDirection = FlowDirection.RightToLeft };
        var close = new Button { Text = "Close", AutoSize = true };
        close.Click += (_, _) => Close();
        var open = new Button { Text = "Open folder", AutoSize = true };
        open.Click += (_, _) => _openFolder();
        var refresh = new Button { Text = "Refresh", AutoSize = true };
        refresh.Click += (_, _) => Reload();
        buttons.Controls.Add(close);
        buttons.Controls.Add(open);
        buttons.Controls.Add(refresh);

        // The fill box is added before the docked bar and label so they take their edges first and
        // the text box gets the space left between them.
        Controls.Add(_text);
        Controls.Add(buttons);
        Controls.Add(_pathLabel);

        // A WinForms timer raises Tick on the UI thread, so Reload can touch the text box
        // directly.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => Reload();
        _timer.Start();

        Reload();
    }

    public string CurrentText => _text.Text;

    /// <summary>Reloads the tail of the log file, keeping the caret at the end.</summary>
    public void Reload()
    {
        // The rich text box gives back each "\r\n" as "\n", so the file's line ends are read that way.
        var updated = ReadTail().Replace("\r\n", "\n");
        // Skipping the assignment when nothing changed keeps the caret and scroll where the reader
        // left them between ticks.
        if (!string.Equals(_text.Text, updated, StringComparison.Ordinal))
        {
            _text.Text = updated;
            _text.SelectionStart = _text.TextLength;
            _text.ScrollToCaret();
        }
    }

    private string ReadTail()
    {
        try
        {
            if (!File.Exists(_logPath)) return "(the log file does not exist yet)";
            // ReadWrite and Delete sharing let the process writing the log keep appending to it,
            // or remove it, while it is open here.
            using var stream = new FileStream(_logPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var length = stream.Length;
            // Example: a 300,000-byte file starts at 300,000 - 262,144 = 37,856; a file under the
            // limit starts at 0 and is read whole.
            var start = Math.Max(0, length - MaxBytes);
            stream.Seek(start, SeekOrigin.Begin);
            using var reader = new StreamReader(stream, System.Text.Encoding.UTF8, true);
            var text = reader.ReadToEnd();
            return start > 0 ? "… (earlier lines omitted)\n" + text : text;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Read failures come back as text for the box instead of an exception, so a locked
            // file does not stop the timed refreshes.
            return "(could not read the log file: " + ex.GetType().Name + ")";
        }
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        _timer.Stop();
        _timer.Dispose();
        base.OnFormClosed(e);
    }
}
