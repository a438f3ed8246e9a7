/*
 * Provides a dialog for creating or editing an SSH tunnel profile of type Local, Remote or
 * Dynamic, tied to one of the supplied connection profiles. The main constructor turns the
 * connections into sorted combo-box options and, when given an existing profile, fills the form
 * from it. Changing the type radios enables or disables the destination fields and refreshes the
 * summary text. Save validates the form, adds a new profile or updates the edited one through the
 * repository, and closes with a result holding a saved flag and the tunnel id; Cancel closes with
 * the flag false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public partial class NewSshTunnelWindow : Window
{
    /// <summary>
    /// Stays null when the parameterless constructor is used; Save then shows an error instead of
    /// saving.
    /// </summary>
    private readonly SshTunnelRepository? _tunnelRepository;
    private readonly List<ConnectionOption> _connectionOptions;
    /// <summary>
    /// Null means create mode; when set, its Id becomes the saved profile's Id and Save calls
    /// Update instead of AddAndGetId.
    /// </summary>
    private readonly SshTunnelProfile? _editingProfile;

    /// <summary>
    /// Leaves the repository null and the option list empty, so this window can be shown but never
    /// saves.
    /// </summary>
    public NewSshTunnelWindow()
    {
        InitializeComponent();
        _connectionOptions = new List<ConnectionOption>();
        UpdateSummary();
    }

    public NewSshTunnelWindow(SshTunnelRepository tunnelRepository, IReadOnlyList<ConnectionProfile> connections, SshTunnelProfile? editingProfile = null)
    {
        InitializeComponent();
        _tunnelRepository = tunnelRepository;
        _editingProfile = editingProfile;

        // Each label combines name and endpoint, e.g. a connection named Web with user root on
        // host srv, port 22 becomes "[Web] root@srv:22"; options are ordered by that label,
        // ignoring case.
        _connectionOptions = connections
            .Select(x => new ConnectionOption
            {
                Id = x.Id,
                Name = $"[{x.Name}] {x.Username}@{x.Host}:{x.Port}",
                HostPort = $"{x.Username}@{x.Host}:{x.Port}"
            })
            .OrderBy(x => x.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var comboBox = this.FindControl<ComboBox>("ConnectionComboBox")
            ?? throw new InvalidOperationException("ConnectionComboBox was not found.");
        comboBox.ItemsSource = _connectionOptions;
        // Preselects the first server so a new tunnel has a default; with no connections nothing
        // is selected and Save rejects the form.
        if (_connectionOptions.Count > 0)
        {
            comboBox.SelectedIndex = 0;
        }

        // Runs after ItemsSource is set so the edited profile's connection can be matched among
        // the options; if no option matches, the first-item default stays selected.
        if (_editingProfile is not null)
        {
            Title = "Edit SSH Tunnel";
            PopulateForEdit(_editingProfile);
        }

        // Refreshes the summary again after any edit population, so the text matches the final
        // radio state.
        UpdateSummary();
    }

    /// <summary>
    /// Dynamic forwarding has no fixed destination, so the destination fields are disabled but keep
    /// their text. PopulateForEdit also calls this directly with a new RoutedEventArgs.
    /// </summary>
    private void TypeRadio_OnCheckedChanged(object? sender, RoutedEventArgs e)
    {
        var isDynamic = this.FindControl<RadioButton>("DynamicTypeRadio")?.IsChecked == true;
        var destinationHostTextBox = this.FindControl<TextBox>("DestinationHostTextBox")
            ?? throw new InvalidOperationException("DestinationHostTextBox was not found.");
        var destinationPortTextBox = this.FindControl<TextBox>("DestinationPortTextBox")
            ?? throw new InvalidOperationException("DestinationPortTextBox was not found.");

        destinationHostTextBox.IsEnabled = !isDynamic;
        destinationPortTextBox.IsEnabled = !isDynamic;
        UpdateSummary();
    }

    private void SaveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock")
            ?? throw new InvalidOperationException("StatusTextBlock was not found.");
        if (_tunnelRepository is null)
        {
            statusTextBlock.Text = "Tunnel repository is not initialized.";
            return;
        }

        var name = this.FindControl<TextBox>("NameTextBox")?.Text?.Trim() ?? string.Empty;
        var bindHost = this.FindControl<TextBox>("BindHostTextBox")?.Text?.Trim() ?? string.Empty;
        var destinationHost = this.FindControl<TextBox>("DestinationHostTextBox")?.Text?.Trim() ?? string.Empty;
        var tunnelType = GetSelectedTunnelType();

        var connectionCombo = this.FindControl<ComboBox>("ConnectionComboBox")
            ?? throw new InvalidOperationException("ConnectionComboBox was not found.");
        var selectedConnection = connectionCombo.SelectedItem as ConnectionOption;

        // Checks run in order and stop at the first failure, showing its message and leaving the
        // window open with nothing saved.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(bindHost) || selectedConnection is null)
        {
            statusTextBlock.Text = "Name, bind host, and SSH server are required.";
            return;
        }

        var forwardPortTextBox = this.FindControl<TextBox>("ForwardPortTextBox");
        // Empty or non-numeric text fails TryParse; only the lower bound is checked, so a value
        // like 70000 passes.
        if (!int.TryParse(forwardPortTextBox?.Text, out var forwardPort) || forwardPort <= 0)
        {
            statusTextBlock.Text = "Forward port must be a positive number.";
            return;
        }

        // Stays 0 for Dynamic tunnels, which skip the destination checks below.
        var destinationPort = 0;
        if (!string.Equals(tunnelType, "Dynamic", StringComparison.Ordinal))
        {
            if (string.IsNullOrWhiteSpace(destinationHost))
            {
                statusTextBlock.Text = "Destination host is required for local/reverse tunnel.";
                return;
            }

            if (!int.TryParse(this.FindControl<TextBox>("DestinationPortTextBox")?.Text, out destinationPort) || destinationPort <= 0)
            {
                statusTextBlock.Text = "Destination port must be a positive number.";
                return;
            }
        }

        // A new profile gets Id 0 before the repository assigns one. For Dynamic, destination host
        // and port are blanked even if the disabled fields still hold older values.
        var profile = new SshTunnelProfile
        {
            Id = _editingProfile?.Id ?? 0,
            Name = name,
            TunnelType = tunnelType,
            ConnectionId = selectedConnection.Id,
            BindHost = bindHost,
            ForwardPort = forwardPort,
            DestinationHost = string.Equals(tunnelType, "Dynamic", StringComparison.Ordinal) ? string.Empty : destinationHost,
            DestinationPort = string.Equals(tunnelType, "Dynamic", StringComparison.Ordinal) ? 0 : destinationPort
        };

        // In create mode the id comes from the repository insert; in edit mode the existing id is
        // kept and the profile is written with Update below.
        var savedTunnelId = _editingProfile is null
            ? _tunnelRepository.AddAndGetId(profile)
            : _editingProfile.Id;

        if (_editingProfile is not null)
        {
            _tunnelRepository.Update(profile);
        }

        Close(new SshTunnelDialogResult
        {
            Saved = true,
            TunnelId = savedTunnelId
        });
    }

    /// <summary>
    /// Returns the edited profile's id, or 0 when creating, with Saved false so the caller can tell
    /// nothing was written.
    /// </summary>
    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close(new SshTunnelDialogResult
        {
            Saved = false,
            TunnelId = _editingProfile?.Id ?? 0
        });
    }

    /// <summary>
    /// Remote takes precedence over Dynamic, and if neither is checked the result is Local.
    /// </summary>
    private string GetSelectedTunnelType()
    {
        var isRemote = this.FindControl<RadioButton>("RemoteTypeRadio")?.IsChecked == true;
        var isDynamic = this.FindControl<RadioButton>("DynamicTypeRadio")?.IsChecked == true;
        return isRemote ? "Remote" : isDynamic ? "Dynamic" : "Local";
    }

    private void PopulateForEdit(SshTunnelProfile profile)
    {
        (this.FindControl<TextBox>("NameTextBox")
            ?? throw new InvalidOperationException("NameTextBox was not found.")).Text = profile.Name;
        (this.FindControl<TextBox>("BindHostTextBox")
            ?? throw new InvalidOperationException("BindHostTextBox was not found.")).Text = profile.BindHost;
        (this.FindControl<TextBox>("ForwardPortTextBox")
            ?? throw new InvalidOperationException("ForwardPortTextBox was not found.")).Text = profile.ForwardPort.ToString();
        (this.FindControl<TextBox>("DestinationHostTextBox")
            ?? throw new InvalidOperationException("DestinationHostTextBox was not found.")).Text = profile.DestinationHost;
        (this.FindControl<TextBox>("DestinationPortTextBox")
            ?? throw new InvalidOperationException("DestinationPortTextBox was not found.")).Text = profile.DestinationPort.ToString();

        var localTypeRadio = this.FindControl<RadioButton>("LocalTypeRadio")
            ?? throw new InvalidOperationException("LocalTypeRadio was not found.");
        var remoteTypeRadio = this.FindControl<RadioButton>("RemoteTypeRadio")
            ?? throw new InvalidOperationException("RemoteTypeRadio was not found.");
        var dynamicTypeRadio = this.FindControl<RadioButton>("DynamicTypeRadio")
            ?? throw new InvalidOperationException("DynamicTypeRadio was not found.");

        // Ordinal comparison means a known type checks exactly one radio; an unrecognized value
        // leaves all three unchecked, and GetSelectedTunnelType then reports Local.
        localTypeRadio.IsChecked = string.Equals(profile.TunnelType, "Local", StringComparison.Ordinal);
        remoteTypeRadio.IsChecked = string.Equals(profile.TunnelType, "Remote", StringComparison.Ordinal);
        dynamicTypeRadio.IsChecked = string.Equals(profile.TunnelType, "Dynamic", StringComparison.Ordinal);

        var connectionCombo = this.FindControl<ComboBox>("ConnectionComboBox")
            ?? throw new InvalidOperationException("ConnectionComboBox was not found.");
        // Matches on Id; a missing connection leaves the combo box on its current selection.
        var selectedConnection = _connectionOptions.FirstOrDefault(x => x.Id == profile.ConnectionId);
        if (selectedConnection is not null)
        {
            connectionCombo.SelectedItem = selectedConnection;
        }

        // Applies the enabled state of the destination fields and the summary text for the type
        // just loaded.
        TypeRadio_OnCheckedChanged(this, new RoutedEventArgs());
    }

    /// <summary>
    /// Picks one of three explanations from the selected type; anything that is not Local or Remote
    /// gets the Dynamic text.
    /// </summary>
    private void UpdateSummary()
    {
        var summaryTextBlock = this.FindControl<TextBlock>("SummaryTextBlock")
            ?? throw new InvalidOperationException("SummaryTextBlock was not found.");
        var tunnelType = GetSelectedTunnelType();
        if (string.Equals(tunnelType, "Local", StringComparison.Ordinal))
        {
            summaryTextBlock.Text =
                "Local forwarding: local applications connect to your local bind host/port and traffic is tunneled to destination host/port through SSH server.";
            return;
        }

        if (string.Equals(tunnelType, "Remote", StringComparison.Ordinal))
        {
            summaryTextBlock.Text =
                "Reverse forwarding: remote clients connect to remote bind host/port on SSH server and traffic is tunneled back to destination host/port on this computer/network.";
            return;
        }

        summaryTextBlock.Text =
            "Dynamic forwarding: creates a SOCKS proxy on bind host/forward port. Configure your apps to use this SOCKS endpoint.";
    }

    /// <summary>
    /// Combo-box item built from a ConnectionProfile; Id is what Save stores as the tunnel's
    /// ConnectionId and what PopulateForEdit matches against.
    /// </summary>
    private sealed class ConnectionOption
    {
        public required long Id { get; init; }
        public required string Name { get; init; }
        public required string HostPort { get; init; }
    }
}
