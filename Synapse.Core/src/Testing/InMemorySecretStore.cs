/*
 * Holds named secrets in a process-local dictionary. One lock serializes every operation, so
 * concurrent callers never see a partial update. Names compare ordinally (case-sensitive) and must
 * be non-blank.
 */
using Synapse.Core.Config;

namespace Synapse.Core.Testing;

public sealed class InMemorySecretStore : ISecretStore
{
    private readonly Dictionary<string, string> _values = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    public void Save(string name, string value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        ArgumentNullException.ThrowIfNull(value);
        lock (_gate)
        {
            // Saving an existing name overwrites its value.
            _values[name] = value;
        }
    }

    public bool TryGet(string name, out string? value)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            return _values.TryGetValue(name, out value);
        }
    }

    public void Delete(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            // Removing a name that is absent does nothing.
            _values.Remove(name);
        }
    }

    public bool Contains(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        lock (_gate)
        {
            return _values.ContainsKey(name);
        }
    }
}
