/*
 * IsRunning raises change notifications, and its change hook also notifies StartButtonLabel, so a
 * bound button switches between Start and Stop.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartTerminal.Models;

/// <summary>
/// Lightweight row model for tunnel list UI and start/stop bindings.
/// </summary>
public partial class SshTunnelListItem : ObservableObject
{
    public long Id { get; init; }

    public string Name { get; init; } = string.Empty;

    public string TunnelType { get; init; } = string.Empty;

    public int ForwardPort { get; init; }

    public string Destination { get; init; } = string.Empty;

    public string SshServer { get; init; } = string.Empty;

    /// <summary>
    /// The toolkit generates the public IsRunning property from this field.
    /// </summary>
    [ObservableProperty]
    private bool isRunning;

    public string StartButtonLabel => IsRunning ? "Stop" : "Start";

    partial void OnIsRunningChanged(bool value)
    {
        OnPropertyChanged(nameof(StartButtonLabel));
    }
}
