/*
 * Holds a connection dialog's outcome: saved, connect requested, and the connection id.
 */
namespace SmartTerminal.Models;

public sealed class ConnectionDialogResult
{
    public bool Saved { get; init; }
    public bool ConnectRequested { get; init; }
    public long ConnectionId { get; init; }
}
