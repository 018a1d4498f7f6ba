/*
 * Tray states, sharing the same three names as StatusTone's members.
 */
namespace Synapse.App.Tray;

public enum TrayState
{
    Online,
    AutoCountOnly,
    Disconnected,
}
