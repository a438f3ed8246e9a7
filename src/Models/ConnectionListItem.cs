using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartTerminal.Models;

/// <summary>
/// Row of the connection list; the connected and Docker flags change while the row is shown.
/// </summary>
public partial class ConnectionListItem : ObservableObject
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string Host { get; init; } = string.Empty;

    public int Port { get; init; }

    public string Username { get; init; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConnectButtonLabel))]
    public partial bool IsConnected { get; set; }

    [ObservableProperty]
    public partial bool HasDocker { get; set; }

    public string ConnectButtonLabel => IsConnected ? "Disconnect" : "Connect";
}
