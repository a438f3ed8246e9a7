namespace SmartTerminal.Models;

/// <summary>
/// A Docker network with the running containers attached to it and the ports they publish.
/// </summary>
public sealed class DockerNetworkItem
{
    public string NetworkId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Type { get; init; } = string.Empty;
    public string Scope { get; init; } = string.Empty;
    public string Containers { get; init; } = string.Empty;
    public string Ports { get; init; } = string.Empty;
}
