/*
 * Drives an interactive remote shell. Connect opens the SSH client and an xterm-256color shell
 * stream sized in columns and rows. The send methods write keystrokes or lines to that stream and
 * flush them, and ReadAvailable drains whatever output has arrived. The caller must poll
 * ReadAvailable, because nothing here reads in the background.
 */
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Collections.Generic;

namespace SmartTerminal.Models;

/// <summary>
/// Interactive SSH shell session used by the terminal emulator UI.
/// </summary>
public sealed class SshTerminalSession : IDisposable
{
    private SshClient? _client;
    private ShellStream? _shell;
    /// <summary>
    /// Default size; Connect and ResizeTerminal replace it with values of at least 40 columns and
    /// 10 rows.
    /// </summary>
    private uint _columns = 200;
    private uint _rows = 50;

    public bool IsConnected => _client?.IsConnected == true;

    public void Connect(ConnectionProfile profile, GeneralSettingsState? settings = null, int columns = 200, int rows = 50)
    {
        Disconnect();
        // Requests are clamped upward, so 20 by 5 becomes 40 by 10, and negative input also ends
        // at the minimum before the uint cast.
        _columns = (uint)Math.Max(40, columns);
        _rows = (uint)Math.Max(10, rows);
        var info = SshConnectionFactory.CreateConnectionInfo(profile, settings);
        _client = new SshClient(info);
        _client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
        _client.Connect();
        if (!_client.IsConnected)
        {
            throw new InvalidOperationException("SSH connection failed.");
        }

        // Asks the server to turn on echo, line editing and signal keys such as Ctrl+C.
        var terminalModes = new Dictionary<TerminalModes, uint>
        {
            [TerminalModes.ECHO] = 1,
            [TerminalModes.ICANON] = 1,
            [TerminalModes.ISIG] = 1
        };

        _shell = _client.CreateShellStream(
            terminalName: "xterm-256color",
            columns: _columns,
            rows: _rows,
            width: _columns * 8,
            height: _rows * 16,
            bufferSize: 65536,
            terminalModeValues: terminalModes);
    }

    public void ResizeTerminal(int columns, int rows)
    {
        _columns = (uint)Math.Max(40, columns);
        _rows = (uint)Math.Max(10, rows);
        // Pixel size assumes 8 by 16 pixel cells, as in Connect, so 200 by 50 gives 1600 by 800;
        // before Connect only the stored size changes.
        _shell?.ChangeWindowSize(_columns, _rows, _columns * 8, _rows * 16);
    }

    public void SendLine(string command)
    {
        if (_shell is null)
        {
            return;
        }

        _shell.WriteLine(command);
        _shell.Flush();
    }

    public void SendText(string text)
    {
        if (_shell is null || string.IsNullOrEmpty(text))
        {
            return;
        }

        _shell.Write(text);
        _shell.Flush();
    }

    public void SendControl(char controlChar)
    {
        if (_shell is null)
        {
            return;
        }

        _shell.Write(controlChar.ToString());
        _shell.Flush();
    }

    public string ReadAvailable()
    {
        if (_shell is null)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        // Stops as soon as the stream reports no buffered data, so output that arrives later is
        // returned by a later call.
        while (_shell.DataAvailable)
        {
            sb.Append(_shell.Read());
        }

        return sb.ToString();
    }

    public void Disconnect()
    {
        try
        {
            _shell?.Dispose();
            _shell = null;

            if (_client?.IsConnected == true)
            {
                _client.Disconnect();
            }

            _client?.Dispose();
            _client = null;
        }
        catch
        {
            _shell = null;
            _client = null;
        }
    }

    public void Dispose()
    {
        Disconnect();
    }
}
