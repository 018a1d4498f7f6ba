namespace Synapse.Core.Config;

public sealed class ConnectionStringException(string message) : Exception(message);

/// <summary>
/// The pairing string VelmeVex shows: velmevex://pair?url=&lt;base URL, URL-encoded&gt;&amp;token=&lt;one-time token&gt;.
/// </summary>
public sealed class ConnectionString
{
    private const string Prefix = "velmevex://pair?";

    private ConnectionString(string pairingBaseUrl, string token)
    {
        PairingBaseUrl = pairingBaseUrl;
        Token = token;
    }

    /// <summary>The VelmeVex base URL, without a trailing slash.</summary>
    public string PairingBaseUrl { get; }
    public string Token { get; }

    public static ConnectionString Parse(string text)
    {
        var value = text?.Trim() ?? "";
        if (!value.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            throw new ConnectionStringException("The connection string must start with 'velmevex://pair?'. Copy the whole string from VelmeVex.");
        var fields = value.Substring(Prefix.Length)
            .Split(['&'], StringSplitOptions.RemoveEmptyEntries)
            .Select(pair => pair.Split(['='], 2))
            .GroupBy(pair => Uri.UnescapeDataString(pair[0]), StringComparer.OrdinalIgnoreCase)
            .ToDictionary(group => group.Key, group => group.Last().Length == 2 ? Uri.UnescapeDataString(group.Last()[1].Replace('+', ' ')) : "", StringComparer.OrdinalIgnoreCase);
        fields.TryGetValue("url", out var url);
        fields.TryGetValue("token", out var token);
        if (string.IsNullOrWhiteSpace(url))
            throw new ConnectionStringException("The connection string has no VelmeVex URL (url=...). Copy the whole string from VelmeVex.");
        if (!Uri.TryCreate(url, UriKind.Absolute, out var baseUrl) || baseUrl.Scheme is not ("http" or "https"))
            throw new ConnectionStringException($"The VelmeVex URL '{url}' in the connection string is not an http or https address.");
        if (string.IsNullOrWhiteSpace(token))
            throw new ConnectionStringException("The connection string has no pairing token (token=...). Create a new connection string in VelmeVex.");
        return new ConnectionString(url!.TrimEnd('/'), token!.Trim());
    }
}
