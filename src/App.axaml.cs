/*
 * Starts the desktop program: after the XAML resources load, it makes sure a SQLite database file
 * exists in a per-user application-data folder and creates its tables. It then loads the saved
 * layout and builds the main window, with one repository per table and a view model over the same
 * file. The database path is the only thing the parts share; each repository and the view model
 * receive it and open their own connections. InitializeDatabase has to run before any repository
 * is used, because their queries assume the tables exist.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Microsoft.Data.Sqlite;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using SmartTerminal.Views;

namespace SmartTerminal;

public partial class App : Application
{
    public override void Initialize()
    {
        // Loads the markup that belongs to App into this instance, so its styles and resources are
        // in place before any window is built.
        AvaloniaXamlLoader.Load(this);
    }

    /// <summary>
    /// Opens the database in the user's application-data folder, creating it on the first start,
    /// and shows the main window over it.
    /// </summary>
    public override void OnFrameworkInitializationCompleted()
    {
        // Only the classic desktop lifetime gets a window; under any other lifetime no database is
        // opened and no window is created.
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "SmartTerminal");
            // CreateDirectory does nothing when the folder already exists, so it can run on every
            // start; SQLite cannot create the database file inside a folder that is not there.
            Directory.CreateDirectory(folder);
            var databasePath = Path.Combine(folder, "smartterminal.db");
            // The tables are created before any repository exists, since Load on the next lines
            // already queries AppConfig.
            InitializeDatabase(databasePath);

            var configRepository = new AppConfigRepository(databasePath);
            // The one loaded configState object is handed to both the window and its view model.
            var configState = configRepository.Load();
            desktop.MainWindow = new MainWindow(
                configRepository,
                configState,
                new ConnectionRepository(databasePath),
                new LlmProfileRepository(databasePath),
                new GeneralSettingsRepository(databasePath))
            {
                DataContext = new MainWindowViewModel(databasePath, configState)
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Creates every table the repositories read and write, leaving existing ones as they are.
    /// </summary>
    public static void InitializeDatabase(string databasePath)
    {
        // With the provider's default open mode, opening a path whose file does not exist creates
        // an empty database there.
        using var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString());
        connection.Open();
        using var command = connection.CreateCommand();
        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is, so changing a column list
        // here has no effect on a database that already has that table. AUTOINCREMENT tables never
        // reuse the id of a deleted row, while GeneralSettings keeps its fixed row under Id 1.
        command.CommandText = """
            CREATE TABLE IF NOT EXISTS AppConfig (
                Id INTEGER PRIMARY KEY,
                ShowConnections INTEGER NOT NULL,
                ShowTerminal INTEGER NOT NULL,
                ShowLogs INTEGER NOT NULL,
                ShowChat INTEGER NOT NULL,
                IsDarkMode INTEGER NOT NULL,
                ConnectionsWidth TEXT NOT NULL,
                TerminalWidth TEXT NOT NULL,
                LogsWidth TEXT NOT NULL,
                ChatWidth TEXT NOT NULL,
                UpdatedAtUtc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS Connections (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Host TEXT NOT NULL,
                Port INTEGER NOT NULL,
                Username TEXT NOT NULL,
                Password TEXT NOT NULL,
                CreatedAtUtc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS SshTunnelProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                TunnelType TEXT NOT NULL,
                ConnectionId INTEGER NOT NULL,
                BindHost TEXT NOT NULL,
                ForwardPort INTEGER NOT NULL,
                DestinationHost TEXT NOT NULL,
                DestinationPort INTEGER NOT NULL,
                CreatedAtUtc TEXT NOT NULL);
            CREATE TABLE IF NOT EXISTS LlmProfiles (
                Id INTEGER PRIMARY KEY AUTOINCREMENT,
                Name TEXT NOT NULL,
                Engine TEXT NOT NULL,
                ApiAddress TEXT NOT NULL,
                ModelName TEXT NOT NULL,
                ApiToken TEXT NOT NULL,
                IsActive INTEGER NOT NULL);
            CREATE TABLE IF NOT EXISTS GeneralSettings (
                Id INTEGER PRIMARY KEY,
                TerminalFontSize INTEGER NOT NULL,
                TerminalCharColor TEXT NOT NULL,
                ProxyType TEXT NOT NULL,
                ProxyHost TEXT NOT NULL,
                ProxyPort INTEGER NOT NULL,
                TerminalNormalColor TEXT NOT NULL,
                TerminalSuccessColor TEXT NOT NULL,
                TerminalErrorColor TEXT NOT NULL,
                TerminalIpColor TEXT NOT NULL,
                TerminalPromptColor TEXT NOT NULL,
                TerminalUrlColor TEXT NOT NULL,
                TerminalSystemColor TEXT NOT NULL);
            """;
        // One call runs every statement of the batch in turn.
        command.ExecuteNonQuery();
    }
}
