/*
 * Keeps a chat message observable and, for assistant messages, splits its Content into ordered
 * text and command blocks. Setting Role or Content recomputes SuggestedCommands, then
 * DisplayBlocks. Those changes in turn raise change notifications for the derived copy and display
 * properties. Parsing takes Command/EndCommand marker blocks first, then fenced code blocks that
 * do not overlap them and look like shell input. Text between the matches is split into prose and
 * lines starting with "$ " or "PS> ".
 */
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;

namespace SmartTerminal.Models;

public partial class ChatMessage : ObservableObject
{
    /// <summary>
    /// Matches a fenced block: "```bash\nls -la\n```" gives lang "bash" and cmd "ls -la\n". The
    /// body is lazy, so it ends at the next ``` fence.
    /// </summary>
    private static readonly Regex CommandCodeBlockRegex = new(
        @"```(?<lang>[^\r\n`]*)\s*\n(?<cmd>[\s\S]*?)```",
        RegexOptions.Compiled | RegexOptions.IgnoreCase);

    /// <summary>
    /// Matches a line reading Command, optionally wrapped in triple quotes, through the first later
    /// line reading EndCommand. The cmd group is everything between those two lines.
    /// </summary>
    private static readonly Regex CommandMarkerBlockRegex = new(
        @"(?ms)^\s*(?:""""""\s*)?Command(?:\s*"""""")?\s*$\s*(?<cmd>[\s\S]*?)\s*^\s*(?:""""""\s*)?EndCommand(?:\s*"""""")?\s*$",
        RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.Multiline);

    /// <summary>
    /// A fence whose trimmed language equals one of these, ignoring case, counts as commands
    /// whatever its body holds. "bash title" does not match.
    /// </summary>
    private static readonly string[] ShellLanguages =
    [
        "bash",
        "sh",
        "shell",
        "zsh",
        "powershell",
        "ps1",
        "cmd",
        "console",
        "pwsh"
    ];

    /// <summary>
    /// The trailing spaces matter: "ls -la" matches "ls ", but a bare "ls" line does not.
    /// </summary>
    private static readonly string[] CommandPrefixes =
    [
        "./",
        ".\\",
        "sudo ",
        "apt ",
        "apt-get ",
        "yum ",
        "dnf ",
        "pacman ",
        "zypper ",
        "apk ",
        "systemctl ",
        "service ",
        "git ",
        "docker ",
        "kubectl ",
        "helm ",
        "ssh ",
        "scp ",
        "rsync ",
        "curl ",
        "wget ",
        "npm ",
        "pnpm ",
        "yarn ",
        "npx ",
        "node ",
        "python ",
        "python3 ",
        "pip ",
        "pip3 ",
        "dotnet ",
        "pwsh ",
        "powershell ",
        "cmd ",
        "mkdir ",
        "rmdir ",
        "rm ",
        "cp ",
        "mv ",
        "cat ",
        "ls ",
        "dir ",
        "cd ",
        "type ",
        "echo ",
        "chmod ",
        "chown ",
        "find ",
        "grep ",
        "sed ",
        "awk ",
        "tar ",
        "unzip "
    ];

    /// <summary>
    /// Span of a matched block in the content, plus its raw command body before splitting into
    /// lines.
    /// </summary>
    private sealed record CommandMatch(int Index, int Length, string CommandText);

    [ObservableProperty]
    private string role = "assistant";

    [ObservableProperty]
    private string content = string.Empty;

    public DateTime TimestampUtc { get; init; } = DateTime.UtcNow;

    [ObservableProperty]
    private bool includeInRequest = true;

    /// <summary>
    /// Command texts with blanks removed and ordinal duplicates removed, in first-seen order.
    /// </summary>
    [ObservableProperty]
    private IReadOnlyList<string> suggestedCommands = Array.Empty<string>();

    [ObservableProperty]
    private IReadOnlyList<ChatMessageBlock> displayBlocks = Array.Empty<ChatMessageBlock>();

    /// <summary>
    /// Case-insensitive mapping. Any role other than user or system, including unknown ones, shows
    /// as Assistant.
    /// </summary>
    public string Author => Role.ToLowerInvariant() switch
    {
        "user" => "You",
        "system" => "System",
        _ => "Assistant"
    };

    public bool IsAssistant => string.Equals(Role, "assistant", StringComparison.OrdinalIgnoreCase);

    public bool HasSuggestedCommands => SuggestedCommands.Count > 0;

    /// <summary>
    /// Non-assistant messages copy their trimmed raw Content. Assistant messages join every text
    /// and command block with blank lines.
    /// </summary>
    public string CopyableContent
    {
        get
        {
            if (!IsAssistant)
            {
                return Content.Trim();
            }

            var parts = DisplayBlocks
                .Select(block => block.Text.Trim())
                .Where(text => !string.IsNullOrWhiteSpace(text));

            return string.Join("\n\n", parts).Trim();
        }
    }

    public bool CanCopyContent => IsAssistant && !string.IsNullOrWhiteSpace(CopyableContent);
    /// <summary>
    /// Only text blocks, separated by blank lines, so code and prompt lines are left out.
    /// </summary>
    public string ExplanationContent => string.Join(
        "\n\n",
        DisplayBlocks
            .Where(block => block.IsText)
            .Select(block => block.Text.Trim())
            .Where(text => !string.IsNullOrWhiteSpace(text)));

    public bool CanCopyExplanation => IsAssistant && !string.IsNullOrWhiteSpace(ExplanationContent);
    /// <summary>
    /// Command blocks one per line, ready to paste as a script.
    /// </summary>
    public string CommandsContent => string.Join(
        "\n",
        DisplayBlocks
            .Where(block => block.IsCommand)
            .Select(block => block.Text.Trim())
            .Where(text => !string.IsNullOrWhiteSpace(text)));

    public bool CanCopyCommands => IsAssistant && !string.IsNullOrWhiteSpace(CommandsContent);

    public string DisplayContent
    {
        get
        {
            if (!IsAssistant)
            {
                return Content;
            }

            var blockContent = string.Join(
                "\n\n",
                DisplayBlocks
                    .Where(block => block.IsText)
                    .Select(block => block.Text.Trim())
                    .Where(text => !string.IsNullOrWhiteSpace(text)));

            blockContent = blockContent.Trim();
            // Gives an assistant reply that holds only commands a visible placeholder instead of
            // an empty bubble.
            if (string.IsNullOrWhiteSpace(blockContent) && HasSuggestedCommands)
            {
                return "Suggested commands are shown below.";
            }

            return blockContent;
        }
    }

    /// <summary>
    /// Role changes which branch every derived getter takes, so all of them are re-announced.
    /// DisplayContent is announced through the DisplayBlocks change.
    /// </summary>
    partial void OnRoleChanged(string value)
    {
        OnPropertyChanged(nameof(Author));
        OnPropertyChanged(nameof(IsAssistant));
        OnPropertyChanged(nameof(CopyableContent));
        OnPropertyChanged(nameof(CanCopyContent));
        OnPropertyChanged(nameof(ExplanationContent));
        OnPropertyChanged(nameof(CanCopyExplanation));
        OnPropertyChanged(nameof(CommandsContent));
        OnPropertyChanged(nameof(CanCopyCommands));
        UpdateSuggestedCommands();
        UpdateDisplayBlocks();
    }

    /// <summary>
    /// The DisplayContent notification comes last, after both updates, so that the getter sees the
    /// new blocks and the new command list.
    /// </summary>
    partial void OnContentChanged(string value)
    {
        UpdateSuggestedCommands();
        UpdateDisplayBlocks();
        OnPropertyChanged(nameof(DisplayContent));
    }

    partial void OnSuggestedCommandsChanged(IReadOnlyList<string> value)
    {
        OnPropertyChanged(nameof(HasSuggestedCommands));
        OnPropertyChanged(nameof(DisplayContent));
    }

    partial void OnDisplayBlocksChanged(IReadOnlyList<ChatMessageBlock> value)
    {
        OnPropertyChanged(nameof(DisplayContent));
        OnPropertyChanged(nameof(CopyableContent));
        OnPropertyChanged(nameof(CanCopyContent));
        OnPropertyChanged(nameof(ExplanationContent));
        OnPropertyChanged(nameof(CanCopyExplanation));
        OnPropertyChanged(nameof(CommandsContent));
        OnPropertyChanged(nameof(CanCopyCommands));
    }

    /// <summary>
    /// Runs before UpdateDisplayBlocks. The DisplayContent placeholder depends on
    /// HasSuggestedCommands.
    /// </summary>
    private void UpdateSuggestedCommands()
    {
        if (!string.Equals(Role, "assistant", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(Content))
        {
            SuggestedCommands = Array.Empty<string>();
            return;
        }

        var commands = new List<string>();
        var blocks = ParseAssistantBlocks(Content);
        foreach (var block in blocks)
        {
            if (!block.IsCommand)
            {
                continue;
            }

            commands.Add(block.Text);
        }

        // If no command blocks were found, fall back to a plain scan for "$ " and "PS> " prompt
        // lines anywhere in Content.
        if (commands.Count == 0)
        {
            var lines = Content.Replace("\r", string.Empty).Split('\n');
            foreach (var rawLine in lines)
            {
                var line = rawLine.Trim();
                if (line.StartsWith("$ ", StringComparison.Ordinal))
                {
                    commands.Add(line[2..].Trim());
                    continue;
                }

                if (line.StartsWith("PS> ", StringComparison.OrdinalIgnoreCase))
                {
                    commands.Add(line[4..].Trim());
                }
            }
        }

        SuggestedCommands = commands
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }

    /// <summary>
    /// Empty or whitespace Content gives no blocks. Non-assistant content becomes one trimmed text
    /// block with no parsing.
    /// </summary>
    private void UpdateDisplayBlocks()
    {
        if (string.IsNullOrWhiteSpace(Content))
        {
            DisplayBlocks = Array.Empty<ChatMessageBlock>();
            return;
        }

        if (!string.Equals(Role, "assistant", StringComparison.OrdinalIgnoreCase))
        {
            DisplayBlocks =
            [
                ChatMessageBlock.TextBlock(Content.Trim())
            ];
            return;
        }

        var blocks = ParseAssistantBlocks(Content);
        // When parsing yields nothing, for example "```bash\n```" with an empty body, a single
        // text block built from DisplayContent is stored.
        DisplayBlocks = blocks.Count > 0
            ? blocks
            :
            [
                ChatMessageBlock.TextBlock(DisplayContent)
            ];
    }

    /// <summary>
    /// Walks the content with a cursor. Text before each match goes through AddTextBlocks. Each
    /// non-blank line of the match becomes its own command block. Any text after the last match is
    /// handled the same way as text between matches.
    /// </summary>
    private static List<ChatMessageBlock> ParseAssistantBlocks(string content)
    {
        var blocks = new List<ChatMessageBlock>();
        var commandMatches = GetCommandMatches(content);
        var cursor = 0;

        foreach (var match in commandMatches)
        {
            var command = match.CommandText.Trim();
            // The matches must be sorted and must not overlap. Otherwise cursor could pass
            // match.Index and the range would throw.
            AddTextBlocks(blocks, content[cursor..match.Index]);
            foreach (var line in SplitCommands(command))
            {
                blocks.Add(ChatMessageBlock.CommandBlock(line));
            }
            cursor = match.Index + match.Length;
        }

        AddTextBlocks(blocks, content[cursor..]);
        return blocks;
    }

    /// <summary>
    /// Marker blocks win. A fence overlapping any marker block is dropped. Matches from one regex
    /// never overlap each other, so the sorted result is free of overlaps.
    /// </summary>
    private static IReadOnlyList<CommandMatch> GetCommandMatches(string content)
    {
        var orderedMatches = CommandMarkerBlockRegex.Matches(content)
            .Cast<Match>()
            .Where(match => match.Success)
            .Select(match => new CommandMatch(match.Index, match.Length, match.Groups["cmd"].Value))
            .OrderBy(match => match.Index)
            .ToList();

        var matches = new List<CommandMatch>(orderedMatches);

        foreach (Match match in CommandCodeBlockRegex.Matches(content))
        {
            // Fences that look like prose, such as a C# or JSON sample, are also skipped below and
            // stay in the text.
            if (!match.Success || OverlapsAny(match.Index, match.Length, orderedMatches))
            {
                continue;
            }

            var language = match.Groups["lang"].Value.Trim();
            var commandText = match.Groups["cmd"].Value;

            if (!IsLikelyCommandBlock(language, commandText))
            {
                continue;
            }

            matches.Add(new CommandMatch(match.Index, match.Length, commandText));
        }

        return matches
            .OrderBy(match => match.Index)
            .ToArray();
    }

    /// <summary>
    /// Treats spans as half-open. For [10,30) and a fence at 30, nothing overlaps. A fence starting
    /// at 29 overlaps.
    /// </summary>
    private static bool OverlapsAny(int index, int length, IReadOnlyList<CommandMatch> matches)
    {
        var end = index + length;
        foreach (var match in matches)
        {
            var matchEnd = match.Index + match.Length;
            if (index < matchEnd && end > match.Index)
            {
                return true;
            }
        }

        return false;
    }

    private static bool IsLikelyCommandBlock(string language, string text)
    {
        // A known shell language is accepted even when the body is empty.
        if (ShellLanguages.Contains(language, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        // Without a known language, every non-blank line must look like a command, and a body with
        // no lines is rejected.
        var lines = SplitCommands(text).ToArray();
        if (lines.Length == 0)
        {
            return false;
        }

        return lines.All(IsLikelyCommandLine);
    }

    private static bool IsLikelyCommandLine(string line)
    {
        var trimmed = line.Trim();
        if (string.IsNullOrWhiteSpace(trimmed))
        {
            return false;
        }

        if (trimmed.StartsWith("$ ", StringComparison.Ordinal) ||
            trimmed.StartsWith("PS> ", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Backticks or triple quotes suggest markdown or quoted prose rather than a command, so
        // such a line is rejected before the prefix check.
        if (trimmed.Contains('`') || trimmed.Contains("\"\"\"", StringComparison.Ordinal))
        {
            return false;
        }

        if (CommandPrefixes.Any(prefix => trimmed.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)))
        {
            return true;
        }

        // As a last resort, shell operators such as pipes, &&, ; or spaced redirections mark a
        // line as a command.
        return trimmed.Contains('|') ||
               trimmed.Contains("&&", StringComparison.Ordinal) ||
               trimmed.Contains(";", StringComparison.Ordinal) ||
               trimmed.Contains(" > ", StringComparison.Ordinal) ||
               trimmed.Contains(" < ", StringComparison.Ordinal);
    }

    /// <summary>
    /// Within one segment, prose always comes first and prompt commands after it. For example,
    /// "Run:\n$ ls\ndone" gives text "Run:\ndone", then command "ls".
    /// </summary>
    private static void AddTextBlocks(List<ChatMessageBlock> blocks, string text)
    {
        var prose = RemovePromptCommandLines(text).Trim();
        if (!string.IsNullOrWhiteSpace(prose))
        {
            blocks.Add(ChatMessageBlock.TextBlock(prose));
        }

        foreach (var command in ExtractPromptCommandLines(text))
        {
            blocks.Add(ChatMessageBlock.CommandBlock(command));
        }
    }

    /// <summary>
    /// Drops \r, then removes lines that start with a prompt after trimming. The remaining lines
    /// keep their original indentation.
    /// </summary>
    private static string RemovePromptCommandLines(string text)
    {
        var lines = text.Replace("\r", string.Empty).Split('\n');
        return string.Join(
            "\n",
            lines.Where(line =>
            {
                var trimmed = line.Trim();
                return !trimmed.StartsWith("$ ", StringComparison.Ordinal) &&
                       !trimmed.StartsWith("PS> ", StringComparison.OrdinalIgnoreCase);
            }));
    }

    /// <summary>
    /// Yields each prompt line's command with the "$ " or "PS&gt; " prefix and surrounding spaces
    /// removed.
    /// </summary>
    private static IEnumerable<string> ExtractPromptCommandLines(string text)
    {
        var lines = text.Replace("\r", string.Empty).Split('\n');
        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.StartsWith("$ ", StringComparison.Ordinal))
            {
                yield return line[2..].Trim();
                continue;
            }

            if (line.StartsWith("PS> ", StringComparison.OrdinalIgnoreCase))
            {
                yield return line[4..].Trim();
            }
        }
    }

    /// <summary>
    /// For example, "$ git status\r\n\r\nEndCommand" gives just "git status". Blank lines, marker
    /// lines, lone triple quotes and one leading prompt are removed.
    /// </summary>
    private static IEnumerable<string> SplitCommands(string text)
    {
        return text
            .Replace("\r", string.Empty)
            .Split('\n')
            .Select(x => x.Trim())
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Where(x => !string.Equals(x, "Command", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x, "EndCommand", StringComparison.OrdinalIgnoreCase))
            .Where(x => !string.Equals(x, "\"\"\"", StringComparison.Ordinal))
            .Select(x =>
            {
                if (x.StartsWith("$ ", StringComparison.Ordinal))
                {
                    return x[2..].Trim();
                }

                if (x.StartsWith("PS> ", StringComparison.OrdinalIgnoreCase))
                {
                    return x[4..].Trim();
                }

                return x;
            });
    }
}
