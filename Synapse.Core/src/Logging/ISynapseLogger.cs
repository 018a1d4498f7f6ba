namespace Synapse.Core.Logging;

public interface ISynapseLogger
{
    void Debug(string message, Exception? exception = null);
    void Info(string message, Exception? exception = null);
    void Warn(string message, Exception? exception = null);
    void Error(string message, Exception? exception = null);
}

/// <summary>Drops every message.</summary>
public sealed class NullSynapseLogger : ISynapseLogger
{
    public static NullSynapseLogger Instance { get; } = new();

    private NullSynapseLogger()
    {
    }

    public void Debug(string message, Exception? exception = null) { }
    public void Info(string message, Exception? exception = null) { }
    public void Warn(string message, Exception? exception = null) { }
    public void Error(string message, Exception? exception = null) { }
}
