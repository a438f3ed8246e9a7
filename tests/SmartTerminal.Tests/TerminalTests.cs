/*
 * Tests the terminal stack at three levels. A live SSH session runs against the server whose
 * address TestEnvironment reads from the environment. The main window's connection rows and
 * terminal panel are driven on Avalonia's headless platform. The emulator and the two text parsers
 * are fed fixed escape strings and need no network. The live tests poll, because shell output and
 * connection state arrive asynchronously, and the window tests pump the UI dispatcher through
 * TestEnvironment.WaitUntilAsync while they wait.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class TerminalTests
{
    [Fact]
    public async Task Command_output_comes_back_on_the_emulated_screen()
    {
        using var session = new SshTerminalSession();
        session.Connect(TestEnvironment.SshProfile(), GeneralSettingsState.Default, 100, 30);
        var emulator = new Vt100TerminalEmulator(30, 100);
        // The shell expands $((6*7)), so "result-42" can only appear as command output; the echoed
        // command line itself still shows the unexpanded text.
        session.SendLine("echo result-$((6*7))");

        var screen = string.Empty;
        // Output arrives in chunks, so the loop polls every 100 ms for at most 100 rounds, about
        // ten seconds, feeding each chunk into the same emulator and checking the screen it
        // returns.
        for (var i = 0; i < 100 && !screen.Contains("result-42"); i++)
        {
            await Task.Delay(100);
            screen = emulator.Process(session.ReadAvailable());
        }

        Assert.Contains("result-42", screen);
        Assert.True(session.IsConnected);
    }

    [AvaloniaFact]
    public async Task Connect_button_opens_the_shell_in_the_terminal_panel_and_disconnects_again()
    {
        var database = TestEnvironment.NewDatabase();
        var connections = new ConnectionRepository(database);
        var profile = TestEnvironment.SshProfile();
        connections.AddAndGetId(profile);
        var wrong = TestEnvironment.SshProfile("wrong-password");
        // This second row copies host, port and user from the good profile, so only the password
        // makes its connect fail.
        connections.AddAndGetId(new ConnectionProfile { Name = "wrong", Host = wrong.Host, Port = wrong.Port, Username = wrong.Username, Password = wrong.Password });
        var viewModel = new MainWindowViewModel(database, AppConfigState.Default);
        var window = new MainWindow(new AppConfigRepository(database), AppConfigState.Default, connections, null, null) { DataContext = viewModel };
        window.Show();
        var rows = window.FindControl<Control>("ConnectionsPanel")!;
        // Finds a row's button by its caption and by the Name of the ConnectionListItem in its
        // Tag, then raises Click as a real press would.
        void ClickRowButton(string name, string content) => rows.GetLogicalDescendants().OfType<Button>()
            .First(x => Equals(x.Content, content) && ((ConnectionListItem)x.Tag!).Name == name)
            .RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        // The panel's text is its TextBlock lines joined with newlines.
        string Screen() => string.Join("\n", window.FindControl<StackPanel>("TerminalOutputPanel")!.Children.OfType<TextBlock>().Select(x => x.Text));

        ClickRowButton("wrong", "Connect");
        // A failed connect reports into the terminal panel and must leave every row disconnected.
        await TestEnvironment.WaitUntilAsync(() => Screen().Contains("SSH connection failed"));
        Assert.DoesNotContain(viewModel.ConnectionItems, x => x.IsConnected);

        ClickRowButton("test server", "Connect");
        // Waiting for HasDocker as well as the session keeps the later assertions from racing the
        // update that sets it.
        await TestEnvironment.WaitUntilAsync(() => viewModel.IsTerminalConnected && viewModel.ConnectionItems.Any(x => x.HasDocker));
        var input = window.FindControl<TextBox>("TerminalInputTextBox")!;
        input.Text = "echo window-$((6*7))";
        // Enter sends the box's text to the shell and empties the box; the emptiness is checked
        // only after the output is back.
        input.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
        await TestEnvironment.WaitUntilAsync(() => Screen().Contains("window-42"));
        Assert.Equal("", input.Text);

        ClickRowButton("test server", "Disconnect");
        // Disconnect takes effect at once, with no waiting, and clears both the connected and the
        // Docker flags on every row.
        Assert.False(viewModel.IsTerminalConnected);
        Assert.DoesNotContain(viewModel.ConnectionItems, x => x.IsConnected || x.HasDocker);
        window.Close();
    }

    [Fact]
    public void Wrong_password_throws_and_leaves_the_session_disconnected()
    {
        using var session = new SshTerminalSession();
        // A failed login surfaces as an exception; afterwards Disconnect must not throw and the
        // session must read back empty.
        Assert.ThrowsAny<Exception>(() => session.Connect(TestEnvironment.SshProfile("wrong-password")));
        session.Disconnect();
        Assert.False(session.IsConnected);
        Assert.Equal(string.Empty, session.ReadAvailable());
    }
}

public sealed class Vt100TerminalEmulatorTests
{
    /// <summary>
    /// One string per rendered row with CR removed and trailing blanks trimmed, so empty cells
    /// don't count.
    /// </summary>
    private static string[] Rows(Vt100TerminalEmulator emulator) =>
        emulator.Render().Split('\n').Select(x => x.TrimEnd('\r').TrimEnd()).ToArray();

    [Fact]
    public void Cursor_moves_place_text_where_the_sequences_say()
    {
        var emulator = new Vt100TerminalEmulator(10, 40);
        // Hidden cursor, so the render shows no cursor mark.
        emulator.Process("\x1b[?25l\x1b[3;5HX\x1b[2AY\x1b[3CZ\x1b[1;1HA\x1b[2DB");
        // Trace: X lands at row 3 column 5, then the cursor moves up two rows and Y lands at
        // column 6, three steps right puts Z at column 10, A lands at home, and moving back two
        // stops at column 1, so B overwrites A.
        Assert.Equal(["B    Y   Z", "", "    X"], Rows(emulator));
    }

    [Fact]
    public void Erase_line_and_display_clear_the_cells_their_mode_names()
    {
        var emulator = new Vt100TerminalEmulator(10, 40);
        emulator.Process("\x1b[?25labcdef\r\nsecond\r\nthird\x1b[1;3H\x1b[K");
        // The cursor goes to row 1 column 3, and erase-line with no mode clears from there to the
        // row's end, leaving "ab".
        Assert.Equal(["ab", "second", "third"], Rows(emulator));

        emulator.Process("\x1b[2;3H\x1b[1K");
        // Mode 1 clears from the row start through the cursor, so row 2 columns 1 to 3 blank and
        // "ond" remains.
        Assert.Equal(["ab", "   ond", "third"], Rows(emulator));

        emulator.Process("\x1b[2;2H\x1b[J");
        // Erase-display clears from row 2 column 2 onward; that row's first cell was already
        // blank, so it trims to empty, and the cleared row 3 no longer renders.
        Assert.Equal(["ab", ""], Rows(emulator));
    }

    [Fact]
    public void Scroll_region_scrolls_only_its_rows_and_full_screen_scroll_keeps_scrollback()
    {
        var emulator = new Vt100TerminalEmulator(10, 40);
        emulator.Process("\x1b[?25ltop\x1b[5;1Hbottom\x1b[2;4r1\r\n2\r\n3\r\n4");
        // The region covers rows 2 to 4: 1, 2 and 3 fill it, the newline at its bottom scrolls
        // only those rows so 1 drops out, and 4 takes the last row, while "top" and "bottom" stay
        // put.
        Assert.Equal(["top", "2", "3", "4", "bottom"], Rows(emulator));

        var full = new Vt100TerminalEmulator(10, 40);
        // Twelve lines on ten rows scroll two off the top, yet the render keeps them, so it starts
        // at 1.
        full.Process("\x1b[?25l" + string.Join("\r\n", Enumerable.Range(1, 12)));
        var rows = Rows(full);
        Assert.Equal(12, rows.Length);
        Assert.Equal("1", rows[0]);
        Assert.Equal("12", rows[^1]);
    }

    [Fact]
    public void Alternate_screen_hides_the_main_screen_and_gives_it_back_with_the_cursor()
    {
        var emulator = new Vt100TerminalEmulator(10, 40);
        // Mode 1049 switches to a separate screen, so "main" disappears from the render.
        emulator.Process("\x1b[?25lmain\x1b[?1049hfull-screen app");
        Assert.True(emulator.IsAlternateScreen);
        Assert.Equal("full-screen app", Rows(emulator)[0]);
        Assert.DoesNotContain("main", emulator.Render());

        emulator.Process("\x1b[?1049l!");
        Assert.False(emulator.IsAlternateScreen);
        // Leaving the mode restores the main screen and its cursor just after "main", so "!"
        // continues that line.
        Assert.Equal(["main!"], Rows(emulator));
    }

    [Fact]
    public void Private_modes_switch_cursor_keys_and_bracketed_paste()
    {
        var emulator = new Vt100TerminalEmulator(10, 40);
        // Private mode 1 sets application cursor keys and 2004 sets bracketed paste; h sets each
        // flag and l clears it.
        emulator.Process("\x1b[?1h\x1b[?2004h");
        Assert.True(emulator.ApplicationCursorKeys);
        Assert.True(emulator.BracketedPasteMode);
        emulator.Process("\x1b[?1l\x1b[?2004l");
        Assert.False(emulator.ApplicationCursorKeys);
        Assert.False(emulator.BracketedPasteMode);
    }
}

public sealed class TerminalTextParserTests
{
    private static string ColorOf(string line) =>
        TerminalTextParser.Parse(line, GeneralSettingsState.Default).Single().ColorHex;

    private static string Hex(string name) => GeneralSettingsState.GetHex(name);

    [Fact]
    public void Lines_get_the_colour_of_the_first_class_that_matches()
    {
        var colors = GeneralSettingsState.Default;
        // The asserts run from the highest-ranked class down: the prompt line wins although it
        // contains "failed", and the URL line wins over the IP address it also holds.
        Assert.Equal(Hex(colors.TerminalPromptColor), ColorOf("user@host:~$ rm missing failed"));
        Assert.Equal(Hex(colors.TerminalErrorColor), ColorOf("Connection failed"));
        Assert.Equal(Hex(colors.TerminalSuccessColor), ColorOf("disconnected"));
        Assert.Equal(Hex(colors.TerminalSystemColor), ColorOf(" * Documentation: see the manual"));
        Assert.Equal(Hex(colors.TerminalUrlColor), ColorOf("see https://example.org at 10.0.0.1"));
        Assert.Equal(Hex(colors.TerminalIpColor), ColorOf("inet 10.0.0.1/24"));
        Assert.Equal(Hex(colors.TerminalNormalColor), ColorOf("total 12"));
    }

    [Fact]
    public void Parse_classifies_stripped_text_but_keeps_the_raw_line()
    {
        // Both CRLF and LF end a line, and the trailing newline yields a third, empty entry; the
        // colour comes from the stripped text while Text keeps the escapes.
        var lines = TerminalTextParser.Parse("\x1b[31merror: x\x1b[0m\r\nplain\n", GeneralSettingsState.Default).ToList();
        Assert.Equal(3, lines.Count);
        Assert.Equal("\x1b[31merror: x\x1b[0m", lines[0].Text);
        Assert.Equal(Hex(GeneralSettingsState.Default.TerminalErrorColor), lines[0].ColorHex);
        Assert.Equal("error: x", TerminalTextParser.StripAnsi(lines[0].Text));
        Assert.Equal(string.Empty, lines[2].Text);
    }
}

public sealed class AnsiColorParserTests
{
    [Fact]
    public void Sgr_codes_split_the_text_into_styled_segments()
    {
        // The clear-screen sequence yields no segment, 0 restores defaults, 42 sets a background,
        // and 39;49 returns both colours to null.
        var segments = AnsiColorParser.Parse("\x1b[2Jplain \x1b[1;31mred\x1b[m still\x1b[0m \x1b[42mbg\x1b[39;49mend");
        Assert.Collection(segments,
            s => Assert.Equal(("plain ", null, false), (s.Text, s.ForegroundColor, s.Bold)),
            s => Assert.Equal(("red still", "#FF5555", true), (s.Text, s.ForegroundColor, s.Bold)),
            s => Assert.Equal((" ", null, false), (s.Text, s.ForegroundColor, s.Bold)),
            s => Assert.Equal(("bg", "#55FF55"), (s.Text, s.BackgroundColor)),
            s => Assert.Equal(("end", null, null), (s.Text, s.ForegroundColor, s.BackgroundColor)));
    }
}
