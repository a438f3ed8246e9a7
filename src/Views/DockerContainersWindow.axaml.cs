/*
 * Shows the Docker containers and networks of one connection profile in two lists and as a drawn
 * topology on a canvas. When the window loads, or refresh is clicked, RefreshContainersAsync
 * fetches both lists in parallel on background threads, binds them to the lists and hands them to
 * RenderTopology, which rebuilds the canvas from scratch. RenderTopology draws one lane per
 * network, plus an "unmapped" lane for containers whose networks match no listed network, and
 * places nodes on a fixed four-column grid. Each static Add helper creates one control, positions
 * it with Canvas.SetLeft/SetTop and appends it, so later children draw over earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public partial class DockerContainersWindow : Window
{
    private readonly ConnectionProfile _profile;
    private readonly GeneralSettingsState? _settings;

    /// <summary>
    /// Chains to the main constructor with a fixed localhost profile and an empty password, so the
    /// window can be built without a caller-supplied profile.
    /// </summary>
    public DockerContainersWindow()
        : this(new ConnectionProfile { Name = "Preview", Host = "localhost", Username = "user", Password = string.Empty })
    {
    }

    public DockerContainersWindow(ConnectionProfile profile, GeneralSettingsState? settings = null)
    {
        // Loads the XAML so the named controls used by the handlers exist before any of them run.
        InitializeComponent();
        _profile = profile;
        _settings = settings;
        Title = $"Docker Containers - {profile.Name}";
        // The first fetch starts on Loaded rather than in the constructor.
        Loaded += OnLoaded;
    }

    /// <summary>
    /// RefreshContainersAsync catches every exception itself, so nothing escapes this async void
    /// handler.
    /// </summary>
    private async void OnLoaded(object? sender, RoutedEventArgs e)
    {
        await RefreshContainersAsync();
    }

    private async void RefreshButton_OnClick(object? sender, RoutedEventArgs e)
    {
        await RefreshContainersAsync();
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private async Task RefreshContainersAsync()
    {
        try
        {
            SetStatus("Loading Docker containers and networks...");
            // Task.Run keeps both remote calls off the UI thread and lets them run at the same
            // time.
            var containersTask = Task.Run(() => DockerRemoteService.ListRunningContainers(_profile, _settings));
            var networksTask = Task.Run(() => DockerRemoteService.ListNetworks(_profile, _settings));
            // If either call throws, WhenAll rethrows and the catch below clears every view, so a
            // half-loaded result is never shown.
            await Task.WhenAll(containersTask, networksTask);

            // Both tasks are already complete here; awaiting again only unwraps their results.
            var containers = await containersTask;
            var networks = await networksTask;
            // The awaits resume on the captured UI context, so controls can be set directly.
            ContainersListBox.ItemsSource = containers;
            NetworksListBox.ItemsSource = networks;
            RenderTopology(containers, networks);
            // Zero gives "no running containers"; 3 gives "3 running containers".
            var containerText = containers.Count == 0 ? "no running containers" : $"{containers.Count} running containers";
            SetStatus($"Docker loaded: {containerText}, {networks.Count} networks.");
        }
        catch (Exception ex)
        {
            // Clearing on failure keeps data from an earlier refresh from being shown as current.
            ContainersListBox.ItemsSource = null;
            NetworksListBox.ItemsSource = null;
            TopologyCanvas.Children.Clear();
            SetStatus("Docker data load failed: " + ex.Message);
        }
    }

    private void SetStatus(string text)
    {
        // Guards against a status update arriving before the named control has been set.
        if (StatusTextBlock != null)
        {
            StatusTextBlock.Text = text;
        }
    }

    private void RenderTopology(IReadOnlyList<DockerContainerItem> containers, IReadOnlyList<DockerNetworkItem> networks)
    {
        TopologyCanvas.Children.Clear();
        if (containers.Count == 0 && networks.Count == 0)
        {
            AddText(TopologyCanvas, "No Docker containers or networks found.", 24, 24, 16, Brushes.Black);
            return;
        }

        // Matching is exact and case-sensitive against each container's comma-separated Networks
        // value, so a container on two networks appears in both lanes. Lanes with the most
        // containers come first, ties ordered by name.
        var rows = networks
            .Select(network =>
            {
                var attached = containers
                    .Where(container => SplitCsv(container.Networks).Contains(network.Name, StringComparer.Ordinal))
                    .OrderBy(container => container.Name, StringComparer.OrdinalIgnoreCase)
                    .ToList();
                return new NetworkTopologyRow(network, attached);
            })
            .OrderByDescending(row => row.Containers.Count)
            .ThenBy(row => row.Network.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var knownNetworks = networks.Select(x => x.Name).ToHashSet(StringComparer.Ordinal);
        // A container with a null or empty Networks value also lands here, because All over no
        // entries is true.
        var orphanContainers = containers
            .Where(container => SplitCsv(container.Networks).All(networkName => !knownNetworks.Contains(networkName)))
            .OrderBy(container => container.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        if (orphanContainers.Count > 0)
        {
            rows.Add(new NetworkTopologyRow(new DockerNetworkItem { Name = "unmapped", Type = "unknown", Scope = "local" }, orphanContainers));
        }

        // Number of grid columns, capped at 4; 7 containers in the largest lane gives 4. With at
        // most 4 columns the formula reaches 320+880+80=1280, so the width resolves to 1300.
        var maxRowsInLane = rows.Count == 0 ? 1 : Math.Min(4, Math.Max(1, rows.Max(x => x.Containers.Count)));
        var canvasWidth = Math.Max(1300, 320 + maxRowsInLane * 220 + 80);
        var y = 34d;
        TopologyCanvas.Width = canvasWidth;

        foreach (var row in rows)
        {
            var attached = row.Containers;
            // For example, 5 containers need ceil(1.25)=2 grid rows, so laneHeight is max(150,
            // 252)=252; an empty lane still gets one row and height 150.
            var rowsInLane = Math.Max(1, (int)Math.Ceiling(attached.Count / 4d));
            var laneHeight = Math.Max(150, rowsInLane * 126);
            // Centres the 82-high network node vertically in the lane; with height 150 it sits at
            // y+34.
            var networkNodeY = y + Math.Max(0, (laneHeight - 82) / 2d);

            // Drawn first so every node and line of the lane lies over it; it reaches 12 above y
            // and 12 below the lane.
            AddLaneBackground(TopologyCanvas, 22, y - 12, canvasWidth - 42, laneHeight + 24);
            AddLaneTitle(TopologyCanvas, NetworkDisplayName(row.Network), 42, y - 4);

            // Lines are added before the nodes so the white node boxes cover the line ends.
            for (var i = 0; i < attached.Count; i++)
            {
                var column = i % 4;
                var rowIndex = i / 4;
                var containerX = 320 + column * 220;
                // For example, i=5 gives column 1 and grid row 1, so x=540 and y+153.
                var containerY = y + rowIndex * 126 + Math.Max(0, 27);

                // Starts at the right edge of the 180-wide network node and ends at the left-edge
                // midpoint of the 72-high container node; these numbers must change together with
                // the node sizes.
                var lineStartX = 42 + 180;
                var lineStartY = networkNodeY + 82 / 2d;
                var lineEndX = containerX;
                var lineEndY = containerY + 72 / 2d;
                AddLine(TopologyCanvas, lineStartX, lineStartY, lineEndX, lineEndY);

                var portText = ShortPorts(attached[i].Ports);
                if (!string.IsNullOrWhiteSpace(portText))
                {
                    // Placed 18 px right of the line start and 16 px above the line's midpoint
                    // height.
                    AddLabel(TopologyCanvas, portText, lineStartX + 18, (lineStartY + lineEndY) / 2d - 16);
                }
            }

            AddNetworkNode(TopologyCanvas, row.Network, 42, networkNodeY);

            // Uses the same grid formula as the line loop above, so lines and nodes stay aligned
            // only while both agree.
            for (var i = 0; i < attached.Count; i++)
            {
                var column = i % 4;
                var rowIndex = i / 4;
                var containerX = 320 + column * 220;
                var containerY = y + rowIndex * 126 + Math.Max(0, 27);
                AddContainerNode(TopologyCanvas, attached[i], containerX, containerY);
            }

            if (attached.Count == 0)
            {
                AddText(TopologyCanvas, "No running containers attached", 320, networkNodeY + 28, 13, Brushes.DimGray);
            }

            // Advances past the lane plus a 46 px gap.
            y += laneHeight + 46;
        }

        // Keeps the canvas at least 620 high even when there are few lanes.
        TopologyCanvas.Height = Math.Max(620, y + 34);
    }

    /// <summary>
    /// 160x72 box with the name and the image text cut to 22 characters.
    /// </summary>
    private static void AddContainerNode(Canvas canvas, DockerContainerItem container, double x, double y)
    {
        var border = new Border
        {
            Width = 160,
            Height = 72,
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(8)
        };
        var panel = new StackPanel { Margin = new Thickness(10, 8) };
        panel.Children.Add(new TextBlock { Text = container.Name, FontWeight = FontWeight.SemiBold, TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = ShortText(container.Image, 22), FontSize = 11, Foreground = Brushes.DimGray, TextAlignment = TextAlignment.Center });
        border.Child = panel;
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        canvas.Children.Add(border);
    }

    /// <summary>
    /// An 82-high box with corner radius 42 gives fully rounded ends; the name is cut to 20
    /// characters.
    /// </summary>
    private static void AddNetworkNode(Canvas canvas, DockerNetworkItem network, double x, double y)
    {
        var border = new Border
        {
            Width = 180,
            Height = 82,
            Background = Brushes.White,
            BorderBrush = Brushes.Black,
            BorderThickness = new Thickness(1.4),
            CornerRadius = new CornerRadius(42)
        };
        var panel = new StackPanel { Margin = new Thickness(12, 10) };
        panel.Children.Add(new TextBlock { Text = ShortText(NetworkDisplayName(network), 20), FontWeight = FontWeight.SemiBold, FontSize = 13, TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = "network", FontSize = 10, Foreground = Brushes.DimGray, TextAlignment = TextAlignment.Center });
        panel.Children.Add(new TextBlock { Text = network.Type + " / " + network.Scope, FontSize = 10, Foreground = Brushes.DimGray, TextAlignment = TextAlignment.Center });
        border.Child = panel;
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        canvas.Children.Add(border);
    }

    private static void AddLine(Canvas canvas, double x1, double y1, double x2, double y2)
    {
        canvas.Children.Add(new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Point(x1, y1),
            EndPoint = new Point(x2, y2),
            Stroke = Brushes.Black,
            StrokeThickness = 1.4
        });
    }

    private static void AddLaneBackground(Canvas canvas, double x, double y, double width, double height)
    {
        var border = new Border
        {
            Width = width,
            Height = height,
            Background = Brushes.White,
            BorderBrush = new SolidColorBrush(Color.FromRgb(229, 231, 235), 1),
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10)
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        canvas.Children.Add(border);
    }

    private static void AddLaneTitle(Canvas canvas, string networkName, double x, double y)
    {
        // No fixed size, so the title box fits its text.
        var border = new Border
        {
            Background = Brushes.White,
            Padding = new Thickness(8, 2),
            Child = new TextBlock
            {
                Text = "Network: " + networkName,
                FontSize = 14,
                FontWeight = FontWeight.SemiBold,
                Foreground = Brushes.Black
            }
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        canvas.Children.Add(border);
    }

    /// <summary>
    /// Text longer than 28 characters is shortened before display.
    /// </summary>
    private static void AddLabel(Canvas canvas, string text, double x, double y)
    {
        var border = new Border
        {
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252), 1),
            Padding = new Thickness(4, 1),
            Child = new TextBlock
            {
                Text = ShortText(text, 28),
                FontSize = 12,
                Foreground = Brushes.Black
            }
        };
        Canvas.SetLeft(border, x);
        Canvas.SetTop(border, y);
        canvas.Children.Add(border);
    }

    private static void AddText(Canvas canvas, string text, double x, double y, double fontSize, IBrush brush)
    {
        var block = new TextBlock { Text = text, FontSize = fontSize, Foreground = brush };
        Canvas.SetLeft(block, x);
        Canvas.SetTop(block, y);
        canvas.Children.Add(block);
    }

    /// <summary>
    /// Null gives an empty list; entries are trimmed and blanks dropped, so "a, ,b" gives
    /// ["a","b"].
    /// </summary>
    private static IReadOnlyList<string> SplitCsv(string? value)
    {
        return (value ?? string.Empty)
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static string ShortPorts(string? ports)
    {
        if (string.IsNullOrWhiteSpace(ports))
        {
            return string.Empty;
        }

        var values = ports
            .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(x => x.Contains("->", StringComparison.Ordinal) ? x[(x.IndexOf("->", StringComparison.Ordinal) + 2)..] : x)
            .Take(3)
            .ToList();
        return string.Join(", ", values);
    }

    /// <summary>
    /// Null or blank input comes back unchanged. Otherwise maxLength-1 characters plus "..." are
    /// kept, so "abcdefghij" with 5 gives "abcd...", two characters over the limit.
    /// </summary>
    private static string? ShortText(string? value, int maxLength)
    {
        if (string.IsNullOrWhiteSpace(value) || value.Length <= maxLength)
        {
            return value;
        }

        return value[..Math.Max(0, maxLength - 1)] + "...";
    }

    /// <summary>
    /// Falls back from Name to NetworkId to a fixed placeholder.
    /// </summary>
    private static string NetworkDisplayName(DockerNetworkItem network)
    {
        if (!string.IsNullOrWhiteSpace(network.Name))
        {
            return network.Name;
        }

        if (!string.IsNullOrWhiteSpace(network.NetworkId))
        {
            return network.NetworkId;
        }

        return "(unnamed network)";
    }

    /// <summary>
    /// One lane: a network and its containers, already sorted by name.
    /// </summary>
    private sealed record NetworkTopologyRow(DockerNetworkItem Network, IReadOnlyList<DockerContainerItem> Containers);
}
