namespace Synapse.App;

/// <summary>
/// One running Synapse per profile, held across processes by a lock on a file beside the
/// profiles (a named Mutex or FileShare.None would not be shared between processes under Mono).
/// </summary>
public sealed class SingleInstance : IDisposable
{
    private readonly FileStream? _lock;

    public SingleInstance(string profile)
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Synapse");
        Directory.CreateDirectory(directory);
        LockPath = Path.Combine(directory, Uri.EscapeDataString(profile) + ".lock");
        var stream = new FileStream(LockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.ReadWrite);
        try
        {
            stream.Lock(0, 1);
            _lock = stream;
        }
        catch (IOException)
        {
            stream.Dispose();
        }
    }

    public string LockPath { get; }
    public bool IsOwner => _lock is not null;

    public void Dispose()
    {
        if (_lock is null) return;
        _lock.Unlock(0, 1);
        _lock.Dispose();
    }
}
