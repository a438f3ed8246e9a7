/*
 * Opens short-lived SSH connections to check that a profile works, each with an 8-second timeout.
 * Both methods dispose the client before returning, and they report failure through a false result
 * and an error message instead of throwing.
 */
using Renci.SshNet;

namespace SmartTerminal.Models;

public static class SshConnector
{
    public static bool TryConnect(ConnectionProfile profile, out string errorMessage, GeneralSettingsState? settings = null)
    {
        try
        {
            var info = SshConnectionFactory.CreateConnectionInfo(profile, settings);
            using var client = new SshClient(info);
            // The timeout is set before Connect, so a slow or unreachable host fails after about 8
            // seconds.
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
            client.Connect();
            if (!client.IsConnected)
            {
                errorMessage = "SSH connection failed.";
                return false;
            }

            client.Disconnect();
            errorMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            // Any exception, from building the connection info through disconnecting, becomes a
            // false result that carries only the exception message.
            errorMessage = ex.Message;
            return false;
        }
    }

    public static bool TryConnectAndReadSessionInfo(
        ConnectionProfile profile,
        out string terminalText,
        out string errorMessage,
        GeneralSettingsState? settings = null)
    {
        try
        {
            var info = SshConnectionFactory.CreateConnectionInfo(profile, settings);
            using var client = new SshClient(info);
            client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
            client.Connect();

            if (!client.IsConnected)
            {
                terminalText = string.Empty;
                errorMessage = "SSH connection failed.";
                return false;
            }

            // Runs one remote command line and captures its output; for user "dev" on "host" port
            // 22 the text starts with "> ssh dev@host:22" followed by that output.
            var command = client.RunCommand("echo Connected to $(hostname); whoami; pwd; uname -a");
            terminalText =
                $"> ssh {profile.Username}@{profile.Host}:{profile.Port}\n" +
                $"{command.Result}\n" +
                "Connection established.";

            client.Disconnect();
            errorMessage = string.Empty;
            return true;
        }
        catch (Exception ex)
        {
            terminalText = string.Empty;
            errorMessage = ex.Message;
            return false;
        }
    }
}
