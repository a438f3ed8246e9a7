/*
 * Headless UI tests for the main window layout and the connection dialog. The layout test drives a
 * MainWindow over a new database, changes chat visibility and theme, closes the window and reads
 * the config back. The dialog tests fill NewConnectionWindow's text boxes by name and press its
 * buttons through Click.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class AppShellTests
{
    /// <summary>
    /// Finds the first button in the logical tree whose content equals the text and raises Click on
    /// it, with no pointer input. First throws if there is no such button.
    /// </summary>
    internal static void Click(Control root, string content) =>
        root.GetLogicalDescendants().OfType<Button>().First(x => Equals(x.Content, content))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public void Layout_hidden_panel_and_theme_come_back_after_a_restart()
    {
        var database = TestEnvironment.NewDatabase();
        var configRepository = new AppConfigRepository(database);
        var state = configRepository.Load();
        // The same AppConfigRepository is reused so that the state loaded after Close comes from
        // the same database.
        var window = new MainWindow(configRepository, state, new ConnectionRepository(database), new LlmProfileRepository(database), new GeneralSettingsRepository(database))
        {
            DataContext = new MainWindowViewModel(database, state)
        };
        window.Show();

        ((MainWindowViewModel)window.DataContext!).ShowChat = false;
        window.FindControl<ToggleSwitch>("ThemeToggle")!.IsChecked = true;
        var grid = window.FindControl<Grid>("PanelGrid")!;
        // Three panels with two splitters between them.
        Assert.Equal(5, grid.ColumnDefinitions.Count);
        Assert.False(window.FindControl<Control>("ChatPanel")!.IsVisible);
        // The assertions below expect the changed values to be stored by the time Close returns.
        window.Close();

        var saved = configRepository.Load();
        Assert.False(saved.ShowChat);
        Assert.True(saved.ShowConnections);
        Assert.True(saved.IsDarkMode);
        // The terminal width, not touched by the test, is expected to read back as "2*".
        Assert.Equal("2*", saved.TerminalWidth);
    }

    [AvaloniaFact]
    public async Task Connection_is_added_edited_and_deleted()
    {
        var repository = new ConnectionRepository(TestEnvironment.NewDatabase());
        var owner = new Window();
        owner.Show();

        var create = new NewConnectionWindow(repository);
        // ShowDialog is started but not awaited, so the test can fill and save the dialog; the
        // task completes once Save closes it.
        var created = create.ShowDialog<ConnectionDialogResult>(owner);
        create.FindControl<TextBox>("NameTextBox")!.Text = "web";
        create.FindControl<TextBox>("HostTextBox")!.Text = "example.host";
        create.FindControl<TextBox>("UserTextBox")!.Text = "admin";
        create.FindControl<TextBox>("PasswordTextBox")!.Text = "secret";
        Click(create, "Save");
        var result = await created;
        Assert.True(result.Saved);
        Assert.Equal("example.host", repository.GetById(result.ConnectionId)!.Host);

        // Opening the dialog with the stored connection makes it edit instead of add. The port box
        // is expected to show 22 even though no port was typed.
        var edit = new NewConnectionWindow(repository, repository.GetById(result.ConnectionId)!);
        var edited = edit.ShowDialog<ConnectionDialogResult>(owner);
        Assert.Equal("22", edit.FindControl<TextBox>("PortTextBox")!.Text);
        edit.FindControl<TextBox>("PortTextBox")!.Text = "2200";
        Click(edit, "Save");
        await edited;
        // Assert.Single shows that the edit updated the row instead of adding a second one.
        var profile = Assert.Single(repository.LoadAll());
        Assert.Equal(2200, profile.Port);
        Assert.Equal("web", profile.Name);

        repository.Delete(profile.Id);
        Assert.Empty(repository.LoadAll());
    }

    [AvaloniaFact]
    public void Bad_port_shows_the_dialog_message_and_saves_nothing()
    {
        var repository = new ConnectionRepository(TestEnvironment.NewDatabase());
        var window = new NewConnectionWindow(repository);
        window.Show();
        // The port is checked before the other fields. With "abc" the port message appears even
        // though name, host and user are empty; with "22" the required-fields message follows.
        window.FindControl<TextBox>("PortTextBox")!.Text = "abc";
        Click(window, "Save");
        Assert.Equal("Port must be a positive number.", window.FindControl<TextBlock>("StatusTextBlock")!.Text);

        window.FindControl<TextBox>("PortTextBox")!.Text = "22";
        Click(window, "Save");
        Assert.Equal("All fields are required.", window.FindControl<TextBlock>("StatusTextBlock")!.Text);
        Assert.Empty(repository.LoadAll());
    }
}
