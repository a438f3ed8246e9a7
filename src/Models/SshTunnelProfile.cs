/*
 * Describes one stored SSH port forward as init-only values, linked to a connection through
 * ConnectionId.
 */
namespace SmartTerminal.Models;

/// <summary>
/// Persisted SSH port-forward definition.
/// </summary>
public sealed class SshTunnelProfile
{
    public long Id { get; init; }

    public long ConnectionId { get; init; }

    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Kept as free text, not an enum; an unset profile means a local forward.
    /// </summary>
    public string TunnelType { get; init; } = "Local";

    public string BindHost { get; init; } = "127.0.0.1";

    /// <summary>
    /// Stays zero unless set.
    /// </summary>
    public int ForwardPort { get; init; }

    public string DestinationHost { get; init; } = "127.0.0.1";

    public int DestinationPort { get; init; }
}
