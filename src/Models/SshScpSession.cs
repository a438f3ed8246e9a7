/*
 * Holds one SFTP connection for browsing and moving files: call Connect first, then the list,
 * download or upload methods. Each of those methods checks the connection and throws
 * InvalidOperationException when there is none. Connect and Dispose both go through Disconnect, so
 * reconnecting releases the earlier client.
 */
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace SmartTerminal.Models;

public sealed class SshScpSession : IDisposable
{
    private SftpClient? _client;

    public bool IsConnected => _client?.IsConnected == true;

    public void Connect(ConnectionProfile profile, GeneralSettingsState? settings = null)
    {
        // Drops any earlier client before building a new one, so repeated calls do not leave two
        // connections open.
        Disconnect();
        var info = SshConnectionFactory.CreateConnectionInfo(profile, settings);
        _client = new SftpClient(info);
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
        _client.Connect();
        if (!_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP connection failed.");
        }
    }

    public IReadOnlyList<ScpFileItem> ListDirectory(string remotePath)
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP is not connected.");
        }

        // A blank path lists the root directory.
        var normalized = string.IsNullOrWhiteSpace(remotePath) ? "/" : remotePath;
        // Skips the "." and ".." entries, lists directories before files, and sorts names
        // case-insensitively within each group; an entry without attributes gets size 0.
        var items = _client.ListDirectory(normalized)
            .Where(x => x.Name is not "." and not "..")
            .OrderByDescending(x => x.IsDirectory)
            .ThenBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .Select(x => new ScpFileItem
            {
                Name = x.Name,
                FullPath = x.FullName,
                IsDirectory = x.IsDirectory,
                Size = x.Attributes?.Size ?? 0,
                ModifiedAt = x.LastWriteTime.ToString("yyyy-MM-dd HH:mm")
            })
            .ToList();

        return items;
    }

    public string DownloadTextFile(string remotePath)
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP is not connected.");
        }

        using var stream = new MemoryStream();
        _client.DownloadFile(remotePath, stream);
        stream.Position = 0;
        // The whole file is buffered in memory and decoded as UTF-8.
        return Encoding.UTF8.GetString(stream.ToArray());
    }

    public void UploadTextFile(string remotePath, string content)
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP is not connected.");
        }

        using var stream = new MemoryStream(Encoding.UTF8.GetBytes(content));
        // canOverride replaces any existing remote file at the same path.
        _client.UploadFile(stream, remotePath, canOverride: true);
    }

    public void UploadLocalFile(string localPath, string remotePath)
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP is not connected.");
        }

        using var stream = File.OpenRead(localPath);
        _client.UploadFile(stream, remotePath, canOverride: true);
    }

    public void DownloadToLocalFile(string remotePath, string localPath)
    {
        if (_client is null || !_client.IsConnected)
        {
            throw new InvalidOperationException("SCP/SFTP is not connected.");
        }

        // FileMode.Create truncates an existing local file, and FileShare.None keeps other handles
        // out while the download writes.
        using var stream = File.Open(localPath, FileMode.Create, FileAccess.Write, FileShare.None);
        _client.DownloadFile(remotePath, stream);
    }

    public void Disconnect()
    {
        // Errors while disconnecting or disposing are swallowed and the field is still cleared, so
        // a later Connect starts fresh.
        try
        {
            if (_client?.IsConnected == true)
            {
                _client.Disconnect();
            }

            _client?.Dispose();
            _client = null;
        }
        catch
        {
            _client = null;
        }
    }

    public void Dispose()
    {
        Disconnect();
    }
}
