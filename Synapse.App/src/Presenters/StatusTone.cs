/*
 * Colour category StatusForm picks its header background from.
 */
namespace Synapse.App.Presenters;

public enum StatusTone
{
    Online,
    AutoCountOnly,
    Disconnected,
}
