/*
 * Reads and writes rows of the Connections table as ConnectionProfile objects through
 * parameterised SQL. Each public method builds a fresh connection from the stored connection
 * string, so calls share only the database file and need no particular order. Writes and reads go
 * through AddValues and Read, which keep the column-to-property mapping in one place for each
 * direction. CreatedAtUtc is filled in by SQLite on insert and is never read by this class.
 */
using Microsoft.Data.Sqlite;

namespace SmartTerminal.Models;

/// <summary>
/// Stores saved SSH connection profiles in the Connections table; every method opens and disposes
/// its own connection.
/// </summary>
public sealed class ConnectionRepository
{
    /// <summary>
    /// Built once from the path; no connection stays open between calls.
    /// </summary>
    private readonly string _connectionString;

    public ConnectionRepository(string databasePath)
    {
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    public IReadOnlyList<ConnectionProfile> LoadAll()
    {
        var list = new List<ConnectionProfile>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // NOCASE makes "alpha" sort before "Beta", ignoring ASCII case; rows whose names are equal
        // come back in no set order.
        command.CommandText = """
            SELECT Id, Name, Host, Port, Username, Password
            FROM Connections
            ORDER BY Name COLLATE NOCASE;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Read takes columns by ordinal, so it depends on this SELECT listing Id, Name, Host,
            // Port, Username and Password in that order.
            list.Add(Read(reader));
        }

        return list;
    }

    /// <summary>
    /// A missing id gives null rather than an exception.
    /// </summary>
    public ConnectionProfile? GetById(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Name, Host, Port, Username, Password
            FROM Connections
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        // Id is the primary key, so at most one row matches and a single Read decides between a
        // profile and null.
        return reader.Read() ? Read(reader) : null;
    }

    public long AddAndGetId(ConnectionProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // The INSERT and last_insert_rowid() run on the same connection within one command, so the
        // second statement returns the id of the row just inserted.
        command.CommandText = """
            INSERT INTO Connections (Name, Host, Port, Username, Password, CreatedAtUtc)
            VALUES ($name, $host, $port, $username, $password, datetime('now'));
            SELECT last_insert_rowid();
            """;
        AddValues(command, profile);
        // SQLite integers come back as Int64, which the cast expects; a null result becomes 0, an
        // id no AUTOINCREMENT row gets because ids start at 1.
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    public void Update(ConnectionProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE Connections
            SET Name = $name,
                Host = $host,
                Port = $port,
                Username = $username,
                Password = $password
            WHERE Id = $id;
            """;
        // profile.Id selects the row; an id with no row updates nothing and raises no error.
        command.Parameters.AddWithValue("$id", profile.Id);
        AddValues(command, profile);
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // Deleting an id that does not exist affects no rows and raises no error.
        command.CommandText = "DELETE FROM Connections WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }

    /// <summary>
    /// Used by both insert and update, so these parameter names must match the placeholders in both
    /// statements.
    /// </summary>
    private static void AddValues(SqliteCommand command, ConnectionProfile profile)
    {
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$host", profile.Host);
        command.Parameters.AddWithValue("$port", profile.Port);
        command.Parameters.AddWithValue("$username", profile.Username);
        command.Parameters.AddWithValue("$password", profile.Password);
    }

    /// <summary>
    /// Every column is declared NOT NULL, so the typed getters never meet a database null here.
    /// </summary>
    private static ConnectionProfile Read(SqliteDataReader reader) => new()
    {
        Id = reader.GetInt64(0),
        Name = reader.GetString(1),
        Host = reader.GetString(2),
        Port = reader.GetInt32(3),
        Username = reader.GetString(4),
        Password = reader.GetString(5)
    };
}
