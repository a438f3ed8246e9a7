/*
 * Queries Docker on a remote host over SSH. Each public method opens its own SshClient through
 * Connect, runs docker commands and disposes the client before it returns. The commands ask docker
 * to print tab-separated fields through Go templates. Run turns each output line into a string
 * array of exactly six fields, which ReadContainers and ListNetworks then map by position.
 * ListNetworks reads the containers first over the same client and joins them to each network by
 * name.
 */
using Renci.SshNet;

namespace SmartTerminal.Models;

/// <summary>
/// Runs the docker CLI on the SSH server of a profile and parses its --format output.
/// </summary>
public static class DockerRemoteService
{
    /// <summary>
    /// The six fields come out in this order and land in fields[0] to fields[5] of ReadContainers;
    /// tabs separate them because Status and Ports contain spaces and commas.
    /// </summary>
    private const string ContainerFormat = "{{.ID}}\t{{.Names}}\t{{.Image}}\t{{.Status}}\t{{.Ports}}\t{{.Networks}}";
    /// <summary>
    /// Only four fields; Run pads every line to six, so fields[4] and fields[5] are empty for
    /// networks.
    /// </summary>
    private const string NetworkFormat = "{{.ID}}\t{{.Name}}\t{{.Driver}}\t{{.Scope}}";

    /// <summary>
    /// True when the server's shell finds a docker command.
    /// </summary>
    public static bool IsDockerAvailable(ConnectionProfile profile, GeneralSettingsState? settings)
    {
        // A connection opened just for this check; a failed connect or login throws instead of
        // returning false.
        using var client = Connect(profile, settings);
        using var command = client.RunCommand("command -v docker");
        // command -v prints the command's path and exits 0 when it is found, so a zero exit with
        // empty output also counts as unavailable.
        return command.ExitStatus == 0 && !string.IsNullOrWhiteSpace(command.Result);
    }

    public static IReadOnlyList<DockerContainerItem> ListRunningContainers(ConnectionProfile profile, GeneralSettingsState? settings)
    {
        using var client = Connect(profile, settings);
        return ReadContainers(client);
    }

    /// <summary>
    /// Lists the networks, each with the running containers attached to it and their ports.
    /// </summary>
    public static IReadOnlyList<DockerNetworkItem> ListNetworks(ConnectionProfile profile, GeneralSettingsState? settings)
    {
        using var client = Connect(profile, settings);
        var containers = ReadContainers(client);
        return Run(client, $"docker network ls --no-trunc --format '{NetworkFormat}'")
            .Select(fields =>
            {
                // A container's Networks value such as "bridge,backend" is split and trimmed, then
                // compared to the network name exactly and case-sensitively, so that container
                // appears under both bridge and backend.
                var attached = containers
                    .Where(c => c.Networks.Split(',', StringSplitOptions.TrimEntries).Contains(fields[1], StringComparer.Ordinal))
                    .ToList();
                // Containers without published ports are left out of Ports, so the joined text has
                // no empty entries between the commas.
                return new DockerNetworkItem
                {
                    NetworkId = ShortId(fields[0]),
                    Name = fields[1],
                    Type = fields[2],
                    Scope = fields[3],
                    Containers = string.Join(", ", attached.Select(c => c.Name)),
                    Ports = string.Join(", ", attached.Select(c => c.Ports).Where(p => p.Length > 0))
                };
            })
            .ToList();
    }

    private static List<DockerContainerItem> ReadContainers(SshClient client)
    {
        // --no-trunc asks for full ids, which ShortId then cuts to 12 characters.
        return Run(client, $"docker ps --no-trunc --format '{ContainerFormat}'")
            .Select(fields => new DockerContainerItem
            {
                ContainerId = ShortId(fields[0]),
                Name = fields[1],
                Image = fields[2],
                Status = fields[3],
                Ports = fields[4],
                Networks = fields[5]
            })
            .ToList();
    }

    /// <summary>
    /// Runs one command and splits each output line on tabs; a non-zero exit throws with the
    /// command's error output.
    /// </summary>
    private static IEnumerable<string[]> Run(SshClient client, string commandText)
    {
        using var command = client.RunCommand(commandText);
        if (command.ExitStatus != 0)
        {
            var error = command.Error.Trim();
            // Docker's error output is preferred, and the exit code is reported only when that
            // output is empty.
            throw new InvalidOperationException(error.Length > 0 ? error : $"'{commandText}' exited with {command.ExitStatus}.");
        }

        // Example: "abc\tweb\tnginx\r\n" loses the \r, splits into one line and three fields, and
        // is padded to ["abc","web","nginx","","",""]; a line without a tab is dropped, and fields
        // past the sixth are cut off. ToList runs the query now, before the command is disposed at
        // the end of the method.
        return command.Result
            .Replace("\r", string.Empty)
            .Split('\n', StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split('\t'))
            .Where(fields => fields.Length > 1)
            .Select(fields => fields.Concat(Enumerable.Repeat(string.Empty, 6)).Take(6).Select(x => x.Trim()).ToArray())
            .ToList();
    }

    /// <summary>
    /// A 64-character id keeps its first 12 characters; a shorter id stays as it is.
    /// </summary>
    private static string ShortId(string id) => id.Length > 12 ? id[..12] : id;

    private static SshClient Connect(ConnectionProfile profile, GeneralSettingsState? settings)
    {
        // The 8-second timeout is set before Connect so that it bounds the connection attempt; the
        // caller owns the returned client and must dispose it.
        var client = new SshClient(SshConnectionFactory.CreateConnectionInfo(profile, settings));
        client.ConnectionInfo.Timeout = TimeSpan.FromSeconds(8);
        client.Connect();
        return client;
    }
}
