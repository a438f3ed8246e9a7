/*
 * Saves and restores settings as the single row with Id 1 of the GeneralSettings table. Load maps
 * the twelve selected columns by ordinal into a new record and falls back to the shared default
 * when no row exists. Save always writes all twelve fields, so every save replaces the whole row.
 * The SELECT column order, the reader ordinals and the parameter list in Save have to stay in step
 * with the record's properties.
 */
using Microsoft.Data.Sqlite;

namespace SmartTerminal.Models;

/// <summary>
/// Persists GeneralSettingsState as a single row with Id 1 in the GeneralSettings table; each call
/// opens and disposes its own connection.
/// </summary>
public sealed class GeneralSettingsRepository
{
    /// <summary>
    /// Built once from the path; each call opens and closes its own connection.
    /// </summary>
    private readonly string _connectionString;

    public GeneralSettingsRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    /// <summary>
    /// Gives the saved settings, or GeneralSettingsState.Default when nothing was saved yet.
    /// </summary>
    public GeneralSettingsState Load()
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Only the row with Id 1 is read, which is the only row Save ever writes.
        command.CommandText = """
            SELECT TerminalFontSize, TerminalCharColor, ProxyType, ProxyHost, ProxyPort,
                   TerminalNormalColor, TerminalSuccessColor, TerminalErrorColor, TerminalIpColor,
                   TerminalPromptColor, TerminalUrlColor, TerminalSystemColor
            FROM GeneralSettings
            WHERE Id = 1;
            """;
        using var reader = command.ExecuteReader();
        if (!reader.Read())
        {
            // Returns the shared static instance rather than a copy; its properties are init-only,
            // so callers cannot change it through this reference.
            return GeneralSettingsState.Default;
        }

        // Ordinals 0 to 11 follow the SELECT list, so reordering the columns there needs the same
        // change here.
        return new GeneralSettingsState
        {
            TerminalFontSize = reader.GetInt32(0),
            TerminalCharColor = reader.GetString(1),
            ProxyType = reader.GetString(2),
            ProxyHost = reader.GetString(3),
            ProxyPort = reader.GetInt32(4),
            TerminalNormalColor = reader.GetString(5),
            TerminalSuccessColor = reader.GetString(6),
            TerminalErrorColor = reader.GetString(7),
            TerminalIpColor = reader.GetString(8),
            TerminalPromptColor = reader.GetString(9),
            TerminalUrlColor = reader.GetString(10),
            TerminalSystemColor = reader.GetString(11)
        };
    }

    /// <summary>
    /// Inserts the row on the first save and replaces it in place afterwards.
    /// </summary>
    public void Save(GeneralSettingsState state)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // INSERT OR REPLACE keyed on Id 1 inserts on the first save; on later saves SQLite deletes
        // the conflicting row and inserts the new one, so every column must be supplied each time.
        command.CommandText = """
            INSERT OR REPLACE INTO GeneralSettings (
                Id, TerminalFontSize, TerminalCharColor, ProxyType, ProxyHost, ProxyPort,
                TerminalNormalColor, TerminalSuccessColor, TerminalErrorColor, TerminalIpColor,
                TerminalPromptColor, TerminalUrlColor, TerminalSystemColor)
            VALUES (
                1, $fontSize, $charColor, $proxyType, $proxyHost, $proxyPort,
                $normal, $success, $error, $ip, $prompt, $url, $system);
            """;
        // All twelve placeholders need a value; the provider refuses to run the command if one of
        // them has no parameter.
        command.Parameters.AddWithValue("$fontSize", state.TerminalFontSize);
        command.Parameters.AddWithValue("$charColor", state.TerminalCharColor);
        command.Parameters.AddWithValue("$proxyType", state.ProxyType);
        command.Parameters.AddWithValue("$proxyHost", state.ProxyHost);
        command.Parameters.AddWithValue("$proxyPort", state.ProxyPort);
        command.Parameters.AddWithValue("$normal", state.TerminalNormalColor);
        command.Parameters.AddWithValue("$success", state.TerminalSuccessColor);
        command.Parameters.AddWithValue("$error", state.TerminalErrorColor);
        command.Parameters.AddWithValue("$ip", state.TerminalIpColor);
        command.Parameters.AddWithValue("$prompt", state.TerminalPromptColor);
        command.Parameters.AddWithValue("$url", state.TerminalUrlColor);
        command.Parameters.AddWithValue("$system", state.TerminalSystemColor);
        command.ExecuteNonQuery();
    }
}
