/*
 * Holds the main window's bindable state: panel visibility and theme flags, the connection,
 * terminal, chat and tunnel collections, and input and status values. Members marked
 * [ObservableProperty] are generated by the MVVM toolkit with change notification. The three
 * constructors chain down to the one that copies layout flags from an AppConfigState. Callers push
 * data in through the Set, Mark, Append and Add methods, which update the observable collections
 * in place. GetRecentTerminalContext reads the terminal lines back out as plain text.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text;
using CommunityToolkit.Mvvm.ComponentModel;
using SmartTerminal.Models;

namespace SmartTerminal.ViewModels;

public partial class MainWindowViewModel : ViewModelBase
{
    /// <summary>
    /// Chains to the path constructor with a fixed descriptive string as the path and the default
    /// configuration.
    /// </summary>
    public MainWindowViewModel()
        : this("Database is initialized at runtime")
    {
    }

    public MainWindowViewModel(string databasePath)
        : this(databasePath, AppConfigState.Default)
    {
    }

    public string LeftSectionTitle { get; } = "Connections";

    public string CenterSectionTitle { get; } = "Terminal";

    public string RightSectionTitle { get; } = "SSH Tunnels";

    public string ChatSectionTitle { get; } = "Chat";

    public string LeftSectionHint { get; } = "Add and manage remote/local connection profiles.";

    public string RightSectionHint { get; } = "Manage local, reverse, and dynamic SSH tunnels.";

    public string ChatSectionHint { get; } = "Ask your active LLM profile about the recent terminal output, code, or commands.";

    public ObservableCollection<ConnectionListItem> ConnectionItems { get; } = [];

    public ObservableCollection<TerminalLine> TerminalLines { get; } = [];

    public ObservableCollection<ChatMessage> ChatMessages { get; } = [];

    public ObservableCollection<SshTunnelListItem> TunnelItems { get; } = [];

    [ObservableProperty]
    public partial bool ShowConnections { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowTerminal { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowLogs { get; set; } = true;

    [ObservableProperty]
    public partial bool ShowChat { get; set; } = true;

    [ObservableProperty]
    public partial bool IsDarkMode { get; set; }

    [ObservableProperty]
    public partial ConnectionListItem? SelectedConnection { get; set; }

    [ObservableProperty]
    public partial string TerminalInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsTerminalConnected { get; set; }

    [ObservableProperty]
    public partial string ChatInput { get; set; } = string.Empty;

    [ObservableProperty]
    public partial bool IsChatBusy { get; set; }

    [ObservableProperty]
    public partial string ActiveLlmLabel { get; set; } = "No active LLM";

    /// <summary>
    /// Assigns through the generated setters, so property-changed events and OnIsDarkModeChanged
    /// run here as well.
    /// </summary>
    public MainWindowViewModel(string databasePath, AppConfigState configState)
    {
        DatabasePath = databasePath;
        ShowConnections = configState.ShowConnections;
        ShowTerminal = configState.ShowTerminal;
        ShowLogs = configState.ShowLogs;
        ShowChat = configState.ShowChat;
        IsDarkMode = configState.IsDarkMode;
    }

    public string DatabasePath { get; }

    public string ThemeModeLabel => IsDarkMode ? "Dark mode" : "Light mode";

    /// <summary>
    /// ThemeModeLabel is computed from IsDarkMode, so without this notification a bound label would
    /// keep showing the old mode.
    /// </summary>
    partial void OnIsDarkModeChanged(bool value)
    {
        OnPropertyChanged(nameof(ThemeModeLabel));
    }

    /// <summary>
    /// Resets only the five layout flags; collections, inputs and DatabasePath are left unchanged.
    /// </summary>
    public void RestoreDefaults()
    {
        ShowConnections = AppConfigState.Default.ShowConnections;
        ShowTerminal = AppConfigState.Default.ShowTerminal;
        ShowLogs = AppConfigState.Default.ShowLogs;
        ShowChat = AppConfigState.Default.ShowChat;
        IsDarkMode = AppConfigState.Default.IsDarkMode;
    }

    /// <summary>
    /// Rebuilds the list and carries over connection and Docker state by Id. If profile 7 was
    /// connected and had Docker, its new item does too; profiles not listed before start
    /// disconnected and without Docker.
    /// </summary>
    public void SetConnections(IEnumerable<ConnectionProfile> profiles)
    {
        // Only the first connected item's Id is kept; MarkConnected leaves at most one item
        // connected.
        var activeId = ConnectionItems.FirstOrDefault(x => x.IsConnected)?.Id;
        var dockerIds = ConnectionItems.Where(x => x.HasDocker).Select(x => x.Id).ToHashSet();
        ConnectionItems.Clear();
        foreach (var profile in profiles)
        {
            ConnectionItems.Add(new ConnectionListItem
            {
                Id = profile.Id,
                Name = profile.Name,
                Host = profile.Host,
                Port = profile.Port,
                Username = profile.Username,
                IsConnected = profile.Id == activeId,
                HasDocker = dockerIds.Contains(profile.Id)
            });
        }
    }

    /// <summary>
    /// Makes the given connection the only connected one; an Id not in the list leaves every item
    /// disconnected.
    /// </summary>
    public void MarkConnected(long connectionId)
    {
        foreach (var item in ConnectionItems)
        {
            item.IsConnected = item.Id == connectionId;
        }
    }

    public void MarkDisconnected(long connectionId)
    {
        var item = ConnectionItems.FirstOrDefault(x => x.Id == connectionId);
        if (item is not null)
        {
            item.IsConnected = false;
            // Docker is cleared along with the connection, so a later SetConnections will not
            // carry it over.
            item.HasDocker = false;
        }
    }

    public void SetDockerAvailable(long connectionId, bool isAvailable)
    {
        var item = ConnectionItems.FirstOrDefault(x => x.Id == connectionId);
        if (item is not null)
        {
            item.HasDocker = isAvailable;
        }
    }

    /// <summary>
    /// Replaces the output rather than appending; with null or empty text the terminal ends up
    /// empty.
    /// </summary>
    public void SetTerminalOutput(string text, GeneralSettingsState? colors = null)
    {
        TerminalLines.Clear();
        AppendTerminalOutput(text, colors);
    }

    public void AppendTerminalOutput(string rawText, GeneralSettingsState? colors = null)
    {
        if (string.IsNullOrEmpty(rawText))
        {
            return;
        }

        var effective = colors ?? GeneralSettingsState.Default;
        foreach (var line in TerminalTextParser.Parse(rawText, effective))
        {
            TerminalLines.Add(line);
        }

        // Caps the terminal at 500 lines by dropping the oldest, one RemoveAt per extra line;
        // adding 20 lines to 490 removes the first 10.
        while (TerminalLines.Count > 500)
        {
            TerminalLines.RemoveAt(0);
        }
    }

    public void SetActiveLlmLabel(LlmProfile? profile)
    {
        ActiveLlmLabel = profile is null
            ? "No active LLM"
            : $"Active LLM: {profile.Name} ({profile.Engine} / {profile.ModelName})";
    }

    public void AddChatSystemMessage(string text, bool includeInRequest = false)
    {
        // Whitespace-only text adds nothing; the user and assistant variants follow the same rule.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        ChatMessages.Add(new ChatMessage
        {
            Role = "system",
            Content = text,
            IncludeInRequest = includeInRequest
        });
    }

    public void AddChatUserMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        ChatMessages.Add(new ChatMessage
        {
            Role = "user",
            Content = text
        });
    }

    public void AddChatAssistantMessage(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        ChatMessages.Add(new ChatMessage
        {
            Role = "assistant",
            Content = text
        });
    }

    /// <summary>
    /// Adds an empty message even though the other Add methods reject blank text. It returns the
    /// same instance now held in ChatMessages, so a caller can fill its Content later.
    /// </summary>
    public ChatMessage AddChatAssistantPlaceholder(bool includeInRequest)
    {
        var message = new ChatMessage
        {
            Role = "assistant",
            Content = string.Empty,
            IncludeInRequest = includeInRequest
        };
        ChatMessages.Add(message);
        return message;
    }

    public string GetRecentTerminalContext(int maxLines = 120)
    {
        if (TerminalLines.Count == 0)
        {
            return string.Empty;
        }

        // Blank lines are removed before TakeLast, so maxLines counts only non-blank lines. Lines
        // "a", "", "b" with maxLines 2 give "a" and "b" on separate lines. The final Trim drops
        // the trailing newline.
        var lines = TerminalLines
            .Where(x => !string.IsNullOrWhiteSpace(x.Text))
            .TakeLast(maxLines)
            .Select(x => x.Text);

        var builder = new StringBuilder();
        foreach (var line in lines)
        {
            builder.AppendLine(line);
        }

        return builder.ToString().Trim();
    }

    /// <summary>
    /// Adds the given items as they are, replacing the previous list.
    /// </summary>
    public void SetTunnels(IEnumerable<SshTunnelListItem> tunnels)
    {
        TunnelItems.Clear();
        foreach (var tunnel in tunnels)
        {
            TunnelItems.Add(tunnel);
        }
    }
}
