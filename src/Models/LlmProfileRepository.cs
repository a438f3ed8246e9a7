/*
 * Keeps the list of LLM profiles and records which one is active. Every method opens a new
 * connection and uses parameterised SQL. IsActive is stored as 0 or 1: new profiles start
 * inactive, Update leaves the flag alone, and only SetActive changes it, moving the flag in one
 * statement. GetActive builds on LoadAll and picks the first active row in name order.
 */
using Microsoft.Data.Sqlite;

namespace SmartTerminal.Models;

/// <summary>
/// Stores LLM profiles in the LlmProfiles table; every method opens and disposes its own
/// connection.
/// </summary>
public sealed class LlmProfileRepository
{
    /// <summary>
    /// Built once from the path; no connection is kept between calls.
    /// </summary>
    private readonly string _connectionString;

    public LlmProfileRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    public IReadOnlyList<LlmProfile> LoadAll()
    {
        var list = new List<LlmProfile>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Sorted by name ignoring ASCII case; GetActive relies on this order to choose when more
        // than one row has IsActive set.
        command.CommandText = """
            SELECT Id, Name, Engine, ApiAddress, ModelName, ApiToken, IsActive
            FROM LlmProfiles
            ORDER BY Name COLLATE NOCASE;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // IsActive is true only for the stored value 1; any other number reads as inactive.
            list.Add(new LlmProfile
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                Engine = reader.GetString(2),
                ApiAddress = reader.GetString(3),
                ModelName = reader.GetString(4),
                ApiToken = reader.GetString(5),
                IsActive = reader.GetInt64(6) == 1
            });
        }

        return list;
    }

    /// <summary>
    /// The active profile, or null when none is set active.
    /// </summary>
    public LlmProfile? GetActive() => LoadAll().FirstOrDefault(x => x.IsActive);

    public long AddAndGetId(LlmProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // A new row always gets IsActive 0, whatever profile.IsActive holds, and
        // last_insert_rowid() in the same command returns its id.
        command.CommandText = """
            INSERT INTO LlmProfiles (Name, Engine, ApiAddress, ModelName, ApiToken, IsActive)
            VALUES ($name, $engine, $address, $model, $token, 0);
            SELECT last_insert_rowid();
            """;
        AddValues(command, profile);
        // SQLite integers come back as Int64; a null result becomes 0, which no AUTOINCREMENT row
        // uses.
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    /// <summary>
    /// Changes the editable fields; the active flag is left as it is.
    /// </summary>
    public void Update(LlmProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE LlmProfiles
            SET Name = $name, Engine = $engine, ApiAddress = $address, ModelName = $model, ApiToken = $token
            WHERE Id = $id;
            """;
        // An id with no matching row updates nothing and raises no error.
        command.Parameters.AddWithValue("$id", profile.Id);
        AddValues(command, profile);
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Deleting the active profile leaves none active, so GetActive then returns null.
        command.CommandText = "DELETE FROM LlmProfiles WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Marks the given profile active and every other one inactive, in one statement.
    /// </summary>
    public void SetActive(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The CASE rewrites the flag on every row. Example: rows 1, 2 and 3 with 2 active become
        // 0, 0, 1 after SetActive(3). An id with no row leaves every profile inactive.
        command.CommandText = "UPDATE LlmProfiles SET IsActive = CASE WHEN Id = $id THEN 1 ELSE 0 END;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    private static void AddValues(SqliteCommand command, LlmProfile profile)
    {
        // Shared by insert and update; IsActive is left out, so neither statement takes the flag
        // from the profile object.
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$engine", profile.Engine);
        command.Parameters.AddWithValue("$address", profile.ApiAddress);
        command.Parameters.AddWithValue("$model", profile.ModelName);
        command.Parameters.AddWithValue("$token", profile.ApiToken);
    }
}
