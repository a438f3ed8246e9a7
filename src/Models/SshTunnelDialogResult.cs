/*
 * Outcome of the tunnel dialog: whether it saved, and which tunnel.
 */
namespace SmartTerminal.Models;

public sealed class SshTunnelDialogResult
{
    public bool Saved { get; init; }

    public long TunnelId { get; init; }
}
