/*
 * Tests of the settings window and of what its settings do. The proxy and reset tests read
 * GeneralSettingsRepository back after pressing the window's buttons. The LLM tests drive the
 * profile form and the card buttons. One test carries an SSH connection through a SOCKS5 proxy
 * opened by an SshTunnelRuntime dynamic tunnel. Each test uses a new database from
 * TestEnvironment.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SmartTerminal.Models;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class SettingsTests
{
    private static T Find<T>(Window window, string name) where T : Control => window.FindControl<T>(name)!;

    /// <summary>
    /// Finds the button by control name, unlike the AppShellTests helper, which matches on content.
    /// </summary>
    private static void Click(Window window, string name) =>
        Find<Button>(window, name).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// An exact, case-sensitive match that throws when the text is absent, unlike the window's own
    /// Select.
    /// </summary>
    private static void Select(ComboBox comboBox, string text) =>
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().First(x => Equals(x.Content, text));

    [AvaloniaFact]
    public void Proxy_saved_in_the_window_loads_back_and_host_and_port_show_only_for_a_proxy()
    {
        var database = TestEnvironment.NewDatabase();
        var general = new GeneralSettingsRepository(database);
        var window = new SettingsWindow(new LlmProfileRepository(database), general);
        window.Show();
        // With the default proxy type the host panel starts hidden.
        Assert.False(Find<StackPanel>(window, "ProxyHostPanel").IsVisible);

        Select(Find<ComboBox>(window, "ProxyTypeCombo"), "SOCKS5");
        Assert.True(Find<StackPanel>(window, "ProxyHostPanel").IsVisible);
        Assert.True(Find<StackPanel>(window, "ProxyPortPanel").IsVisible);
        // The surrounding spaces check the trimming done on save.
        Find<TextBox>(window, "ProxyHostBox").Text = " proxy.local ";
        Find<NumericUpDown>(window, "ProxyPortInput").Value = 1081;
        Click(window, "SaveProxyButton");

        var saved = general.Load();
        Assert.Equal(("SOCKS5", "proxy.local", 1081), (saved.ProxyType, saved.ProxyHost, saved.ProxyPort));
        // Saving the proxy leaves the colours at their defaults, since only proxy fields are read
        // from the controls.
        Assert.Equal(GeneralSettingsState.Default.TerminalNormalColor, saved.TerminalNormalColor);

        Select(Find<ComboBox>(window, "ProxyTypeCombo"), "None");
        Assert.False(Find<StackPanel>(window, "ProxyPortPanel").IsVisible);
    }

    [Fact]
    public void Socks5_proxy_setting_carries_ssh_connections_through_a_dynamic_tunnel()
    {
        var socksPort = TestEnvironment.FreePort();
        using var runtime = new SshTunnelRuntime();
        // Tunnel id 1 opens a dynamic forward on a free local port, which then serves as the
        // SOCKS5 proxy.
        runtime.Start(1, new SshTunnelProfile { TunnelType = "Dynamic", ForwardPort = socksPort }, TestEnvironment.SshProfile());
        var viaProxy = new GeneralSettingsState { ProxyType = "SOCKS5", ProxyHost = "127.0.0.1", ProxyPort = socksPort };
        // SSH.NET's dynamic port relays the target's first bytes before its own SOCKS reply now and
        // then, and an SSH server speaks first, so the connection is tried up to three times.
        var connected = false;
        var error = string.Empty;
        for (var attempt = 0; attempt < 3 && !connected; attempt++)
        {
            connected = SshConnector.TryConnect(TestEnvironment.SshProfile(), out error, viaProxy);
        }

        // If all three attempts fail, the last error text becomes the assertion message.
        Assert.True(connected, error);

        runtime.Stop(1);
        // Once the tunnel is stopped, the same proxy setting must fail and give an error text.
        Assert.False(SshConnector.TryConnect(TestEnvironment.SshProfile(), out error, viaProxy));
        Assert.NotEmpty(error);
    }

    [AvaloniaFact]
    public void Llm_profiles_are_added_set_active_one_at_a_time_and_deleted()
    {
        var repository = new LlmProfileRepository(TestEnvironment.NewDatabase());
        var window = new SettingsWindow(repository);
        window.Show();
        foreach (var name in new[] { "Local", "Remote" })
        {
            // Only name and model are typed. The engine defaults to Ollama, so the address is
            // filled in by itself, as the check on the first profile shows.
            Click(window, "AddLlmButton");
            Assert.Equal("Add LLM", Find<TextBlock>(window, "LlmFormTitle").Text);
            Find<TextBox>(window, "LlmNameBox").Text = name;
            Find<TextBox>(window, "LlmModelBox").Text = "llama3";
            Click(window, "LlmSaveButton");
        }

        Assert.False(Find<Border>(window, "LlmFormPanel").IsVisible);
        Assert.Equal("http://localhost:11434", repository.LoadAll()[0].ApiAddress);

        // Matches a card button by its text and by the profile kept in its Tag, since every card
        // has Edit and Delete.
        void ClickCard(string profileName, string content) =>
            Find<StackPanel>(window, "LlmListPanel").GetLogicalDescendants().OfType<Button>()
                .First(x => Equals(x.Content, content) && ((LlmProfile)x.Tag!).Name == profileName)
                .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        ClickCard("Local", "Set active");
        // Making the second profile active clears the first, so exactly one stays active.
        ClickCard("Remote", "Set active");
        Assert.Equal(["Remote"], repository.LoadAll().Where(x => x.IsActive).Select(x => x.Name));
        Assert.Equal("Remote", repository.GetActive()!.Name);

        // Deleting the active profile leaves none active; the remaining profile is not promoted.
        ClickCard("Remote", "Delete");
        Assert.Equal(["Local"], repository.LoadAll().Select(x => x.Name));
        Assert.Null(repository.GetActive());
    }

    [AvaloniaFact]
    public void Llm_form_names_a_missing_model_and_saves_nothing()
    {
        var repository = new LlmProfileRepository(TestEnvironment.NewDatabase());
        var window = new SettingsWindow(repository);
        window.Show();
        Click(window, "AddLlmButton");
        Find<TextBox>(window, "LlmNameBox").Text = "Local";
        // Name is typed and engine and address come from the defaults, so only the model is
        // missing.
        Click(window, "LlmSaveButton");

        var error = Find<TextBlock>(window, "LlmFormError");
        Assert.True(error.IsVisible);
        Assert.Equal("Please fill in: model name.", error.Text);
        Assert.Empty(repository.LoadAll());
    }

    [AvaloniaFact]
    public void Reset_puts_appearance_proxy_and_colours_back_to_the_defaults()
    {
        var general = new GeneralSettingsRepository(TestEnvironment.NewDatabase());
        // The state is saved before the window opens, so the constructor shows it.
        general.Save(new GeneralSettingsState { TerminalFontSize = 20, ProxyType = "HTTP", ProxyHost = "p", TerminalErrorColor = "Magenta" });
        var window = new SettingsWindow(null, general);
        window.Show();
        Assert.Equal(20, Find<NumericUpDown>(window, "CharSizeInput").Value);
        Assert.Equal("Magenta", (Find<ComboBox>(window, "TcErrorCombo").SelectedItem as ComboBoxItem)?.Content);

        Click(window, "ResetSettingsButton");
        Assert.Equal(GeneralSettingsState.Default, general.Load());
        // 13 is the default font size the window is expected to show after the reset.
        Assert.Equal(13, Find<NumericUpDown>(window, "CharSizeInput").Value);
        Assert.Equal("None", (Find<ComboBox>(window, "ProxyTypeCombo").SelectedItem as ComboBoxItem)?.Content);
    }
}
