/*
 * Holds one snapshot of panel visibility, theme and panel widths, set only at construction. An
 * instance built without initializers shows every panel, keeps dark mode off, and gives the
 * terminal "2*" against "1*" for the others; Default is one shared such instance.
 */
namespace SmartTerminal.Models;

public sealed class AppConfigState
{
    public static AppConfigState Default { get; } = new();
    public bool ShowConnections { get; init; } = true;
    public bool ShowTerminal { get; init; } = true;
    public bool ShowLogs { get; init; } = true;
    public bool ShowChat { get; init; } = true;
    public bool IsDarkMode { get; init; }
    public const string DefaultConnectionsWidth = "1*";
    public const string DefaultTerminalWidth = "2*";
    public const string DefaultLogsWidth = "1*";
    public const string DefaultChatWidth = "1*";
    public string ConnectionsWidth { get; init; } = DefaultConnectionsWidth;
    public string TerminalWidth { get; init; } = DefaultTerminalWidth;
    public string LogsWidth { get; init; } = DefaultLogsWidth;
    public string ChatWidth { get; init; } = DefaultChatWidth;
}
