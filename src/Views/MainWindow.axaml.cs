/*
 * Runs the main SSH client window, a grid of up to four panels (connections, terminal, SSH
 * tunnels, chat) whose visibility follows MainWindowViewModel flags and whose widths are read from
 * and saved back to the app config repository. Connecting a saved profile opens an
 * SshTerminalSession on a worker thread. After that, a 180 ms DispatcherTimer pulls shell output
 * through a Vt100TerminalEmulator into the view model's terminal lines, which a StackPanel mirrors
 * as one text block per line. Tunnels start on the thread pool through SshTunnelRuntime and report
 * back on the UI thread, and the chat panel streams answers from the active LLM profile with
 * recent terminal output as context. Any panel can move into a window of its own and returns to
 * the grid when that window closes.
 */
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using Avalonia;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Styling;
using SmartTerminal.Models;
using Avalonia.Data;
using Avalonia.Controls.Shapes;
using Avalonia.Input.Platform;
using Avalonia.Media;
using SmartTerminal.ViewModels;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace SmartTerminal.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Keys for the four panels, shared by _panelWidths, _detachedPanels, _panelColumnKeys and the
    /// saved config, so each panel has exactly one width entry and at most one detached window.
    /// </summary>
    private const string ConnectionsKey = "connections";
    private const string TerminalKey = "terminal";
    private const string LogsKey = "logs";
    private const string ChatKey = "chat";

    private readonly ToggleSwitch _themeToggle;
    private readonly TextBox _chatInputTextBox;
    private readonly ScrollViewer _terminalScrollViewer;
    private readonly ScrollViewer _chatScrollViewer;
    private readonly StackPanel _terminalOutputPanel;
    private readonly TextBox _terminalInputTextBox;
    /// <summary>
    /// Maps a grid column index to the key of the panel placed in that column. UpdatePanelLayout
    /// fills it and CapturePanelWidths reads it; splitter columns never get an entry.
    /// </summary>
    private readonly Dictionary<int, string> _panelColumnKeys = new();
    private readonly Grid _panelGrid;
    private readonly AppConfigRepository? _configRepository;
    private readonly ConnectionRepository? _connectionRepository;
    private readonly SshTunnelRepository? _tunnelRepository;
    private readonly LlmProfileRepository? _llmProfileRepository;
    private readonly GeneralSettingsRepository? _generalSettingsRepository;
    /// <summary>
    /// Replaced by a fresh Load whenever the settings dialog closes, and passed to dialogs, the
    /// terminal session and tunnel starts as the settings in force at that moment.
    /// </summary>
    private GeneralSettingsState _generalSettings = GeneralSettingsState.Default;
    /// <summary>
    /// Column width for each panel key, seeded from the config, overwritten after a splitter drag
    /// and by Restore Default, and written back by PersistWindowState.
    /// </summary>
    private readonly Dictionary<string, GridLength> _panelWidths;
    private readonly DispatcherTimer _terminalPollTimer;
    private readonly SshTerminalSession _terminalSession = new();
    /// <summary>
    /// Starts at 50 rows by 200 columns, matching the default viewport fields below; each
    /// successful connect replaces it with one sized to the current viewport.
    /// </summary>
    private Vt100TerminalEmulator _terminalEmulator = new(50, 200);
    /// <summary>
    /// Id of the profile whose shell is open, or null. It decides whether a connect must end a
    /// session first, and lets a late Docker check tell whether its session is still the current
    /// one.
    /// </summary>
    private long? _connectedConnectionId;
    private readonly SshTunnelRuntime _tunnelRuntime = new();
    private readonly LlmChatClient _llmChatClient = new(null);
    /// <summary>
    /// Panels currently shown in their own windows, keyed by panel key; while a key is here,
    /// UpdatePanelLayout leaves that panel out of the grid.
    /// </summary>
    private readonly Dictionary<string, DetachedPanelState> _detachedPanels = new(StringComparer.Ordinal);
    private MainWindowViewModel? _viewModel;
    /// <summary>
    /// Cancellation for the chat request in flight; it exists only while SendChatMessageAsync is
    /// streaming and is cancelled when the window closes.
    /// </summary>
    private CancellationTokenSource? _chatRequestCts;
    /// <summary>
    /// Last character grid computed for the terminal viewer; UpdateTerminalViewport compares new
    /// values against these to skip resizes that change nothing.
    /// </summary>
    private int _terminalViewportColumns = 200;
    private int _terminalViewportRows = 50;
    private static Action<object>? uiCallback;

    /// <summary>
    /// Parameterless form with every repository null, so saving returns early, the connection and
    /// tunnel handlers do nothing, and chat reports that no profile is active.
    /// </summary>
    public MainWindow()
        : this(null, AppConfigState.Default, null, null, null)
    {
    }

    public MainWindow(
        AppConfigRepository? configRepository,
        AppConfigState configState,
        ConnectionRepository? connectionRepository,
        LlmProfileRepository? llmProfileRepository = null,
        GeneralSettingsRepository? generalSettingsRepository = null)
    {
        // Must run first so that every FindControl lookup below can find its named control in the
        // loaded markup.
        InitializeComponent();
        _configRepository = configRepository;
        _connectionRepository = connectionRepository;
        // The tunnel repository opens the same database path as the config repository, so without
        // a config repository there is no tunnel list at all.
        _tunnelRepository = configRepository is null ? null : new SshTunnelRepository(configRepository.DatabasePath);
        _llmProfileRepository = llmProfileRepository;
        _generalSettingsRepository = generalSettingsRepository;
        if (generalSettingsRepository is not null)
        {
            _generalSettings = generalSettingsRepository.Load();
        }
        // Each saved width goes through ParseGridLength, so a damaged config entry falls back to
        // one star instead of stopping the window from opening.
        _panelWidths = new Dictionary<string, GridLength>(StringComparer.Ordinal)
        {
            [ConnectionsKey] = ParseGridLength(configState.ConnectionsWidth),
            [TerminalKey] = ParseGridLength(configState.TerminalWidth),
            [LogsKey] = ParseGridLength(configState.LogsWidth),
            [ChatKey] = ParseGridLength(configState.ChatWidth)
        };

        // The saved theme is applied to the whole application before any control is looked up.
        Application.Current!.RequestedThemeVariant = configState.IsDarkMode
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        // Every lookup throws when the named control is missing from the markup, so a renamed
        // control fails at construction rather than later inside a handler.
        _themeToggle = this.FindControl<ToggleSwitch>("ThemeToggle")
                       ?? throw new InvalidOperationException("Theme toggle was not found.");
        _themeToggle.PropertyChanged += ThemeToggle_OnPropertyChanged;
        _chatInputTextBox = this.FindControl<TextBox>("ChatInputTextBox")
                            ?? throw new InvalidOperationException("Chat input textbox was not found.");
        // Registered for the tunnelling phase with handledEventsToo set, so this handler sees
        // Enter before the text box's own key handling and can mark it handled.
        _chatInputTextBox.AddHandler(InputElement.KeyDownEvent, ChatInputTextBox_OnKeyDown, RoutingStrategies.Tunnel, true);
        _chatScrollViewer = this.FindControl<ScrollViewer>("ChatScrollViewer")
                           ?? throw new InvalidOperationException("Chat scroll viewer was not found.");
        _panelGrid = this.FindControl<Grid>("PanelGrid")
                     ?? throw new InvalidOperationException("Panel grid was not found.");
        var terminalOutputPanel = this.FindControl<StackPanel>("TerminalOutputPanel")
                                 ?? throw new InvalidOperationException("Terminal output panel was not found.");
        _terminalScrollViewer = this.FindControl<ScrollViewer>("TerminalScrollViewer")
                                 ?? throw new InvalidOperationException("Terminal scroll viewer was not found.");
        _terminalOutputPanel = terminalOutputPanel;
        _terminalInputTextBox = this.FindControl<TextBox>("TerminalInputTextBox")
                                ?? throw new InvalidOperationException("TerminalInputTextBox was not found.");
        // Same registration as the chat box, so Enter, Ctrl+C and the arrow keys reach the shell
        // handler before the text box acts on them.
        _terminalInputTextBox.AddHandler(InputElement.KeyDownEvent, TerminalInputTextBox_OnKeyDown, RoutingStrategies.Tunnel, true);
        // The tunnel rows and chat cards are built in code by ChatViewBuilders, which find this
        // window through the root object provider.
        var templateServices = new RootObjectServiceProvider(this);
        (this.FindControl<ItemsControl>("TunnelItemsControl")
            ?? throw new InvalidOperationException("TunnelItemsControl was not found.")).ItemTemplate =
            new FuncDataTemplate<SshTunnelListItem>((_, _) => (Control)ChatViewBuilders.BuildRoot(templateServices));
        (this.FindControl<ItemsControl>("ChatItemsControl")
            ?? throw new InvalidOperationException("ChatItemsControl was not found.")).ItemTemplate =
            new FuncDataTemplate<ChatMessage>((_, _) => (Control)ChatViewBuilders.BuildMessageView(templateServices));
        // Needs the terminal viewer and input box assigned above. No view model is attached yet,
        // so only font size, colour and the viewport grid are set at this point.
        ApplyTerminalAppearance();

        // This menu item sends the clipboard text to the open shell through
        // PasteClipboardToTerminalAsync.
        var copyMenuItem = new MenuItem { Header = "Paste" };
        copyMenuItem.Click += async (_, _) =>
        {
            await PasteClipboardToTerminalAsync();
        };

        // This menu item copies every line the view model holds, joined with line feeds; before a
        // view model is attached, or without a clipboard, it does nothing.
        var selectAllMenuItem = new MenuItem { Header = "Copy visible terminal" };
        selectAllMenuItem.Click += async (_, _) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null || _viewModel is null)
            {
                return;
            }

            // StripAnsi removes escape sequences so the clipboard receives plain text rather than
            // colour codes.
            var text = string.Join("\n", _viewModel.TerminalLines.Select(x => TerminalTextParser.StripAnsi(x.Text)));
            await clipboard.SetTextAsync(text);
        };

        _terminalScrollViewer.ContextMenu = new ContextMenu
        {
            ItemsSource = new object[]
            {
                copyMenuItem,
                selectAllMenuItem
            }
        };
        // Every bounds change of the viewer recomputes the character grid. The direct call covers
        // the current bounds, which may still be zero here; UpdateTerminalViewport ignores zero
        // sizes.
        _terminalScrollViewer.PropertyChanged += TerminalScrollViewer_OnPropertyChanged;
        UpdateTerminalViewport(_terminalScrollViewer.Bounds.Width, _terminalScrollViewer.Bounds.Height);

        // Polls the shell every 180 ms on the UI thread. It is started on a successful connect and
        // stopped on disconnect and on window close.
        _terminalPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _terminalPollTimer.Tick += TerminalPollTimer_OnTick;

        // The handler is subscribed before the direct attach so that any later DataContext change
        // swaps the view model; AttachViewModel ignores the instance it already holds.
        DataContextChanged += MainWindow_OnDataContextChanged;
        AttachViewModel(DataContext as MainWindowViewModel);
    }

    private void ExitMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    /// <summary>
    /// Which constructor is used depends on which repositories exist. Once the dialog closes,
    /// settings are reloaded and reapplied so that a changed font size, colour or active LLM
    /// profile shows at once.
    /// </summary>
    private async void SettingMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        var settingsWindow = _generalSettingsRepository is null
            ? _llmProfileRepository is null
                ? new SettingsWindow()
                : new SettingsWindow(_llmProfileRepository)
            : new SettingsWindow(_llmProfileRepository, _generalSettingsRepository);
        // Dialogs copy the main window's dark class so that they open in the same theme.
        settingsWindow.Classes.Set("dark", Classes.Contains("dark"));
        await settingsWindow.ShowDialog(this);
        if (_generalSettingsRepository is not null)
        {
            _generalSettings = _generalSettingsRepository.Load();
        }

        ApplyTerminalAppearance();
        _viewModel?.SetActiveLlmLabel(_llmProfileRepository?.GetActive());
    }

    private async void AboutMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        var aboutWindow = new AboutWindow();
        aboutWindow.Classes.Set("dark", Classes.Contains("dark"));
        await aboutWindow.ShowDialog(this);
    }

    private void CloseConnectionsWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.ShowConnections = false;
        CloseDetachedPanelWindow(ConnectionsKey);
    }

    private void CloseTerminalWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Closing the terminal panel also ends its SSH session and stops polling before the panel
        // is hidden.
        DisconnectCurrentSession(null);
        _viewModel.ShowTerminal = false;
        CloseDetachedPanelWindow(TerminalKey);
    }

    private void CloseLogsWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.ShowLogs = false;
        CloseDetachedPanelWindow(LogsKey);
    }

    private void CloseChatWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        _viewModel.ShowChat = false;
        CloseDetachedPanelWindow(ChatKey);
    }

    private void DetachConnectionsWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Each detach uses the view model's section title when one is attached, or a fixed
        // fallback, and a fixed starting window size.
        DetachPanel(ConnectionsKey, "ConnectionsPanel", _viewModel?.LeftSectionTitle ?? "Connections", 720, 520);
    }

    private void DetachTerminalWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        DetachPanel(TerminalKey, "TerminalPanel", _viewModel?.CenterSectionTitle ?? "Terminal", 980, 620);
    }

    private void DetachLogsWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        DetachPanel(LogsKey, "LogsPanel", _viewModel?.RightSectionTitle ?? "SSH Tunnels", 900, 560);
    }

    private void DetachChatWindowButton_OnClick(object? sender, RoutedEventArgs e)
    {
        DetachPanel(ChatKey, "ChatPanel", _viewModel?.ChatSectionTitle ?? "Chat", 720, 620);
    }

    private void RestoreDefaultMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        // Default widths give the terminal two stars and each other panel one. With all four shown
        // and 1000 pixels left after the splitters, the terminal gets 400 and each other panel
        // 200.
        _panelWidths[ConnectionsKey] = ParseGridLength("1*");
        _panelWidths[TerminalKey] = ParseGridLength("2*");
        _panelWidths[LogsKey] = ParseGridLength("1*");
        _panelWidths[ChatKey] = ParseGridLength("1*");

        // The view model is reset first, then the grid is rebuilt with the new widths, and the
        // result is saved.
        _viewModel?.RestoreDefaults();
        UpdatePanelLayout();
        PersistWindowState();
    }

    private void ThemeToggle_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ToggleButton.IsCheckedProperty)
        {
            // The application theme and the window's dark class both follow the toggle; the class
            // is what dialogs and detached windows copy when they open.
            Application.Current!.RequestedThemeVariant = _themeToggle.IsChecked == true
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
            if (_themeToggle.IsChecked == true)
            {
                Classes.Add("dark");
            }
            else
            {
                Classes.Remove("dark");
            }
            PersistWindowState();
        }
    }

    /// <summary>
    /// Called by Avalonia whenever DataContext is replaced; AttachViewModel accepts null and
    /// anything that is not a MainWindowViewModel as no view model.
    /// </summary>
    private void MainWindow_OnDataContextChanged(object? sender, EventArgs e)
    {
        AttachViewModel(DataContext as MainWindowViewModel);
    }

    private async void NewConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        var createWindow = new NewConnectionWindow(_connectionRepository, _generalSettings);
        // The dialog yields null when it is closed without a result, which is treated as an
        // unsaved dialog.
        var createResult = await createWindow.ShowDialog<ConnectionDialogResult>(this) ?? new ConnectionDialogResult();

        if (!createResult.Saved)
        {
            return;
        }

        // The list is reloaded before connecting so that the new profile's row exists when
        // ConnectByIdAsync marks it connected.
        RefreshConnections();
        if (createResult.ConnectRequested)
        {
            await ConnectByIdAsync(createResult.ConnectionId);
        }
    }

    private async void EditConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        // Each list row button carries its ConnectionListItem in Tag; a click from anything else
        // is ignored.
        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

        // The stored profile is read again by id, so the dialog edits current data; a row whose
        // profile is gone does nothing.
        var existing = _connectionRepository.GetById(item.Id);
        if (existing is null)
        {
            return;
        }

        var editWindow = new NewConnectionWindow(_connectionRepository, existing, _generalSettings);
        var editResult = await editWindow.ShowDialog<ConnectionDialogResult>(this) ?? new ConnectionDialogResult();

        if (!editResult.Saved)
        {
            return;
        }

        RefreshConnections();
        if (editResult.ConnectRequested)
        {
            await ConnectByIdAsync(editResult.ConnectionId);
        }
    }

    private async void DeleteConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

        var dialog = new ConfirmDeleteWindow($"Delete connection '{item.Name}'?");
        var shouldDelete = await dialog.ShowDialog<bool>(this);

        if (!shouldDelete)
        {
            return;
        }

        // A connected profile's session is ended before its record is deleted.
        if (item.IsConnected)
        {
            DisconnectCurrentSession(item);
        }

        _connectionRepository.Delete(item.Id);
        _viewModel.AppendTerminalOutput("Connection deleted.\r\n", _generalSettings);
        RefreshConnections();
    }

    private async void ConnectConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

        // One button both connects and disconnects, depending on the row's current state.
        if (item.IsConnected)
        {
            DisconnectCurrentSession(item);
            return;
        }

        await ConnectByIdAsync(item.Id);
    }

    private async void ScpConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

        // SCP is offered only for a connected row. The window receives the stored profile and the
        // current settings.
        if (!item.IsConnected)
        {
            _viewModel.AppendTerminalOutput("Connect this SSH profile first, then open SCP.\r\n", _generalSettings);
            return;
        }

        var connection = _connectionRepository.GetById(item.Id);
        if (connection is null)
        {
            return;
        }

        var window = new ScpTransferWindow(connection, _generalSettings);
        window.Classes.Set("dark", Classes.Contains("dark"));
        await window.ShowDialog(this);
    }

    private async void DockerConnectionButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

        // Docker containers open under the same rule as SCP: only for a connected row, with the
        // stored profile and current settings.
        if (!item.IsConnected)
        {
            _viewModel.AppendTerminalOutput("Connect this SSH profile first, then open Docker containers.\r\n", _generalSettings);
            return;
        }

        var connection = _connectionRepository.GetById(item.Id);
        if (connection is null)
        {
            return;
        }

        var window = new DockerContainersWindow(connection, _generalSettings);
        window.Classes.Set("dark", Classes.Contains("dark"));
        await window.ShowDialog(this);
    }

    private async void NewTunnelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_tunnelRepository is null || _connectionRepository is null)
        {
            return;
        }

        // The dialog gets every saved connection to choose the tunnel's SSH server from; null as
        // the last argument means a new tunnel.
        var window = new NewSshTunnelWindow(_tunnelRepository, _connectionRepository.LoadAll(), null);
        window.Classes.Set("dark", Classes.Contains("dark"));
        var result = await window.ShowDialog<SshTunnelDialogResult>(this) ?? new SshTunnelDialogResult();
        if (!result.Saved)
        {
            return;
        }

        RefreshTunnels();
    }

    private async void EditTunnelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_tunnelRepository is null || _connectionRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not SshTunnelListItem item)
        {
            return;
        }

        var existing = _tunnelRepository.GetById(item.Id);
        if (existing is null)
        {
            return;
        }

        var window = new NewSshTunnelWindow(_tunnelRepository, _connectionRepository.LoadAll(), existing);
        window.Classes.Set("dark", Classes.Contains("dark"));
        var result = await window.ShowDialog<SshTunnelDialogResult>(this) ?? new SshTunnelDialogResult();
        if (!result.Saved)
        {
            return;
        }

        // A running tunnel is stopped after a saved edit, so the change takes effect the next time
        // it is started.
        if (_tunnelRuntime.IsRunning(item.Id))
        {
            _tunnelRuntime.Stop(item.Id);
        }

        RefreshTunnels();
    }

    private async void DeleteTunnelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_tunnelRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not SshTunnelListItem item)
        {
            return;
        }

        var dialog = new ConfirmDeleteWindow($"Delete SSH tunnel '{item.Name}'?");
        var shouldDelete = await dialog.ShowDialog<bool>(this);
        if (!shouldDelete)
        {
            return;
        }

        // The tunnel is stopped before its record is deleted.
        _tunnelRuntime.Stop(item.Id);
        _tunnelRepository.Delete(item.Id);
        RefreshTunnels();
    }

    private void ToggleTunnelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_tunnelRepository is null || _connectionRepository is null)
        {
            return;
        }

        if (sender is not Button btn || btn.Tag is not SshTunnelListItem item)
        {
            return;
        }

        var profile = _tunnelRepository.GetById(item.Id);
        if (profile is null)
        {
            return;
        }

        // One button both stops and starts, depending on whether the runtime reports the tunnel
        // running.
        if (_tunnelRuntime.IsRunning(item.Id))
        {
            _tunnelRuntime.Stop(item.Id);
            RefreshTunnels();
            return;
        }

        // The tunnel's SSH server is looked up by id; if it has been deleted, the failure is
        // written to the terminal output instead of starting.
        var connection = _connectionRepository.GetById(profile.ConnectionId);
        if (connection is null)
        {
            _viewModel?.AppendTerminalOutput(
                $"Tunnel '{profile.Name}' failed: referenced SSH server not found.\r\n",
                _generalSettings);
            return;
        }

        // Start runs on the thread pool so the window stays responsive while the SSH connection
        // opens. The message and list refresh are posted back because the view model and controls
        // are updated on the UI thread.
        Task.Run(() =>
        {
            try
            {
                _tunnelRuntime.Start(profile.Id, profile, connection, _generalSettings);
                Dispatcher.UIThread.Post(() =>
                {
                    _viewModel?.AppendTerminalOutput(
                        $"Tunnel started: {profile.Name} ({profile.TunnelType}, port {profile.ForwardPort})\r\n",
                        _generalSettings);
                    RefreshTunnels();
                });
            }
            catch (Exception ex)
            {
                Dispatcher.UIThread.Post(() =>
                {
                    _viewModel?.AppendTerminalOutput(
                        $"Tunnel start failed for '{profile.Name}': {ex.Message}\r\n",
                        _generalSettings);
                    RefreshTunnels();
                });
            }
        });
    }

    private void StartAllTunnelsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        if (_tunnelRepository is null || _connectionRepository is null)
        {
            return;
        }

        // Tunnels and connections are read on the UI thread before the worker starts, and the
        // worker uses only these lists.
        var tunnels = _tunnelRepository.LoadAll();
        var connections = _connectionRepository.LoadAll().ToDictionary(x => x.Id);

        Task.Run(() =>
        {
            foreach (var profile in tunnels)
            {
                // Tunnels that are already running, and tunnels whose SSH server is no longer in
                // the list, are skipped.
                if (_tunnelRuntime.IsRunning(profile.Id))
                {
                    continue;
                }

                if (!connections.TryGetValue(profile.ConnectionId, out var connection))
                {
                    continue;
                }

                // An exception from one start is caught so that the loop goes on to the next
                // tunnel.
                try
                {
                    _tunnelRuntime.Start(profile.Id, profile, connection, _generalSettings);
                }
                catch
                {
                }
            }

            // One refresh after the loop updates the running state of every row.
            Dispatcher.UIThread.Post(RefreshTunnels);
        });
    }

    private void StopAllTunnelsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Stops every tunnel the runtime holds, then redraws the rows from the repository.
        _tunnelRuntime.StopAll();
        RefreshTunnels();
    }

    /// <summary>
    /// Reads a saved width such as "2*", "320" or "Auto"; anything unreadable becomes one star.
    /// </summary>
    private static GridLength ParseGridLength(string? value)
    {
        // Only FormatException is caught; any other exception from GridLength.Parse reaches the
        // caller.
        try
        {
            return GridLength.Parse(value ?? string.Empty);
        }
        catch (FormatException)
        {
            return new GridLength(1, GridUnitType.Star);
        }
    }

    /// <summary>
    /// Writes a width in the invariant form that ParseGridLength reads back.
    /// </summary>
    private static string FormatGridLength(GridLength length) => length.GridUnitType switch
    {
        GridUnitType.Auto => "Auto",
        GridUnitType.Star => length.Value.ToString("0.####", CultureInfo.InvariantCulture) + "*",
        _ => length.Value.ToString("0.####", CultureInfo.InvariantCulture)
    };

    /// <summary>
    /// Hooks the view model: panel flags drive the layout, its terminal lines are drawn, and the
    /// connections, tunnels and active LLM label are filled from the repositories.
    /// </summary>
    private void AttachViewModel(MainWindowViewModel? viewModel)
    {
        // Attaching the same instance again would subscribe its handlers twice, so it returns.
        if (ReferenceEquals(viewModel, _viewModel))
        {
            return;
        }

        // Handlers come off the old view model before the field is replaced.
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= ViewModel_OnPropertyChanged;
            _viewModel.ChatMessages.CollectionChanged -= ChatMessages_OnCollectionChanged;
        }

        _viewModel = viewModel;
        if (viewModel is null)
        {
            return;
        }

        viewModel.PropertyChanged += ViewModel_OnPropertyChanged;
        viewModel.ChatMessages.CollectionChanged += ChatMessages_OnCollectionChanged;
        // The output panel is rebuilt first, then the lists and LLM label are filled, and the grid
        // is built last from the new view model's Show flags.
        SetupTerminalOutputRendering(viewModel, _terminalOutputPanel);
        RefreshConnections();
        RefreshTunnels();
        viewModel.SetActiveLlmLabel(_llmProfileRepository?.GetActive());
        UpdatePanelLayout();
    }

    private void ViewModel_OnPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Only the four panel flags rebuild the grid and save; every other property change is
        // ignored here.
        if (e.PropertyName is nameof(MainWindowViewModel.ShowConnections) or nameof(MainWindowViewModel.ShowTerminal)
            or nameof(MainWindowViewModel.ShowLogs) or nameof(MainWindowViewModel.ShowChat))
        {
            UpdatePanelLayout();
            PersistWindowState();
        }
    }

    /// <summary>
    /// Rebuilds the grid columns for the panels that are shown and not detached, in the order
    /// connections, terminal, tunnels, chat, with a splitter between neighbours.
    /// </summary>
    private void UpdatePanelLayout()
    {
        if (_viewModel is null)
        {
            return;
        }

        // Old splitters are removed and all columns cleared. The panels stay children of the grid
        // and are only given new column indices below.
        foreach (var splitter in _panelGrid.Children.OfType<GridSplitter>().ToList())
        {
            _panelGrid.Children.Remove(splitter);
        }

        _panelGrid.ColumnDefinitions.Clear();
        _panelColumnKeys.Clear();
        var panels = new (string Key, string Name, bool Show)[]
        {
            (ConnectionsKey, "ConnectionsPanel", _viewModel.ShowConnections),
            (TerminalKey, "TerminalPanel", _viewModel.ShowTerminal),
            (LogsKey, "LogsPanel", _viewModel.ShowLogs),
            (ChatKey, "ChatPanel", _viewModel.ShowChat)
        };
        foreach (var (key, name, show) in panels)
        {
            // A detached panel is not a child of the grid, so it is neither hidden nor given a
            // column.
            if (_detachedPanels.ContainsKey(key))
            {
                continue;
            }

            var panel = this.FindControl<Control>(name) ?? throw new InvalidOperationException($"{name} was not found.");
            // A hidden panel stays a child of the grid but gets no column.
            panel.IsVisible = show;
            if (!show)
            {
                continue;
            }

            // A splitter goes before every shown panel except the first, in its own Auto column.
            // With connections hidden and the other three shown: terminal 0, splitter 1, tunnels
            // 2, splitter 3, chat 4, and _panelColumnKeys holds 0, 2 and 4.
            if (_panelGrid.ColumnDefinitions.Count > 0)
            {
                var splitter = new GridSplitter { Width = 6, ResizeDirection = GridResizeDirection.Columns, Background = Brushes.Transparent };
                // After a drag, the grid's column widths are copied back and saved at once.
                splitter.DragCompleted += (_, _) =>
                {
                    CapturePanelWidths();
                    PersistWindowState();
                };
                Grid.SetColumn(splitter, _panelGrid.ColumnDefinitions.Count);
                _panelGrid.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Auto));
                _panelGrid.Children.Add(splitter);
            }

            _panelColumnKeys[_panelGrid.ColumnDefinitions.Count] = key;
            Grid.SetColumn(panel, _panelGrid.ColumnDefinitions.Count);
            // Each panel column gets its stored width and a floor of 160 pixels.
            _panelGrid.ColumnDefinitions.Add(new ColumnDefinition(_panelWidths[key]) { MinWidth = 160 });
        }
    }

    /// <summary>
    /// Copies the column widths that a splitter drag left into the panel widths that layout and
    /// saving use.
    /// </summary>
    private void CapturePanelWidths()
    {
        // Only panel columns are read, since splitter columns have no key; the bounds check skips
        // any key that points past the current columns.
        foreach (var (column, key) in _panelColumnKeys)
        {
            if (column < _panelGrid.ColumnDefinitions.Count)
            {
                _panelWidths[key] = _panelGrid.ColumnDefinitions[column].Width;
            }
        }
    }

    private void PersistWindowState()
    {
        if (_configRepository is null || _viewModel is null)
        {
            return;
        }

        // All four widths are written, including those of hidden or detached panels, so each panel
        // comes back at its last size.
        _configRepository.Save(new AppConfigState
        {
            ShowConnections = _viewModel.ShowConnections,
            ShowTerminal = _viewModel.ShowTerminal,
            ShowLogs = _viewModel.ShowLogs,
            ShowChat = _viewModel.ShowChat,
            IsDarkMode = _themeToggle.IsChecked == true,
            ConnectionsWidth = FormatGridLength(_panelWidths[ConnectionsKey]),
            TerminalWidth = FormatGridLength(_panelWidths[TerminalKey]),
            LogsWidth = FormatGridLength(_panelWidths[LogsKey]),
            ChatWidth = FormatGridLength(_panelWidths[ChatKey])
        });
    }

    /// <summary>
    /// Moves a panel out of the grid into a window of its own; closing that window puts it back.
    /// </summary>
    private void DetachPanel(string key, string panelName, string title, double width, double height)
    {
        // A panel already detached only brings its window to the front.
        if (_detachedPanels.TryGetValue(key, out var existing))
        {
            existing.Window.Activate();
            return;
        }

        var panel = this.FindControl<Control>(panelName) ?? throw new InvalidOperationException($"{panelName} was not found.");
        // The panel leaves the grid's children before it becomes the new window's content, since
        // an Avalonia control can have only one parent.
        _panelGrid.Children.Remove(panel);
        // Made visible even if its Show flag had hidden it in the grid.
        panel.IsVisible = true;
        // The new window shares this window's DataContext, so the panel's bindings keep their
        // source, and it takes the same icon.
        var window = new Window
        {
            Title = title,
            Width = width,
            Height = height,
            Icon = Icon,
            DataContext = DataContext,
            Content = panel
        };
        window.Classes.Set("dark", Classes.Contains("dark"));
        // Remove returns false when the key is already gone, and then nothing happens. Otherwise
        // the window's content is cleared first so the panel can be added back to the grid before
        // the layout is rebuilt.
        window.Closed += (_, _) =>
        {
            if (!_detachedPanels.Remove(key, out var state))
            {
                return;
            }

            state.Window.Content = null;
            _panelGrid.Children.Add(state.Panel);
            UpdatePanelLayout();
        };
        // The entry is recorded before UpdatePanelLayout so the rebuilt grid leaves this panel
        // out.
        _detachedPanels[key] = new DetachedPanelState { Window = window, Panel = panel };
        UpdatePanelLayout();
        window.Show(this);
    }

    private void CloseDetachedPanelWindow(string key)
    {
        if (_detachedPanels.TryGetValue(key, out var state))
        {
            state.Window.Close();
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // State is saved first; then the chat request is cancelled, polling stops, the shell is
        // closed and every tunnel is stopped.
        PersistWindowState();
        _chatRequestCts?.Cancel();
        _terminalPollTimer.Stop();
        _terminalSession.Disconnect();
        _tunnelRuntime.StopAll();
        base.OnClosed(e);
    }

    private void RefreshConnections()
    {
        if (_viewModel is null || _connectionRepository is null)
        {
            return;
        }

        _viewModel.SetConnections(_connectionRepository.LoadAll());
    }

    /// <summary>
    /// Rebuilds the tunnel rows from the repository, with each tunnel's server and running state.
    /// </summary>
    private void RefreshTunnels()
    {
        if (_viewModel is null || _tunnelRepository is null)
        {
            return;
        }

        // Connections are indexed by id so each tunnel row can show its server. Without a
        // connection repository the list is empty, and every row shows the missing-server text.
        var connections = (_connectionRepository?.LoadAll() ?? []).ToDictionary(x => x.Id);
        _viewModel.SetTunnels(_tunnelRepository.LoadAll().Select(tunnel => new SshTunnelListItem
        {
            Id = tunnel.Id,
            Name = tunnel.Name,
            TunnelType = tunnel.TunnelType,
            ForwardPort = tunnel.ForwardPort,
            Destination = tunnel.TunnelType == "Dynamic"
                ? "SOCKS proxy"
                : $"{tunnel.DestinationHost}:{tunnel.DestinationPort}",
            SshServer = connections.TryGetValue(tunnel.ConnectionId, out var connection)
                ? $"{connection.Username}@{connection.Host}:{connection.Port}"
                : "(missing SSH server)",
            IsRunning = _tunnelRuntime.IsRunning(tunnel.Id)
        }));
    }

    /// <summary>
    /// Opens the interactive shell of a saved profile in the terminal panel, ending any session
    /// that is open.
    /// </summary>
    private async Task ConnectByIdAsync(long connectionId)
    {
        var profile = _connectionRepository?.GetById(connectionId);
        if (_viewModel is null || profile is null)
        {
            return;
        }

        // Only one shell is open at a time, so an open one is ended first.
        if (_connectedConnectionId is not null)
        {
            DisconnectCurrentSession(null);
        }

        // Settings and viewport size are copied to locals, so the worker thread uses the values of
        // this moment even if they change during the connect.
        var settings = _generalSettings;
        var columns = _terminalViewportColumns;
        var rows = _terminalViewportRows;
        _viewModel.SetTerminalOutput($"Connecting to {profile.Username}@{profile.Host}:{profile.Port}...\r\n", settings);
        try
        {
            // Connect blocks, so it runs on the thread pool; the await resumes on the UI thread,
            // where the view model is updated.
            await Task.Run(() => _terminalSession.Connect(profile, settings, columns, rows));
        }
        catch (Exception ex)
        {
            // On failure the session is closed and the row marked disconnected before the error is
            // shown, and polling is never started.
            _terminalSession.Disconnect();
            _viewModel.MarkDisconnected(connectionId);
            _viewModel.IsTerminalConnected = false;
            _viewModel.AppendTerminalOutput($"SSH connection failed: {ex.Message}\r\n", settings);
            return;
        }

        _viewModel.MarkConnected(connectionId);
        _viewModel.IsTerminalConnected = true;
        _connectedConnectionId = connectionId;
        // A fresh emulator per session, sized to the same grid the shell was opened with.
        _terminalEmulator = new Vt100TerminalEmulator(rows, columns);
        _terminalPollTimer.Start();

        try
        {
            // The Docker check runs after the terminal is live. Its result is applied only if this
            // profile is still the connected one, since another connect may have happened
            // meanwhile.
            var hasDocker = await Task.Run(() => DockerRemoteService.IsDockerAvailable(profile, settings));
            if (_connectedConnectionId == connectionId)
            {
                _viewModel.SetDockerAvailable(connectionId, hasDocker);
            }
        }
        catch (Exception)
        {
            // A failed check marks Docker as unavailable for this profile.
            _viewModel.SetDockerAvailable(connectionId, false);
        }
    }

    private void DisconnectCurrentSession(ConnectionListItem? item)
    {
        // Polling stops first, so no tick reads from a session that is closing.
        _terminalPollTimer.Stop();
        // Read before the id is cleared, so the "Disconnected." line is printed only when a
        // session was actually open.
        var wasConnected = _connectedConnectionId is not null;
        _terminalSession.Disconnect();
        if (_connectedConnectionId is long connectedId)
        {
            _viewModel?.MarkDisconnected(connectedId);
        }

        // The given row is marked disconnected as well, even when it is not the tracked session.
        if (item is not null)
        {
            _viewModel?.MarkDisconnected(item.Id);
        }

        _connectedConnectionId = null;
        if (_viewModel is not null)
        {
            _viewModel.IsTerminalConnected = false;
            if (wasConnected)
            {
                _viewModel.AppendTerminalOutput("Disconnected.\r\n", _generalSettings);
            }
        }
    }

    /// <summary>
    /// Pulls what the shell sent since the last tick through the emulator and shows its screen;
    /// a session that dropped is ended as a disconnect.
    /// </summary>
    private void TerminalPollTimer_OnTick(object? sender, EventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // A session that the remote side closed is noticed here and ended like a user disconnect.
        if (!_terminalSession.IsConnected)
        {
            DisconnectCurrentSession(null);
            return;
        }

        // Returns an empty string when nothing arrived since the last tick, and that tick then
        // does nothing.
        var text = _terminalSession.ReadAvailable();
        if (text.Length == 0)
        {
            return;
        }

        _viewModel.SetTerminalOutput(_terminalEmulator.Process(text), _generalSettings);
        // Scrolling is posted at Background priority, so it runs after the new lines have been
        // laid out.
        Dispatcher.UIThread.Post(_terminalScrollViewer.ScrollToEnd, DispatcherPriority.Background);
    }

    private void TerminalScrollViewer_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == BoundsProperty)
        {
            UpdateTerminalViewport(_terminalScrollViewer.Bounds.Width, _terminalScrollViewer.Bounds.Height);
        }
    }

    /// <summary>
    /// Works out how many character columns and rows fit the terminal viewer and hands that size
    /// to the emulator and the remote shell.
    /// </summary>
    private void UpdateTerminalViewport(double width, double height)
    {
        // A zero or negative size, as before the first layout, keeps the previous grid.
        if (width <= 0 || height <= 0)
        {
            return;
        }

        var fontSize = _generalSettings.TerminalFontSize;
        // Characters are taken as 0.6 of the font size wide and 1.35 high, with 12 pixels of
        // padding per axis, and a floor of 40 columns by 10 rows. Width 732 at font 12 gives 720 /
        // 7.2 = 100 columns; height 336 gives 324 / 16.2 = 20 rows.
        var columns = Math.Max(40, (int)((width - 12) / (fontSize * 0.6)));
        var rows = Math.Max(10, (int)((height - 12) / (fontSize * 1.35)));
        if (columns == _terminalViewportColumns && rows == _terminalViewportRows)
        {
            return;
        }

        _terminalViewportColumns = columns;
        _terminalViewportRows = rows;
        // The emulator always takes the new size; the remote shell is told only while a session is
        // connected.
        _terminalEmulator.Resize(rows, columns);
        if (_terminalSession.IsConnected)
        {
            _terminalSession.ResizeTerminal(columns, rows);
        }
    }

    /// <summary>
    /// Sends the clipboard text to the shell, wrapped in bracketed-paste markers when the remote
    /// application asked for them.
    /// </summary>
    private async Task PasteClipboardToTerminalAsync()
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Nothing is pasted without a clipboard or an open session.
        if (clipboard is null || !_terminalSession.IsConnected)
        {
            return;
        }

        var text = await clipboard.TryGetTextAsync();
        if (string.IsNullOrEmpty(text))
        {
            return;
        }

        // With bracketed paste on, the text is wrapped in ESC [200~ and ESC [201~, so the remote
        // application can tell pasted text from typed keys.
        _terminalSession.SendText(_terminalEmulator.BracketedPasteMode ? $"\x1b[200~{text}\x1b[201~" : text);
    }

    /// <summary>
    /// Keeps the output panel in step with the view model's terminal lines, one text block a line
    /// in that line's colour.
    /// </summary>
    private void SetupTerminalOutputRendering(MainWindowViewModel viewModel, StackPanel panel)
    {
        // Built once for each attached view model from its current lines.
        panel.Children.Clear();
        panel.Children.AddRange(viewModel.TerminalLines.Select(CreateTerminalLineBlock));
        viewModel.TerminalLines.CollectionChanged += (_, e) =>
        {
            // This handler stays subscribed after the view model is replaced, so the check turns
            // changes from a replaced view model into no-ops.
            if (!ReferenceEquals(viewModel, _viewModel))
            {
                return;
            }

            switch (e.Action)
            {
                // Inserts follow the collection's indices one for one, keeping the panel's
                // children aligned with TerminalLines. Adding two lines at index 5 inserts blocks
                // at 5 and 6.
                case NotifyCollectionChangedAction.Add when e.NewItems is not null:
                    for (var i = 0; i < e.NewItems.Count; i++)
                    {
                        panel.Children.Insert(e.NewStartingIndex + i, CreateTerminalLineBlock((TerminalLine)e.NewItems[i]!));
                    }
                    break;
                case NotifyCollectionChangedAction.Remove when e.OldItems is not null:
                    // A removal drops the same number of blocks from the same start index.
                    panel.Children.RemoveRange(e.OldStartingIndex, e.OldItems.Count);
                    break;
                // Reset, Replace, Move, and events without item lists rebuild the whole panel from
                // the collection.
                default:
                    panel.Children.Clear();
                    panel.Children.AddRange(viewModel.TerminalLines.Select(CreateTerminalLineBlock));
                    break;
            }
        };
    }

    /// <summary>
    /// The text is stripped of escape codes and drawn in the line's own brush with a monospace font
    /// list.
    /// </summary>
    private static TextBlock CreateTerminalLineBlock(TerminalLine line) => new()
    {
        Text = TerminalTextParser.StripAnsi(line.Text),
        Foreground = line.Brush,
        FontFamily = new FontFamily("Cascadia Code,Consolas,DejaVu Sans Mono,Courier New,monospace")
    };

    /// <summary>
    /// Applies the saved character size and default character colour to the terminal panel and
    /// colours the shown lines again with the saved terminal colours.
    /// </summary>
    private void ApplyTerminalAppearance()
    {
        // GetHex turns the stored character colour into a hex string that Color.Parse reads.
        var brush = new SolidColorBrush(Color.Parse(GeneralSettingsState.GetHex(_generalSettings.TerminalCharColor)));
        _terminalScrollViewer.FontSize = _generalSettings.TerminalFontSize;
        _terminalScrollViewer.Foreground = brush;
        _terminalInputTextBox.FontSize = _generalSettings.TerminalFontSize;
        _terminalInputTextBox.Foreground = brush;
        // The viewport is recomputed because the character cell size depends on the font size.
        UpdateTerminalViewport(_terminalScrollViewer.Bounds.Width, _terminalScrollViewer.Bounds.Height);
        if (_viewModel is not null && _viewModel.TerminalLines.Count > 0)
        {
            // The shown lines are joined with line feeds and sent through SetTerminalOutput again,
            // so they pick up the new settings.
            _viewModel.SetTerminalOutput(string.Join("\n", _viewModel.TerminalLines.Select(x => x.Text)), _generalSettings);
        }
    }

    /// <summary>
    /// Enter sends the typed line, Ctrl+C sends ETX, and the arrow keys go to the shell as cursor
    /// sequences in the mode the remote application asked for.
    /// </summary>
    private void TerminalInputTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Without a session only Enter is answered, with a hint; every other key goes to the text
        // box as usual.
        if (!_terminalSession.IsConnected)
        {
            if (e.Key == Key.Enter)
            {
                _viewModel.AppendTerminalOutput("Connect an SSH profile first.\r\n", _generalSettings);
                e.Handled = true;
            }

            return;
        }

        // Ctrl+C is taken away from the text box, so it interrupts the remote program instead of
        // copying from the input.
        if (e.Key == Key.C && e.KeyModifiers.HasFlag(KeyModifiers.Control))
        {
            _terminalSession.SendControl('\x03');
            e.Handled = true;
            return;
        }

        // The null character marks a key that is not an arrow.
        var arrow = e.Key switch
        {
            Key.Up => 'A',
            Key.Down => 'B',
            Key.Right => 'C',
            Key.Left => 'D',
            _ => '\0'
        };
        if (arrow != '\0')
        {
            // Application cursor mode sends ESC O plus the letter and normal mode ESC [ plus the
            // letter, so Up becomes ESC O A or ESC [ A.
            _terminalSession.SendText((_terminalEmulator.ApplicationCursorKeys ? "\x1bO" : "\x1b[") + arrow);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Enter)
        {
            // The box text goes out as one line, then is cleared in both the view model and the
            // control.
            _terminalSession.SendLine(_terminalInputTextBox.Text ?? string.Empty);
            _viewModel.TerminalInput = string.Empty;
            _terminalInputTextBox.Text = string.Empty;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Enter sends the question; Shift+Enter is left to the text box, which adds a new line.
    /// </summary>
    private void ChatInputTextBox_OnKeyDown(object? sender, KeyEventArgs e)
    {
        // Any other key, and Shift+Enter, pass through to the text box untouched.
        if (e.Key != Key.Enter || e.KeyModifiers.HasFlag(KeyModifiers.Shift))
        {
            return;
        }

        e.Handled = true;
        // The task is not awaited; the busy check inside SendChatMessageAsync stops a second send
        // while one is streaming.
        _ = SendChatMessageAsync();
    }

    /// <summary>
    /// Asks the active LLM profile the typed question with the recent terminal output and the
    /// earlier messages, streaming the answer into an assistant card.
    /// </summary>
    private async Task SendChatMessageAsync()
    {
        // One request at a time, so Enter while busy does nothing.
        if (_viewModel is null || _viewModel.IsChatBusy)
        {
            return;
        }

        var question = (_chatInputTextBox.Text ?? string.Empty).Trim();
        if (question.Length == 0)
        {
            return;
        }

        var profile = _llmProfileRepository?.GetActive();
        if (profile is null)
        {
            _viewModel.AddChatSystemMessage("No active LLM profile. Add one in Settings > AI Models and set it active.");
            return;
        }

        // The request is the system prompt with the terminal context, then the earlier messages
        // that are marked for inclusion and have content, then the new question.
        var context = _viewModel.GetRecentTerminalContext();
        var request = new List<ChatMessage>
        {
            new()
            {
                Role = "system",
                Content = "You are a terminal assistant inside an SSH client. Answer briefly and put shell commands in ```bash fences." +
                          (context.Length > 0 ? "\n\nRecent terminal output:\n" + context : string.Empty)
            }
        };
        request.AddRange(_viewModel.ChatMessages.Where(x => x.IncludeInRequest && !string.IsNullOrWhiteSpace(x.Content)));
        request.Add(new ChatMessage { Role = "user", Content = question });

        // The request list is complete before AddChatUserMessage adds the question as a card, so
        // that card is not among the history copied above.
        _chatInputTextBox.Text = string.Empty;
        _viewModel.ChatInput = string.Empty;
        _viewModel.AddChatUserMessage(question);
        _viewModel.IsChatBusy = true;
        _chatRequestCts = new CancellationTokenSource();
        // The placeholder is the card the stream fills. The loop resumes on the UI thread, so each
        // piece is appended to its Content there and the view scrolls with it.
        var answer = _viewModel.AddChatAssistantPlaceholder(true);
        try
        {
            await foreach (var piece in _llmChatClient.StreamChatAsync(profile, request, _chatRequestCts.Token))
            {
                answer.Content += piece;
                _chatScrollViewer.ScrollToEnd();
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception ex)
        {
            // On error an empty answer card is removed, while a partial answer stays above the
            // error message.
            if (string.IsNullOrWhiteSpace(answer.Content))
            {
                _viewModel.ChatMessages.Remove(answer);
            }

            _viewModel.AddChatSystemMessage($"LLM request failed: {ex.Message}");
        }
        finally
        {
            // Runs on success, error and cancellation alike, so the next Enter can send again.
            _viewModel.IsChatBusy = false;
            _chatRequestCts.Dispose();
            _chatRequestCts = null;
        }
    }

    private void ChatMessages_OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        Dispatcher.UIThread.Post(_chatScrollViewer.ScrollToEnd, DispatcherPriority.Background);
    }

    private void RunSuggestedCommandButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The command comes from the control's Tag; a blank tag, a control without a string tag or
        // a missing view model does nothing.
        if (sender is not Control { Tag: string command } || string.IsNullOrWhiteSpace(command) || _viewModel is null)
        {
            return;
        }

        if (!_terminalSession.IsConnected)
        {
            _viewModel.AddChatSystemMessage("Connect an SSH profile first, then run the command.");
            return;
        }

        // Trimmed and sent as a line, so the shell runs it at once.
        _terminalSession.SendLine(command.Trim());
    }

    /// <summary>
    /// The three copy handlers share CopyTagAsync and differ only in which control raised them.
    /// </summary>
    private async void CopySuggestedCommandButton_OnClick(object? sender, RoutedEventArgs e) => await CopyTagAsync(sender);

    private async void CopyChatTextMenuItem_OnClick(object? sender, RoutedEventArgs e) => await CopyTagAsync(sender);

    private async void CopyChatMessageButton_OnClick(object? sender, RoutedEventArgs e) => await CopyTagAsync(sender);

    /// <summary>
    /// Puts the text that a chat button or menu item carries in its Tag on the clipboard.
    /// </summary>
    private async Task CopyTagAsync(object? sender)
    {
        var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
        // Nothing is copied for an empty tag or when the window has no clipboard.
        if (sender is Control { Tag: string text } && !string.IsNullOrEmpty(text) && clipboard is not null)
        {
            await clipboard.SetTextAsync(text);
        }
    }

    /// <summary>
    /// Hands this window to the code-built item templates as their root object.
    /// </summary>
    private sealed class RootObjectServiceProvider(MainWindow window) : IServiceProvider, IRootObjectProvider
    {
        /// <summary>
        /// Both root properties return the main window.
        /// </summary>
        public object RootObject => window;

        public object IntermediateRootObject => window;

        /// <summary>
        /// Only IRootObjectProvider is answered, with this object; every other service request gets
        /// null.
        /// </summary>
        public object? GetService(Type serviceType) => serviceType == typeof(IRootObjectProvider) ? this : null;
    }
}
