using System.Globalization;

namespace Synapse.Core.Logging;

/// <summary>
/// Appends timestamped lines ("2026-01-31T08:00:00.000Z INFO  message") to one file, with the
/// exception on the lines after. Thread-safe; readers may open the file while it is written.
/// </summary>
public sealed class FileSynapseLogger : ISynapseLogger, IDisposable
{
    private readonly object _gate = new();
    private StreamWriter? _writer;

    public FileSynapseLogger(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        Path = System.IO.Path.GetFullPath(path);
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)!);
        var stream = new FileStream(Path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete);
        _writer = new StreamWriter(stream) { AutoFlush = true };
    }

    public string Path { get; }

    public void Debug(string message, Exception? exception = null) => Write("DEBUG", message, exception);
    public void Info(string message, Exception? exception = null) => Write("INFO ", message, exception);
    public void Warn(string message, Exception? exception = null) => Write("WARN ", message, exception);
    public void Error(string message, Exception? exception = null) => Write("ERROR", message, exception);

    private void Write(string level, string message, Exception? exception)
    {
        var line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + level + " " + message;
        if (exception is not null) line += Environment.NewLine + "  " + exception;
        lock (_gate)
        {
            _writer?.WriteLine(line);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _writer?.Dispose();
            _writer = null;
        }
    }
}
