using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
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
    private const string ConnectionsKey = "connections";
    private const string TerminalKey = "terminal";
    private const string LogsKey = "logs";
    private const string ChatKey = "chat";

    private readonly ToggleSwitch _themeToggle;
    private readonly TextBox _chatInputTextBox;
    private readonly ScrollViewer _terminalScrollViewer;
    private readonly ScrollViewer _chatScrollViewer;
    private readonly Grid _panelGrid;
    private readonly AppConfigRepository? _configRepository;
    private readonly ConnectionRepository? _connectionRepository;
    private readonly SshTunnelRepository? _tunnelRepository;
    private readonly LlmProfileRepository? _llmProfileRepository;
    private readonly GeneralSettingsRepository? _generalSettingsRepository;
    private GeneralSettingsState _generalSettings = GeneralSettingsState.Default;
    private readonly Dictionary<string, GridLength> _panelWidths;
    private readonly DispatcherTimer _terminalPollTimer;
    private readonly SshTerminalSession _terminalSession = new();
    private Vt100TerminalEmulator _terminalEmulator = new(50, 200);
    private long? _connectedConnectionId;
    private readonly SshTunnelRuntime _tunnelRuntime = new();
    private readonly LlmChatClient _llmChatClient = new(null);
    private readonly Dictionary<string, DetachedPanelState> _detachedPanels = new(StringComparer.Ordinal);
    private MainWindowViewModel? _viewModel;
    private CancellationTokenSource? _chatRequestCts;
    private int _terminalViewportColumns = 200;
    private int _terminalViewportRows = 50;
    private static Action<object>? uiCallback;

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
        InitializeComponent();
        _configRepository = configRepository;
        _connectionRepository = connectionRepository;
        // The tunnel store shares the configuration database file, so tunnels exist only when a
        // config repository was supplied.
        _tunnelRepository = configRepository is null ? null : new SshTunnelRepository(configRepository.DatabasePath);
        _llmProfileRepository = llmProfileRepository;
        _generalSettingsRepository = generalSettingsRepository;
        if (generalSettingsRepository is not null)
        {
            _generalSettings = generalSettingsRepository.Load();
        }
        // Widths are keyed by the panel constants with ordinal comparison, and every panel key is
        // always present, so the indexer writes below never add new keys.
        _panelWidths = new Dictionary<string, GridLength>(StringComparer.Ordinal)
        {
            [ConnectionsKey] = ParseGridLength(configState.ConnectionsWidth),
            [TerminalKey] = ParseGridLength(configState.TerminalWidth),
            [LogsKey] = ParseGridLength(configState.LogsWidth),
            [ChatKey] = ParseGridLength(configState.ChatWidth)
        };

        // Apply the saved theme before the toggle handler is attached, so setting the initial
        // variant here does not persist state.
        Application.Current!.RequestedThemeVariant = configState.IsDarkMode
            ? ThemeVariant.Dark
            : ThemeVariant.Light;

        // Controls are looked up by name from the markup, and a missing one fails construction
        // immediately instead of surfacing later as a null reference.
        _themeToggle = this.FindControl<ToggleSwitch>("ThemeToggle")
                       ?? throw new InvalidOperationException("Theme toggle was not found.");
        _themeToggle.PropertyChanged += ThemeToggle_OnPropertyChanged;
        _chatInputTextBox = this.FindControl<TextBox>("ChatInputTextBox")
                            ?? throw new InvalidOperationException("Chat input textbox was not found.");
        // Registered on the tunnel phase with handledEventsToo, so this handler sees key presses
        // before the TextBox consumes them, such as Enter.
        _chatInputTextBox.AddHandler(InputElement.KeyDownEvent, ChatInputTextBox_OnKeyDown, RoutingStrategies.Tunnel, true);
        _chatScrollViewer = this.FindControl<ScrollViewer>("ChatScrollViewer")
                           ?? throw new InvalidOperationException("Chat scroll viewer was not found.");
        _panelGrid = this.FindControl<Grid>("PanelGrid")
                     ?? throw new InvalidOperationException("Panel grid was not found.");
        var terminalOutputPanel = this.FindControl<StackPanel>("TerminalOutputPanel")
                                 ?? throw new InvalidOperationException("Terminal output panel was not found.");
        _terminalScrollViewer = this.FindControl<ScrollViewer>("TerminalScrollViewer")
                                 ?? throw new InvalidOperationException("Terminal scroll viewer was not found.");

        var copyMenuItem = new MenuItem { Header = "Paste" };
        copyMenuItem.Click += async (_, _) =>
        {
            await PasteClipboardToTerminalAsync();
        };

        var selectAllMenuItem = new MenuItem { Header = "Copy visible terminal" };
        selectAllMenuItem.Click += async (_, _) =>
        {
            var clipboard = TopLevel.GetTopLevel(this)?.Clipboard;
            if (clipboard is null || _viewModel is null)
            {
                return;
            }

            // ANSI escape sequences are stripped so the clipboard receives plain text, one
            // terminal line per newline.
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
        _terminalScrollViewer.PropertyChanged += TerminalScrollViewer_OnPropertyChanged;
        // Size the emulator viewport from the current bounds, which can be zero before the first
        // layout pass, so later size changes must update it again.
        UpdateTerminalViewport(_terminalScrollViewer.Bounds.Width, _terminalScrollViewer.Bounds.Height);

        // Terminal output is pulled on this timer rather than pushed, so new session data reaches
        // the screen at most about 180 ms late.
        _terminalPollTimer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(180)
        };
        _terminalPollTimer.Tick += TerminalPollTimer_OnTick;

        DataContextChanged += MainWindow_OnDataContextChanged;
        // DataContext is usually still null at this point, and the DataContextChanged handler
        // picks up a view model assigned later.
        AttachViewModel(DataContext as MainWindowViewModel);

        // Output rendering is wired only when the view model already exists at construction; a
        // view model attached later does not get this setup here.
        if (DataContext is MainWindowViewModel viewModel)
        {
            SetupTerminalOutputRendering(viewModel, terminalOutputPanel);
        }
    }

    private void ExitMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async void SettingMenuItem_OnClick(object? sender, RoutedEventArgs e)
    {
        var settingsWindow = _generalSettingsRepository is null
            ? _llmProfileRepository is null
                ? new SettingsWindow()
                : new SettingsWindow(_llmProfileRepository)
            : new SettingsWindow(_llmProfileRepository, _generalSettingsRepository);
        // Child windows copy the "dark" class from this window so they match the current theme.
        settingsWindow.Classes.Set("dark", Classes.Contains("dark"));
        await settingsWindow.ShowDialog(this);
        // Reload after the dialog closes so later dialogs and output formatting use any settings
        // saved there.
        if (_generalSettingsRepository is not null)
        {
            _generalSettings = _generalSettingsRepository.Load();
        }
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

        // Closing the terminal panel also ends the SSH session, unlike closing the other panels,
        // which only hides them.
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
        // Defaults are star sizes: the terminal takes twice the share of each other panel, for
        // example 2/5 of the width with four panels visible.
        _panelWidths[ConnectionsKey] = ParseGridLength("1*");
        _panelWidths[TerminalKey] = ParseGridLength("2*");
        _panelWidths[LogsKey] = ParseGridLength("1*");
        _panelWidths[ChatKey] = ParseGridLength("1*");

        _viewModel?.RestoreDefaults();
        // Layout is rebuilt after the view model restores its visibility defaults, then persisted
        // so the reset survives a restart.
        UpdatePanelLayout();
        PersistWindowState();
    }

    private void ThemeToggle_OnPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
    {
        if (e.Property == ToggleButton.IsCheckedProperty)
        {
            Application.Current!.RequestedThemeVariant = _themeToggle.IsChecked == true
                ? ThemeVariant.Dark
                : ThemeVariant.Light;
            // The "dark" class is kept in step with the theme variant because child windows copy
            // it from this window.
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
        // A dialog closed without a result yields null, which is treated as an unsaved result.
        var createResult = await createWindow.ShowDialog<ConnectionDialogResult>(this) ?? new ConnectionDialogResult();

        if (!createResult.Saved)
        {
            return;
        }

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

        if (sender is not Button btn || btn.Tag is not ConnectionListItem item)
        {
            return;
        }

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

        // The live session is torn down before the record is deleted, so it never points at a
        // missing connection.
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

        // The same button toggles: a connected item is disconnected instead of reconnected.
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

        // SCP and Docker views require an active session for the item, although they are built
        // from the stored connection record.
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

        // A running tunnel keeps its old settings, so it is stopped after an edit and the user
        // must start it again to apply the changes.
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

        // The tunnel is stopped before its record is deleted, so no running forward is left
        // without a stored profile.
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

        if (_tunnelRuntime.IsRunning(item.Id))
        {
            _tunnelRuntime.Stop(item.Id);
            RefreshTunnels();
            return;
        }

        var connection = _connectionRepository.GetById(profile.ConnectionId);
        if (connection is null)
        {
            _viewModel?.AppendTerminalOutput(
                $"Tunnel '{profile.Name}' failed: referenced SSH server not found.\r\n",
                _generalSettings);
            return;
        }

        // Starting a tunnel can block on the network, so it runs off the UI thread. Results are
        // posted back because view model and list updates must happen on the dispatcher.
        Task.Run(() =>
        {
            try
            {
                _tunnelRuntime.Start(profile.Id, profile, connection, _generalSettings);
                // The list is refreshed on both success and failure so the running state shown
                // matches the runtime.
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

        // Profiles and connections are read on the UI thread before the background loop, so the
        // loop only uses these snapshots.
        var tunnels = _tunnelRepository.LoadAll();
        var connections = _connectionRepository.LoadAll().ToDictionary(x => x.Id);

        Task.Run(() =>
        {
            foreach (var profile in tunnels)
            {
                // Tunnels that are already running are skipped, so pressing the button again only
                // starts the ones that are stopped.
                if (_tunnelRuntime.IsRunning(profile.Id))
                {
                    continue;
                }

                // Tunnels whose SSH server no longer exists are skipped without any message.
                if (!connections.TryGetValue(profile.ConnectionId, out var connection))
                {
                    continue;
                }

                // Each start is isolated so one failing tunnel does not stop the rest; failures
                // are not reported individually.
                try
                {
                    _tunnelRuntime.Start(profile.Id, profile, connection, _generalSettings);
                }
                catch
                {
                }
            }

            // One refresh after the whole loop shows the final state of all tunnels.
            Dispatcher.UIThread.Post(RefreshTunnels);
        });
    }

    private void StopAllTunnelsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        _tunnelRuntime.StopAll();
        RefreshTunnels();
    }
}
