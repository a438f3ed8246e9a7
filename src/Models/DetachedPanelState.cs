using Avalonia.Controls;

namespace SmartTerminal.Models;

/// <summary>
/// A panel moved out of the main window's grid into a window of its own.
/// </summary>
public sealed class DetachedPanelState
{
    public required Window Window { get; init; }

    public required Control Panel { get; init; }
}
