namespace Synapse.App;

/// <summary>
/// Two independent state machines, not one with more adjectives.
/// </summary>
public enum AutoCountState
{
    /// <summary>Not attempted yet, or the host is not running.</summary>
    Unknown,

    /// <summary>
    /// Unknown is declared first, so it is the default value.
    /// </summary>
    LoggingIn,
    Connected,
    LoginFailed,
}

/// <summary>
/// Disconnected is first, so it is this enum's default value.
/// </summary>
public enum VelmeVexState
{
    Disconnected,
    Connecting,
    Online,

    /// <summary>The owner turned writes off; polling continues, job execution does not.</summary>
    Paused,

    Error,
}
