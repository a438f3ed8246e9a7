/*
 * Tests SSH port forwarding end to end and its storage. Local and dynamic tunnels run through
 * SshTunnelRuntime against an upper-case echo listener, so an upper-cased reply proves the bytes
 * crossed the tunnel and came back. Each tunnel is started, queried and stopped through the
 * integer id passed to Start, IsRunning and Stop. A window test drives the same start and stop
 * through a tunnel row's button. A repository test round-trips saved tunnels through a fresh
 * database.
 */
using System.Net;
using System.Net.Sockets;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class TunnelTests
{
    /// <summary>
    /// A TCP listener on this machine that sends back each line it gets, in upper case.
    /// </summary>
    internal static (TcpListener Listener, int Port) StartUpperCaseEcho()
    {
        // Port 0 lets the system pick a free port, which is read back and returned to the caller.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                TcpClient client;
                // Any accept failure, such as the one Stop on the listener causes, ends the loop.
                try { client = await listener.AcceptTcpClientAsync(); } catch { return; }
                _ = Task.Run(async () =>
                {
                    using (client)
                    {
                        var stream = client.GetStream();
                        var reader = new StreamReader(stream);
                        // Each connection is answered once: one line is read, its upper-cased copy
                        // is written back and the client is closed; a connection closed without a
                        // line gets an empty reply.
                        var line = await reader.ReadLineAsync();
                        var reply = System.Text.Encoding.ASCII.GetBytes((line ?? string.Empty).ToUpperInvariant() + "\n");
                        await stream.WriteAsync(reply);
                    }
                });
            }
        });
        return (listener, ((IPEndPoint)listener.LocalEndpoint).Port);
    }

    private static string SendLine(Stream stream, string line)
    {
        stream.Write(System.Text.Encoding.ASCII.GetBytes(line + "\n"));
        // A fresh reader per call reads the single reply line; a closed connection gives an empty
        // string.
        return new StreamReader(stream).ReadLine() ?? string.Empty;
    }

    [Fact]
    public void Local_tunnel_carries_bytes_to_the_destination_and_back_and_stop_frees_the_port()
    {
        var (echo, echoPort) = StartUpperCaseEcho();
        // FreePort releases the port before returning, so the tunnel can bind it.
        var forwardPort = TestEnvironment.FreePort();
        using var runtime = new SshTunnelRuntime();
        runtime.Start(7, new SshTunnelProfile { TunnelType = "Local", ForwardPort = forwardPort, DestinationHost = "127.0.0.1", DestinationPort = echoPort }, TestEnvironment.SshProfile());
        Assert.True(runtime.IsRunning(7));

        using (var client = new TcpClient("127.0.0.1", forwardPort))
        {
            Assert.Equal("THROUGH THE TUNNEL", SendLine(client.GetStream(), "through the tunnel"));
        }

        runtime.Stop(7);
        Assert.False(runtime.IsRunning(7));
        // Binding the forward port again throws unless Stop really released it.
        var rebound = new TcpListener(IPAddress.Loopback, forwardPort);
        rebound.Start();
        rebound.Stop();
        echo.Stop();
    }

    [Fact]
    public void Dynamic_tunnel_answers_a_socks5_connect()
    {
        var (echo, echoPort) = StartUpperCaseEcho();
        var socksPort = TestEnvironment.FreePort();
        using var runtime = new SshTunnelRuntime();
        runtime.Start(8, new SshTunnelProfile { TunnelType = "Dynamic", ForwardPort = socksPort }, TestEnvironment.SshProfile());

        using var client = new TcpClient("127.0.0.1", socksPort);
        var stream = client.GetStream();
        // SOCKS5 greeting: version 5 with one method offered, "no authentication"; the server must
        // answer version 5 with that method chosen.
        stream.Write([5, 1, 0]);
        var greeting = new byte[2];
        stream.ReadExactly(greeting);
        Assert.Equal(new byte[] { 5, 0 }, greeting);
        stream.Write([5, 1, 0, 1, 127, 0, 0, 1, (byte)(echoPort >> 8), (byte)echoPort]);
        var reply = new byte[10];
        // With an IPv4 bound address the reply is ten bytes, and its second byte is 0 on success;
        // after it the stream carries plain data.
        stream.ReadExactly(reply);
        Assert.Equal(0, reply[1]);
        Assert.Equal("SOCKS WORKS", SendLine(stream, "socks works"));
        echo.Stop();
    }

    [AvaloniaFact]
    public async Task Tunnel_row_shows_the_saved_tunnel_and_its_button_starts_and_stops_it()
    {
        var (echo, echoPort) = StartUpperCaseEcho();
        var database = TestEnvironment.NewDatabase();
        var connections = new ConnectionRepository(database);
        var connectionId = connections.AddAndGetId(TestEnvironment.SshProfile());
        var forwardPort = TestEnvironment.FreePort();
        new SshTunnelRepository(database).AddAndGetId(new SshTunnelProfile { Name = "to echo", TunnelType = "Local", ConnectionId = connectionId, ForwardPort = forwardPort, DestinationPort = echoPort });
        var viewModel = new MainWindowViewModel(database, AppConfigState.Default);
        var window = new MainWindow(new AppConfigRepository(database), AppConfigState.Default, connections, null, null) { DataContext = viewModel };
        window.Show();

        var rows = window.FindControl<ItemsControl>("TunnelItemsControl")!;
        var texts = rows.GetLogicalDescendants().OfType<TextBlock>().Select(x => x.Text).ToList();
        Assert.Contains("to echo", texts);
        Assert.Contains($"127.0.0.1:{echoPort}", texts);
        Assert.Contains("smartterm@" + TestEnvironment.SshHost + ":" + TestEnvironment.SshProfile().Port, texts);

        Button Toggle()
        {
            // Relaying out first lets the button reflect the latest state before it is looked up.
            window.UpdateLayout();
            return rows.GetLogicalDescendants().OfType<Button>().First(x => x.Content is "Start" or "Stop");
        }

        Toggle().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        // Starting is awaited, but the Stop that follows is checked at once.
        await TestEnvironment.WaitUntilAsync(() => viewModel.TunnelItems.Single().IsRunning);
        Assert.Equal("Stop", Toggle().Content);
        using (var client = new TcpClient("127.0.0.1", forwardPort))
        {
            Assert.Equal("FROM THE WINDOW", SendLine(client.GetStream(), "from the window"));
        }

        Toggle().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.Equal("Start", Toggle().Content);
        window.Close();
        echo.Stop();
    }

    [Fact]
    public void Repository_round_trips_a_tunnel_of_each_type()
    {
        var repository = new SshTunnelRepository(TestEnvironment.NewDatabase());
        foreach (var type in new[] { "Local", "Remote", "Dynamic" })
        {
            // Dynamic tunnels are stored with an empty host and port 0, as they have no fixed
            // destination.
            repository.AddAndGetId(new SshTunnelProfile
            {
                Name = type + " tunnel",
                TunnelType = type,
                ConnectionId = 3,
                BindHost = "127.0.0.1",
                ForwardPort = 9000,
                DestinationHost = type == "Dynamic" ? string.Empty : "db.internal",
                DestinationPort = type == "Dynamic" ? 0 : 5432
            });
        }

        var loaded = repository.LoadAll();
        // Rows were added as Local, Remote, Dynamic, so LoadAll returns them in a different order,
        // and ConnectionId comes back as a long.
        Assert.Equal(["Dynamic", "Local", "Remote"], loaded.Select(x => x.TunnelType));
        Assert.Equal(("", 0), (loaded[0].DestinationHost, loaded[0].DestinationPort));
        Assert.Equal(("db.internal", 5432, 3L), (loaded[2].DestinationHost, loaded[2].DestinationPort, loaded[2].ConnectionId));

        // Update replaces every field of the row that was loaded as Local, turning it into a
        // Remote tunnel.
        repository.Update(new SshTunnelProfile { Id = loaded[1].Id, Name = "renamed", TunnelType = "Remote", ConnectionId = 4, BindHost = "0.0.0.0", ForwardPort = 9100, DestinationHost = "h", DestinationPort = 1 });
        var updated = repository.GetById(loaded[1].Id)!;
        Assert.Equal(("renamed", "Remote", 9100), (updated.Name, updated.TunnelType, updated.ForwardPort));
        repository.Delete(updated.Id);
        Assert.Null(repository.GetById(updated.Id));
    }
}
