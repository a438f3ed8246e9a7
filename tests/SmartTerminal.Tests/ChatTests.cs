/*
 * Tests of the LLM chat: the streaming client, the chat panel of the main window, and the parsing
 * of assistant replies into text and command blocks. The network tests point an LlmProfile at
 * TestEnvironment.LlmAddress and expect the reply to echo the question, so their assertions depend
 * on what that endpoint returns. The parsing tests build ChatMessage values directly and read
 * their derived properties.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using SmartTerminal.Views;
using Xunit;

namespace SmartTerminal.Tests;

public sealed class ChatTests
{
    /// <summary>
    /// Engine and model name appear in the active-LLM label checked below.
    /// </summary>
    private static LlmProfile StubProfile(string address) => new() { Name = "stand-in", Engine = "Custom", ApiAddress = address, ModelName = "stub-model" };

    [Fact]
    public async Task Client_streams_the_answer_in_pieces()
    {
        var pieces = new List<string>();
        // The client is built with a null argument, and each chunk is collected as it arrives.
        await foreach (var piece in new LlmChatClient(null).StreamChatAsync(StubProfile(TestEnvironment.LlmAddress), [new ChatMessage { Role = "user", Content = "show disk usage" }]))
        {
            pieces.Add(piece);
        }

        // More than one piece shows the answer was streamed. The concatenation is checked, not any
        // single piece.
        Assert.True(pieces.Count > 1);
        Assert.StartsWith("You asked: show disk usage", string.Concat(pieces));
    }

    /// <summary>
    /// A main window over a new database whose only LLM profile is active.
    /// </summary>
    private static (MainWindow Window, MainWindowViewModel ViewModel) OpenWindow(string? llmAddress)
    {
        // Each call gets a new database, so no profiles are shared between tests.
        var database = TestEnvironment.NewDatabase();
        var llm = new LlmProfileRepository(database);
        if (llmAddress is not null)
        {
            // With an address, the single profile is added and made active; with null the window
            // has no LLM profile.
            llm.SetActive(llm.AddAndGetId(StubProfile(llmAddress)));
        }

        var viewModel = new MainWindowViewModel(database, AppConfigState.Default);
        var window = new MainWindow(new AppConfigRepository(database), AppConfigState.Default, new ConnectionRepository(database), llm, new GeneralSettingsRepository(database))
        {
            DataContext = viewModel
        };
        window.Show();
        return (window, viewModel);
    }

    private static void Ask(MainWindow window, string question)
    {
        var input = window.FindControl<TextBox>("ChatInputTextBox")!;
        input.Text = question;
        // Raises KeyDown with Enter directly on the input box, which sends the question.
        input.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent, Key = Key.Enter });
    }

    [AvaloniaFact]
    public async Task Enter_sends_the_question_and_the_streamed_answer_brings_a_suggested_command()
    {
        var (window, viewModel) = OpenWindow(TestEnvironment.LlmAddress);
        Assert.Equal("Active LLM: stand-in (Custom / stub-model)", viewModel.ActiveLlmLabel);
        Ask(window, "list files");
        // Busy is checked right after Enter, while the streamed answer is still pending.
        Assert.True(viewModel.IsChatBusy);
        await TestEnvironment.WaitUntilAsync(() => !viewModel.IsChatBusy);

        Assert.Equal(["user", "assistant"], viewModel.ChatMessages.Select(x => x.Role));
        Assert.Equal("list files", viewModel.ChatMessages[0].Content);
        var answer = viewModel.ChatMessages[1];
        // Exactly one suggested command is expected, and it also appears as a command block. The
        // input box is expected to be cleared after sending.
        Assert.Equal(["echo 'list files'"], answer.SuggestedCommands);
        Assert.Contains(answer.DisplayBlocks, x => x.IsCommand && x.Text == "echo 'list files'");
        Assert.Equal(string.Empty, window.FindControl<TextBox>("ChatInputTextBox")!.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task Missing_profile_and_an_error_status_give_system_messages()
    {
        var (noProfile, noProfileModel) = OpenWindow(null);
        Ask(noProfile, "hello");
        // Without a profile only a system message is added; the question is not kept as a user
        // message.
        Assert.Equal("system", Assert.Single(noProfileModel.ChatMessages).Role);
        noProfile.Close();

        // The appended "/missing" path makes the request fail. The user message stays, and a
        // system message carries the 404 status.
        var (window, viewModel) = OpenWindow(TestEnvironment.LlmAddress + "/missing");
        Ask(window, "hello");
        await TestEnvironment.WaitUntilAsync(() => !viewModel.IsChatBusy);
        Assert.Equal(["user", "system"], viewModel.ChatMessages.Select(x => x.Role));
        Assert.StartsWith("LLM request failed: 404", viewModel.ChatMessages[1].Content);
        window.Close();
    }
}

public sealed class ChatMessageParsingTests
{
    /// <summary>
    /// Assistant role matters: the last test shows that user content is not parsed for commands.
    /// </summary>
    private static ChatMessage Answer(string content) => new() { Role = "assistant", Content = content };

    [Fact]
    public void Fences_count_as_commands_by_shell_label_or_by_command_lines()
    {
        // A bash fence gives one command per line and one command block per line, between the text
        // blocks before and after it.
        var labelled = Answer("Try this:\n```bash\nuptime\nfree -h\n```\nDone.");
        Assert.Equal(["uptime", "free -h"], labelled.SuggestedCommands);
        Assert.Equal(["text", "command", "command", "text"], labelled.DisplayBlocks.Select(x => x.Kind));

        // An unlabelled fence counts when its lines read as commands, while a python fence stays
        // text.
        var unlabelled = Answer("```\nls -la\ngrep x file | wc -l\n```");
        Assert.Equal(["ls -la", "grep x file | wc -l"], unlabelled.SuggestedCommands);

        var code = Answer("```python\nprint('hi')\n```");
        Assert.Empty(code.SuggestedCommands);
        Assert.All(code.DisplayBlocks, x => Assert.True(x.IsText));
    }

    [Fact]
    public void Command_markers_and_prompt_lines_become_commands()
    {
        // Marker lines "Command" and "EndCommand" around a prompt line give one command with the
        // "$ " prefix removed.
        var marked = Answer("Restart it:\nCommand\n$ sudo systemctl restart nginx\nEndCommand\n");
        Assert.Equal(["sudo systemctl restart nginx"], marked.SuggestedCommands);

        // Lines starting with "$ " or "PS> " become commands without the prompt. The remaining
        // lines, joined by one newline, form ExplanationContent.
        var prompts = Answer("First check:\n$ df -h\nthen\nPS> Get-Process");
        Assert.Equal(["df -h", "Get-Process"], prompts.SuggestedCommands);
        Assert.Equal("First check:\nthen", prompts.ExplanationContent);
    }

    [Fact]
    public void Copy_texts_split_explanation_and_commands_for_assistant_messages_only()
    {
        var answer = Answer("Check disk:\n```sh\ndf -h\n```\nAnd memory:\n```bash\nfree -m\n```");
        // ExplanationContent joins the text around the fences with a blank line, and
        // CommandsContent joins the commands with one newline. CopyableContent keeps the whole
        // reply in order, with blank lines between its parts.
        Assert.Equal("Check disk:\n\nAnd memory:", answer.ExplanationContent);
        Assert.Equal("df -h\nfree -m", answer.CommandsContent);
        Assert.Equal("Check disk:\n\ndf -h\n\nAnd memory:\n\nfree -m", answer.CopyableContent);
        Assert.True(answer.CanCopyCommands);

        // A user message containing a prompt line gives no commands, offers no copy, and its
        // author reads "You".
        var user = new ChatMessage { Role = "user", Content = "$ ls" };
        Assert.Empty(user.SuggestedCommands);
        Assert.False(user.CanCopyContent);
        Assert.Equal("You", user.Author);
    }
}
