/*
 * Tests of the docker listing code, run over SSH with TestEnvironment.SshProfile: first the
 * parsing of containers and networks, then the topology drawing and the error path of
 * DockerContainersWindow. The window tests wait on the status text, which starts with "Docker
 * loaded" or "Docker data load failed" once loading ends.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.LogicalTree;
using SmartTerminal.Models;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

/// <summary>
/// Runs against the docker stand-in on the test SSH server; the tests of this class run one after
/// another because one of them changes the stand-in's state.
/// </summary>
public sealed class DockerTests
{
    [Fact]
    public void Containers_and_networks_come_back_with_their_fields()
    {
        var profile = TestEnvironment.SshProfile();
        // Availability is checked first. The listing that follows expects web, db and batch in
        // that order.
        Assert.True(DockerRemoteService.IsDockerAvailable(profile, null));

        var containers = DockerRemoteService.ListRunningContainers(profile, null);
        Assert.Equal(["web", "db", "batch"], containers.Select(x => x.Name));
        var web = containers[0];
        Assert.Equal("8c1f0e6a2b4d", web.ContainerId);
        Assert.Equal("nginx:1.27", web.Image);
        Assert.Equal("Up 2 hours", web.Status);
        Assert.Equal("0.0.0.0:8080->80/tcp", web.Ports);
        Assert.Equal("frontend,backend", web.Networks);
        // A container on no network gets an empty Networks string, not null.
        Assert.Equal(string.Empty, containers[2].Networks);

        var networks = DockerRemoteService.ListNetworks(profile, null);
        Assert.Equal(["frontend", "backend"], networks.Select(x => x.Name));
        var backend = networks[1];
        Assert.Equal(("9e8d7c6b5a4f", "bridge", "local"), (backend.NetworkId, backend.Type, backend.Scope));
        // A network's Containers and Ports are joined with ", ", while a container's Networks uses
        // a bare comma.
        Assert.Equal("web, db", backend.Containers);
        Assert.Equal("0.0.0.0:8080->80/tcp, 5432/tcp", backend.Ports);
    }

    [AvaloniaFact]
    public async Task Topology_draws_a_lane_a_network_and_puts_the_unattached_container_into_unmapped()
    {
        var window = new DockerContainersWindow(TestEnvironment.SshProfile());
        window.Show();
        var status = window.FindControl<TextBlock>("StatusTextBlock")!;
        await TestEnvironment.WaitUntilAsync(() => status.Text!.StartsWith("Docker loaded"));

        var canvas = window.FindControl<Canvas>("TopologyCanvas")!;
        var texts = canvas.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text).ToList();
        // Lanes are expected in name order, with the "unmapped" lane last.
        Assert.Equal(["Network: backend", "Network: frontend", "Network: unmapped"], texts.Where(x => x!.StartsWith("Network: ")));
        var unmappedLane = texts.IndexOf("Network: unmapped");
        // The first container name after the unmapped heading is batch, the only container with no
        // network.
        Assert.Equal("batch", texts.Skip(unmappedLane).First(x => x is "web" or "db" or "batch"));
        window.Close();
    }

    [AvaloniaFact]
    public async Task A_failing_docker_command_throws_and_the_window_shows_it()
    {
        using var scp = new SshScpSession();
        scp.Connect(TestEnvironment.SshProfile());
        // The remote state file is read first so that the finally block can write it back for the
        // tests that follow.
        var state = scp.DownloadTextFile("docker-state.json");
        // The state is replaced with a daemon error, which ListNetworks is expected to raise as an
        // InvalidOperationException carrying that text.
        scp.UploadTextFile("docker-state.json", """{ "daemon_error": "Cannot connect to the Docker daemon. Is the docker daemon running?" }""");
        try
        {
            var error = Assert.Throws<InvalidOperationException>(() => DockerRemoteService.ListNetworks(TestEnvironment.SshProfile(), null));
            Assert.Contains("Cannot connect to the Docker daemon", error.Message);

            var window = new DockerContainersWindow(TestEnvironment.SshProfile());
            window.Show();
            var status = window.FindControl<TextBlock>("StatusTextBlock")!;
            // The window is expected to show the same message in its status instead of throwing.
            await TestEnvironment.WaitUntilAsync(() => status.Text!.StartsWith("Docker data load failed"));
            Assert.Contains("Cannot connect to the Docker daemon", status.Text);
            window.Close();
        }
        finally
        {
            scp.UploadTextFile("docker-state.json", state);
        }
    }
}
