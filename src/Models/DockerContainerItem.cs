namespace SmartTerminal.Models;

/// <summary>
/// A running container as `docker ps` reports it; Networks is a comma-separated list.
/// </summary>
public sealed class DockerContainerItem
{
    public string ContainerId { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Image { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;
    public string Ports { get; init; } = string.Empty;
    public string Networks { get; init; } = string.Empty;
}
