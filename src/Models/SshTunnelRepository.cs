/*
 * Stores SSH tunnel profiles in the SshTunnelProfiles SQLite table and runs them as live SSH.NET
 * port forwards. The repository opens a fresh connection for each call, so the connection string
 * is its only state. The runtime takes a profile and its connection profile, connects a client,
 * starts one forwarded port on it, and keeps the pair keyed by tunnel id until Stop, StopAll or
 * Dispose tears it down.
 */
using Microsoft.Data.Sqlite;

namespace SmartTerminal.Models;

// ---------------------------------------------------------------------------
// SshTunnelRepository
// ---------------------------------------------------------------------------

public sealed class SshTunnelRepository
{
    private readonly string _connectionString;

    public SshTunnelRepository(string databasePath)
    {
        // The builder quotes the path correctly, so a path containing semicolons or spaces still
        // forms a valid connection string.
        _connectionString = new SqliteConnectionStringBuilder { DataSource = databasePath }.ToString();
    }

    public IReadOnlyList<SshTunnelProfile> LoadAll()
    {
        var list = new List<SshTunnelProfile>();
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // NOCASE ordering sorts "alpha" before "Beta" rather than after it, as a plain binary sort
        // would.
        command.CommandText = """
            SELECT Id, Name, TunnelType, ConnectionId, BindHost, ForwardPort, DestinationHost, DestinationPort
            FROM SshTunnelProfiles
            ORDER BY Name COLLATE NOCASE;
            """;
        using var reader = command.ExecuteReader();
        while (reader.Read())
        {
            // Reader ordinals 0 to 7 follow the SELECT column list, so a change to one must be
            // made in the other too.
            list.Add(new SshTunnelProfile
            {
                Id = reader.GetInt64(0),
                Name = reader.GetString(1),
                TunnelType = reader.GetString(2),
                ConnectionId = reader.GetInt64(3),
                BindHost = reader.GetString(4),
                ForwardPort = reader.GetInt32(5),
                DestinationHost = reader.GetString(6),
                DestinationPort = reader.GetInt32(7)
            });
        }

        return list;
    }

    public SshTunnelProfile? GetById(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            SELECT Id, Name, TunnelType, ConnectionId, BindHost, ForwardPort, DestinationHost, DestinationPort
            FROM SshTunnelProfiles
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$id", id);
        using var reader = command.ExecuteReader();
        // An id with no matching row returns null instead of throwing.
        if (!reader.Read())
            return null;
        return new SshTunnelProfile
        {
            Id = reader.GetInt64(0),
            Name = reader.GetString(1),
            TunnelType = reader.GetString(2),
            ConnectionId = reader.GetInt64(3),
            BindHost = reader.GetString(4),
            ForwardPort = reader.GetInt32(5),
            DestinationHost = reader.GetString(6),
            DestinationPort = reader.GetInt32(7)
        };
    }

    public long AddAndGetId(SshTunnelProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        // CreatedAtUtc is filled by SQLite at insert time and is never touched by Update.
        command.CommandText = """
            INSERT INTO SshTunnelProfiles (Name, TunnelType, ConnectionId, BindHost, ForwardPort, DestinationHost, DestinationPort, CreatedAtUtc)
            VALUES ($name, $type, $connectionId, $bindHost, $forwardPort, $destinationHost, $destinationPort, datetime('now'));
            SELECT last_insert_rowid();
            """;
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$type", profile.TunnelType);
        command.Parameters.AddWithValue("$connectionId", profile.ConnectionId);
        command.Parameters.AddWithValue("$bindHost", profile.BindHost);
        command.Parameters.AddWithValue("$forwardPort", profile.ForwardPort);
        command.Parameters.AddWithValue("$destinationHost", profile.DestinationHost);
        command.Parameters.AddWithValue("$destinationPort", profile.DestinationPort);
        // The INSERT yields no rows, so the scalar comes from the trailing SELECT, which reads the
        // new row id on this same connection; a null result becomes 0.
        return (long)(command.ExecuteScalar() ?? 0L);
    }

    public void Update(SshTunnelProfile profile)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = """
            UPDATE SshTunnelProfiles
            SET Name = $name,
                TunnelType = $type,
                ConnectionId = $connectionId,
                BindHost = $bindHost,
                ForwardPort = $forwardPort,
                DestinationHost = $destinationHost,
                DestinationPort = $destinationPort
            WHERE Id = $id;
            """;
        command.Parameters.AddWithValue("$id", profile.Id);
        command.Parameters.AddWithValue("$name", profile.Name);
        command.Parameters.AddWithValue("$type", profile.TunnelType);
        command.Parameters.AddWithValue("$connectionId", profile.ConnectionId);
        command.Parameters.AddWithValue("$bindHost", profile.BindHost);
        command.Parameters.AddWithValue("$forwardPort", profile.ForwardPort);
        command.Parameters.AddWithValue("$destinationHost", profile.DestinationHost);
        command.Parameters.AddWithValue("$destinationPort", profile.DestinationPort);
        // An Id with no matching row updates nothing and raises no error; Delete behaves the same
        // way.
        command.ExecuteNonQuery();
    }

    public void Delete(long id)
    {
        using var connection = new SqliteConnection(_connectionString);
        connection.Open();
        using var command = connection.CreateCommand();
        command.CommandText = "DELETE FROM SshTunnelProfiles WHERE Id = $id;";
        command.Parameters.AddWithValue("$id", id);
        command.ExecuteNonQuery();
    }
}

// ---------------------------------------------------------------------------
// SshTunnelRuntime
// ---------------------------------------------------------------------------

public sealed class SshTunnelRuntime : IDisposable
{
    /// <summary>
    /// Each entry owns the client and port of one active tunnel, and its presence is what IsRunning
    /// reports.
    /// </summary>
    private readonly Dictionary<long, RunningTunnel> _running = new();

    public bool IsRunning(long tunnelId) => _running.ContainsKey(tunnelId);

    public void Start(long tunnelId, SshTunnelProfile tunnel, ConnectionProfile connection, GeneralSettingsState? settings = null)
    {
        // Starting a tunnel that is already running does nothing. Because the entry is added only
        // after the port has started, a failure in Connect or port.Start throws before
        // registration and leaves IsRunning false.
        if (_running.ContainsKey(tunnelId))
            return;

        var connectionInfo = SshConnectionFactory.CreateConnectionInfo(connection, settings);
        var client = new Renci.SshNet.SshClient(connectionInfo);
        // The 8 second timeout replaces whatever timeout the factory set, and it must be applied
        // before Connect.
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
        client.Connect();

        // Only "Remote" and "Dynamic" are matched exactly; any other value, such as "Local",
        // "local" or an empty string, builds a local forward.
        Renci.SshNet.ForwardedPort port = tunnel.TunnelType switch
        {
            "Remote" => new Renci.SshNet.ForwardedPortRemote(
                tunnel.BindHost, (uint)tunnel.ForwardPort,
                tunnel.DestinationHost, (uint)tunnel.DestinationPort),
            "Dynamic" => new Renci.SshNet.ForwardedPortDynamic(
                tunnel.BindHost, (uint)tunnel.ForwardPort),
            _ => new Renci.SshNet.ForwardedPortLocal(
                tunnel.BindHost, (uint)tunnel.ForwardPort,
                tunnel.DestinationHost, (uint)tunnel.DestinationPort)
        };

        // The port must be attached to a connected client before Start, which opens the listener
        // or the remote binding.
        client.AddForwardedPort(port);
        port.Start();

        _running[tunnelId] = new RunningTunnel { Client = client, Port = port };
    }

    public void Stop(long tunnelId)
    {
        if (!_running.TryGetValue(tunnelId, out var running))
            return;

        // The port is stopped before the client disconnects. Errors are swallowed so that disposal
        // and removal from the map still happen.
        try { if (running.Port.IsStarted) running.Port.Stop(); } catch { }
        try { if (running.Client.IsConnected) running.Client.Disconnect(); } catch { }
        running.Port.Dispose();
        running.Client.Dispose();
        _running.Remove(tunnelId);
    }

    public void StopAll()
    {
        // The keys are copied first because Stop removes entries, and changing the dictionary
        // while enumerating it directly would throw.
        foreach (var id in new List<long>(_running.Keys))
            Stop(id);
    }

    public void Dispose() => StopAll();

    private sealed class RunningTunnel
    {
        public required Renci.SshNet.SshClient Client { get; init; }
        public required Renci.SshNet.ForwardedPort Port { get; init; }
    }
}
