/*
 * Holds a saved connection's id, name, host, port and credentials, set only at initialization.
 * Port defaults to 22, the standard SSH port.
 */
namespace SmartTerminal.Models;

public sealed class ConnectionProfile
{
    public long Id { get; init; }
    public string Name { get; init; } = string.Empty;
    public string Host { get; init; } = string.Empty;
    public int Port { get; init; } = 22;
    public string Username { get; init; } = string.Empty;
    public string Password { get; init; } = string.Empty;
}
