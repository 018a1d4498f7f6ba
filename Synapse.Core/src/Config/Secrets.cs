using System.Security.Cryptography;
using System.Text;

namespace Synapse.Core.Config;

public interface ISecretStore
{
    void Save(string name, string value);
    bool TryGet(string name, out string? value);
    void Delete(string name);
    bool Contains(string name);
}

public sealed class SecretStoreException(string message, Exception? inner = null) : Exception(message, inner);

/// <summary>The names under which secrets are kept.</summary>
public static class SynapseSecrets
{
    public static string DeviceToken(string connectorId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(connectorId);
        return "device-token-" + connectorId;
    }
}

/// <summary>
/// One file per secret in one folder, each protected with DPAPI for the current user.
/// </summary>
public sealed class DpapiSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("Synapse secret store");
    private readonly string _directory;

    public DpapiSecretStore(string directory)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(directory);
        _directory = directory;
    }

    public void Save(string name, string value)
    {
        ArgumentNullException.ThrowIfNull(value);
        var path = PathFor(name);
        Guard(name, () =>
        {
            Directory.CreateDirectory(_directory);
            File.WriteAllBytes(path, ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser));
            return true;
        });
    }

    public bool TryGet(string name, out string? value)
    {
        var path = PathFor(name);
        value = Guard(name, () => File.Exists(path)
            ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy, DataProtectionScope.CurrentUser))
            : null);
        return value is not null;
    }

    public void Delete(string name)
    {
        var path = PathFor(name);
        Guard(name, () =>
        {
            File.Delete(path);
            return true;
        });
    }

    public bool Contains(string name)
    {
        var path = PathFor(name);
        return Guard(name, () => File.Exists(path));
    }

    /// <summary>Letters, digits, '-', '_' and '.' stay; anything else becomes %XX.</summary>
    private string PathFor(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        var file = string.Concat(name.Select(c => char.IsLetterOrDigit(c) && c < 128 || c is '-' or '_' or '.' ? c.ToString() : $"%{(int)c:X2}"));
        return Path.Combine(_directory, file + ".secret");
    }

    private static T Guard<T>(string name, Func<T> action)
    {
        try
        {
            return action();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or CryptographicException)
        {
            throw new SecretStoreException($"The secret '{name}' could not be read or written: {exception.Message}", exception);
        }
    }
}
