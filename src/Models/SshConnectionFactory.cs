/*
 * Builds SSH.NET connection settings that use password authentication, and adds a proxy only when
 * the general settings describe a usable one; otherwise a direct connection is returned.
 * TryGetProxy validates and translates the settings, and when it returns false
 * CreateConnectionInfo takes the direct path.
 */
using Renci.SshNet;

namespace SmartTerminal.Models;

public static class SshConnectionFactory
{
    public static ConnectionInfo CreateConnectionInfo(ConnectionProfile profile, GeneralSettingsState? settings)
    {
        var auth = new PasswordAuthenticationMethod(profile.Username, profile.Password);
        if (!TryGetProxy(settings, out var proxyType, out var proxyHost, out var proxyPort))
        {
            return new ConnectionInfo(profile.Host, profile.Port, profile.Username, auth);
        }

        // The two empty strings are the proxy username and password, so the proxy is contacted
        // without credentials.
        return new ConnectionInfo(
            profile.Host,
            profile.Port,
            profile.Username,
            proxyType,
            proxyHost,
            proxyPort,
            string.Empty,
            string.Empty,
            auth);
    }

    private static bool TryGetProxy(
        GeneralSettingsState? settings,
        out ProxyTypes proxyType,
        out string proxyHost,
        out int proxyPort)
    {
        // The outs are reset first, so every false return leaves them at None, empty and 0.
        proxyType = ProxyTypes.None;
        proxyHost = string.Empty;
        proxyPort = 0;

        if (settings is null)
        {
            return false;
        }

        var configuredType = (settings.ProxyType ?? string.Empty).Trim();
        if (configuredType.Length == 0 ||
            configuredType.Equals("None", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        if (string.IsNullOrWhiteSpace(settings.ProxyHost) || settings.ProxyPort <= 0)
        {
            return false;
        }

        // Matching ignores case and surrounding spaces, so " socks5 " maps to Socks5; any other
        // name falls through to None and turns the proxy off.
        proxyType = configuredType.ToUpperInvariant() switch
        {
            // Renci proxy connector supports SOCKS and HTTP connect tunnel.
            "HTTP" => ProxyTypes.Http,
            "HTTPS" => ProxyTypes.Http,
            "SOCKS4" => ProxyTypes.Socks4,
            "SOCKS5" => ProxyTypes.Socks5,
            _ => ProxyTypes.None
        };

        if (proxyType == ProxyTypes.None)
        {
            return false;
        }

        proxyHost = settings.ProxyHost.Trim();
        proxyPort = settings.ProxyPort;
        return true;
    }
}
