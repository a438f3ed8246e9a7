/*
 * Persists one settings record in a SQLite database file: panel visibility flags, a dark-mode flag
 * and four width strings. Load and Save each open their own connection from the stored connection
 * string and run a single statement against the AppConfig row with Id 1. They dispose everything
 * before returning, so no connection is held between calls. Flags travel as the integers 1 and 0,
 * and widths as text. When no row exists yet, Load falls back to the shared default state.
 */
using Microsoft.Data.Sqlite;

namespace SmartTerminal.Models;

public sealed class AppConfigRepository
{
    private readonly string _connectionString;

    public AppConfigRepository(string databasePath)
    {
        DatabasePath = databasePath;
        // The builder turns the path into a DataSource connection string, while the raw path stays
        // available through DatabasePath.
        _connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath
        }.ToString();
    }

    public string DatabasePath { get; }

    public AppConfigState Load()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var selectCommand = connection.CreateCommand();
        selectCommand.CommandText = """
                                    SELECT ShowConnections, ShowTerminal, ShowLogs, ShowChat, IsDarkMode,
                                           ConnectionsWidth, TerminalWidth, LogsWidth, ChatWidth
                                    FROM AppConfig
                                    WHERE Id = 1;
                                    """;
        using var reader = selectCommand.ExecuteReader();
        // An empty result means no row has been saved yet, so the defaults stand in rather than an
        // exception.
        if (!reader.Read())
        {
            return AppConfigState.Default;
        }

        // Column indexes must match the SELECT list order. Each flag is compared with 1, so a
        // stored 0, or any integer other than 1, reads as false.
        return new AppConfigState
        {
            ShowConnections = reader.GetInt64(0) == 1,
            ShowTerminal = reader.GetInt64(1) == 1,
            ShowLogs = reader.GetInt64(2) == 1,
            ShowChat = reader.GetInt64(3) == 1,
            IsDarkMode = reader.GetInt64(4) == 1,
            ConnectionsWidth = reader.GetString(5),
            TerminalWidth = reader.GetString(6),
            LogsWidth = reader.GetString(7),
            ChatWidth = reader.GetString(8)
        };
    }

    public void Save(AppConfigState state)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // An upsert on the fixed Id 1 keeps at most one row. The first Save inserts it, and later
        // calls overwrite every column through excluded, which needs Id to be unique or a key in
        // the table. UpdatedAtUtc takes SQLite's datetime('now'), which is UTC.
        command.CommandText = """
                              INSERT INTO AppConfig (
                                  Id,
                                  ShowConnections,
                                  ShowTerminal,
                                  ShowLogs,
                                  ShowChat,
                                  IsDarkMode,
                                  ConnectionsWidth,
                                  TerminalWidth,
                                  LogsWidth,
                                  ChatWidth,
                                  UpdatedAtUtc)
                              VALUES (
                                  1,
                                  $showConnections,
                                  $showTerminal,
                                  $showLogs,
                                  $showChat,
                                  $isDarkMode,
                                  $connectionsWidth,
                                  $terminalWidth,
                                  $logsWidth,
                                  $chatWidth,
                                  datetime('now'))
                              ON CONFLICT(Id) DO UPDATE SET
                                  ShowConnections = excluded.ShowConnections,
                                  ShowTerminal = excluded.ShowTerminal,
                                  ShowLogs = excluded.ShowLogs,
                                  ShowChat = excluded.ShowChat,
                                  IsDarkMode = excluded.IsDarkMode,
                                  ConnectionsWidth = excluded.ConnectionsWidth,
                                  TerminalWidth = excluded.TerminalWidth,
                                  LogsWidth = excluded.LogsWidth,
                                  ChatWidth = excluded.ChatWidth,
                                  UpdatedAtUtc = excluded.UpdatedAtUtc;
                              """;
        // Flags are written as 1 or 0, so Load's equality test with 1 reads them back unchanged.
        command.Parameters.AddWithValue("$showConnections", state.ShowConnections ? 1 : 0);
        command.Parameters.AddWithValue("$showTerminal", state.ShowTerminal ? 1 : 0);
        command.Parameters.AddWithValue("$showLogs", state.ShowLogs ? 1 : 0);
        command.Parameters.AddWithValue("$showChat", state.ShowChat ? 1 : 0);
        command.Parameters.AddWithValue("$isDarkMode", state.IsDarkMode ? 1 : 0);
        // Width strings are written as given, without validation, and Load returns them verbatim.
        command.Parameters.AddWithValue("$connectionsWidth", state.ConnectionsWidth);
        command.Parameters.AddWithValue("$terminalWidth", state.TerminalWidth);
        command.Parameters.AddWithValue("$logsWidth", state.LogsWidth);
        command.Parameters.AddWithValue("$chatWidth", state.ChatWidth);
        command.ExecuteNonQuery();
    }
}
