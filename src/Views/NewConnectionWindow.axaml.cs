/*
 * Avalonia dialog that creates or edits an SSH connection profile, checks the form, saves it
 * through the repository, can attempt an SSH connection, and closes with a ConnectionDialogResult.
 * The constructor used sets the mode: with an editing profile the save becomes an update that
 * keeps that profile's Id; without one a new record is added and its returned Id is reported.
 * Controls are found by name on each use, and a missing one throws InvalidOperationException.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public partial class NewConnectionWindow : Window
{
    /// <summary>
    /// Null only when the parameterless constructor was used, in which case SaveCore shows a status
    /// message and saves nothing.
    /// </summary>
    private readonly ConnectionRepository? _connectionRepository;
    /// <summary>
    /// Non-null means edit mode: its Id is reused for the update and reported in every result,
    /// including on cancel.
    /// </summary>
    private readonly ConnectionProfile? _editingProfile;
    private readonly GeneralSettingsState? _settings;
    /// <summary>
    /// Starts false, so the first toggle click unmasks the password and labels the button "Hide".
    /// </summary>
    private bool _passwordVisible;

    // Keep a parameterless ctor for XAML design/tooling compatibility.
    public NewConnectionWindow()
    {
        InitializeComponent();
        SetDefaultPort();
    }

    public NewConnectionWindow(ConnectionRepository connectionRepository, GeneralSettingsState? settings = null)
    {
        InitializeComponent();
        _connectionRepository = connectionRepository;
        _settings = settings;
        SetDefaultPort();
    }

    public NewConnectionWindow(
        ConnectionRepository connectionRepository,
        ConnectionProfile editingProfile,
        GeneralSettingsState? settings = null)
    {
        InitializeComponent();
        _connectionRepository = connectionRepository;
        _editingProfile = editingProfile;
        _settings = settings;
        SetDefaultPort();
        // Runs after SetDefaultPort so the stored port replaces the default 22.
        PopulateForEdit(editingProfile);
        Title = "Edit SSH Connection";
    }

    private void SetDefaultPort() =>
        (this.FindControl<TextBox>("PortTextBox") ?? throw new InvalidOperationException("PortTextBox was not found.")).Text = "22";

    private void CancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Cancel reports Saved and ConnectRequested as false, with the edited profile's Id, or 0
        // when adding.
        Close(new ConnectionDialogResult
        {
            Saved = false,
            ConnectRequested = false,
            ConnectionId = _editingProfile?.Id ?? 0
        });
    }

    private void SaveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SaveCore(connectAfterSave: false);
    }

    private void ConnectButton_OnClick(object? sender, RoutedEventArgs e)
    {
        SaveCore(connectAfterSave: true);
    }

    private void SaveCore(bool connectAfterSave)
    {
        var nameTextBox = this.FindControl<TextBox>("NameTextBox") ?? throw new InvalidOperationException("NameTextBox was not found.");
        var hostTextBox = this.FindControl<TextBox>("HostTextBox") ?? throw new InvalidOperationException("HostTextBox was not found.");
        var portTextBox = this.FindControl<TextBox>("PortTextBox") ?? throw new InvalidOperationException("PortTextBox was not found.");
        var userTextBox = this.FindControl<TextBox>("UserTextBox") ?? throw new InvalidOperationException("UserTextBox was not found.");
        var passwordTextBox = this.FindControl<TextBox>("PasswordTextBox") ?? throw new InvalidOperationException("PasswordTextBox was not found.");
        var statusTextBlock = this.FindControl<TextBlock>("StatusTextBlock") ?? throw new InvalidOperationException("StatusTextBlock was not found.");

        if (_connectionRepository is null)
        {
            statusTextBlock.Text = "Connection repository is not initialized.";
            return;
        }

        var name = nameTextBox.Text?.Trim() ?? string.Empty;
        var host = hostTextBox.Text?.Trim() ?? string.Empty;
        var username = userTextBox.Text?.Trim() ?? string.Empty;
        var password = passwordTextBox.Text ?? string.Empty;

        // Text such as "abc", "0" or "-1" stops the save here, before the other fields are
        // checked.
        if (!int.TryParse(portTextBox.Text, out var port) || port <= 0)
        {
            statusTextBlock.Text = "Port must be a positive number.";
            return;
        }

        // Name, host and user were trimmed above and the password was not, so a password with
        // spaces around it keeps them, while an all-whitespace password is still rejected.
        if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(host) || string.IsNullOrWhiteSpace(username) || string.IsNullOrWhiteSpace(password))
        {
            statusTextBlock.Text = "All fields are required.";
            return;
        }

        // In add mode Id is 0 here; the repository's returned Id, not this field, is what the
        // result reports.
        var profile = new ConnectionProfile
        {
            Id = _editingProfile?.Id ?? 0,
            Name = name,
            Host = host,
            Port = port,
            Username = username,
            Password = password
        };

        long savedId;
        if (_editingProfile is null)
        {
            savedId = _connectionRepository.AddAndGetId(profile);
        }
        else
        {
            _connectionRepository.Update(profile);
            savedId = _editingProfile.Id;
        }

        // The connection is tried only after saving, so a failed connect leaves the profile stored
        // while the window stays open showing the error.
        if (connectAfterSave)
        {
            if (!SshConnector.TryConnect(profile, out var sshError, _settings))
            {
                statusTextBlock.Text = $"SSH connect failed: {sshError}";
                return;
            }
        }

        // Reached after a successful save, and also after a successful connect when one was asked
        // for.
        Close(new ConnectionDialogResult
        {
            Saved = true,
            ConnectRequested = connectAfterSave,
            ConnectionId = savedId
        });
    }

    private void PopulateForEdit(ConnectionProfile profile)
    {
        var nameTextBox = this.FindControl<TextBox>("NameTextBox") ?? throw new InvalidOperationException("NameTextBox was not found.");
        var hostTextBox = this.FindControl<TextBox>("HostTextBox") ?? throw new InvalidOperationException("HostTextBox was not found.");
        var portTextBox = this.FindControl<TextBox>("PortTextBox") ?? throw new InvalidOperationException("PortTextBox was not found.");
        var userTextBox = this.FindControl<TextBox>("UserTextBox") ?? throw new InvalidOperationException("UserTextBox was not found.");
        var passwordTextBox = this.FindControl<TextBox>("PasswordTextBox") ?? throw new InvalidOperationException("PasswordTextBox was not found.");

        nameTextBox.Text = profile.Name;
        hostTextBox.Text = profile.Host;
        // Invariant culture writes the port as plain digits, which the int.TryParse check in
        // SaveCore accepts when saving again.
        portTextBox.Text = profile.Port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        userTextBox.Text = profile.Username;
        passwordTextBox.Text = profile.Password;
    }

    private void TogglePasswordButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var passwordTextBox = this.FindControl<TextBox>("PasswordTextBox") ?? throw new InvalidOperationException("PasswordTextBox was not found.");
        var toggleButton = this.FindControl<Button>("TogglePasswordButton") ?? throw new InvalidOperationException("TogglePasswordButton was not found.");

        _passwordVisible = !_passwordVisible;
        // A PasswordChar of '\0' turns masking off so the password shows as plain text; '*' masks
        // it again.
        passwordTextBox.PasswordChar = _passwordVisible ? '\0' : '*';
        toggleButton.Content = _passwordVisible ? "Hide" : "Show";
    }
}
