/*
 * Turns raw terminal output into display lines, each tagged with a theme color hex. Parse drops
 * carriage returns, splits on newlines and strips ANSI escapes from each line only for
 * classification, keeping the raw text; CreateLine classifies its text exactly as passed. Both
 * resolve the seven theme colors through GeneralSettingsState.GetHex and then call Classify, which
 * tests categories in a fixed order: prompt, error, success, system, URL, IP, then normal. The
 * three regexes are source-generated through GeneratedRegex.
 */
using System.Text.RegularExpressions;

namespace SmartTerminal.Models;

/// <summary>
/// Strips ANSI control sequences from terminal output and maps each resulting line
/// to a theme color for syntax-aware display in the terminal window.
/// </summary>
public static partial class TerminalTextParser
{
    /// <summary>
    /// Removes ANSI escape sequences (CSI, BEL-terminated OSC and two-character escapes).
    /// </summary>
    public static string StripAnsi(string raw)
    {
        // Null and empty input both give string.Empty, so callers never receive null.
        if (string.IsNullOrEmpty(raw))
        {
            return string.Empty;
        }

        return AnsiEscapeRegex().Replace(raw, string.Empty);
    }

    /// <summary>
    /// Builds a single classified terminal line.
    /// </summary>
    public static TerminalLine CreateLine(string text, GeneralSettingsState colors)
    {
        // No ANSI stripping happens here, unlike Parse, so escape sequences in text take part in
        // keyword matching.
        var normalHex = GeneralSettingsState.GetHex(colors.TerminalNormalColor);
        var successHex = GeneralSettingsState.GetHex(colors.TerminalSuccessColor);
        var errorHex = GeneralSettingsState.GetHex(colors.TerminalErrorColor);
        var ipHex = GeneralSettingsState.GetHex(colors.TerminalIpColor);
        var promptHex = GeneralSettingsState.GetHex(colors.TerminalPromptColor);
        var urlHex = GeneralSettingsState.GetHex(colors.TerminalUrlColor);
        var systemHex = GeneralSettingsState.GetHex(colors.TerminalSystemColor);

        return new TerminalLine
        {
            Text = text,
            ColorHex = Classify(text, normalHex, successHex, errorHex, ipHex, promptHex, urlHex, systemHex)
        };
    }

    /// <summary>
    /// Parses raw terminal output into classified lines, retaining the original raw text.
    /// </summary>
    public static IEnumerable<TerminalLine> Parse(string raw, GeneralSettingsState colors)
    {
        var normalHex = GeneralSettingsState.GetHex(colors.TerminalNormalColor);
        var successHex = GeneralSettingsState.GetHex(colors.TerminalSuccessColor);
        var errorHex = GeneralSettingsState.GetHex(colors.TerminalErrorColor);
        var ipHex = GeneralSettingsState.GetHex(colors.TerminalIpColor);
        var promptHex = GeneralSettingsState.GetHex(colors.TerminalPromptColor);
        var urlHex = GeneralSettingsState.GetHex(colors.TerminalUrlColor);
        var systemHex = GeneralSettingsState.GetHex(colors.TerminalSystemColor);

        // Removing every \r first turns \r\n endings into \n; a trailing newline yields a final
        // empty line, e.g. "a\r\nb\n" gives "a", "b" and "", and the empty line classifies as
        // normal.
        foreach (var rawLine in raw.Replace("\r", "").Split('\n'))
        {
            // Only the cleaned copy is classified, so color codes wrapped around a word such as
            // "error" do not hide it from the keyword tests.
            var clean = StripAnsi(rawLine);
            var colorHex = Classify(clean, normalHex, successHex, errorHex, ipHex, promptHex, urlHex, systemHex);
            // As an iterator, this method does no work, including the color lookups above, until
            // the result is enumerated.
            yield return new TerminalLine { Text = rawLine, ColorHex = colorHex };
        }
    }

    private static string Classify(
        string line,
        string normalHex,
        string successHex,
        string errorHex,
        string ipHex,
        string promptHex,
        string urlHex,
        string sysHex)
    {
        var trimmed = line.TrimStart();
        if (trimmed.Length == 0)
        {
            return normalHex;
        }

        // Keyword tests run on a lowercased copy, so "ERROR" and "Error" match alike.
        var lower = trimmed.ToLowerInvariant();

        // Shell prompt: $, >, #, or common user@host prompt fragments
        if (lower.StartsWith("$ ", StringComparison.Ordinal) ||
            lower.StartsWith("> ", StringComparison.Ordinal) ||
            lower.StartsWith("# ", StringComparison.Ordinal) ||
            (lower.Contains('@') && (lower.Contains(":~") || lower.Contains(":/") || lower.EndsWith("$") || lower.EndsWith("# "))))
        {
            // Because prompts are tested first, "user@host:~$ grep error log" is colored as a
            // prompt, not an error.
            return promptHex;
        }

        // Errors
        if (lower.Contains("error") ||
            lower.Contains("fail") ||
            lower.Contains("denied") ||
            lower.Contains("refused") ||
            lower.Contains("unable to") ||
            lower.Contains("cannot") ||
            lower.Contains("no such file") ||
            lower.Contains("permission"))
        {
            // Matching is by substring, so words like "failover" or "permissions" also count, and
            // a line with both "connected" and "failed" becomes an error.
            return errorHex;
        }

        // Connection / success states
        if (lower.Contains("connected") ||
            lower.Contains("welcome") ||
            lower.Contains("enabled") ||
            lower.Contains("successfully") ||
            trimmed.StartsWith("✓") ||
            trimmed.StartsWith("✔"))
        {
            return successHex;
        }

        // System / MOTD information
        if (trimmed.StartsWith("*", StringComparison.Ordinal) ||
            trimmed.StartsWith("•", StringComparison.Ordinal) ||
            lower.Contains("system load") ||
            lower.Contains("usage of /") ||
            lower.Contains("memory usage") ||
            lower.Contains("swap usage") ||
            lower.Contains("processes:") ||
            lower.Contains("users logged") ||
            lower.Contains("last login"))
        {
            // A leading "*" or "•" is checked on the trimmed text, so indented bullets also count
            // as system information.
            return sysHex;
        }

        // URLs and IP addresses
        if (UrlRegex().IsMatch(line))
        {
            return urlHex;
        }

        if (IpAddressRegex().IsMatch(line))
        {
            return ipHex;
        }

        return normalHex;
    }

    /// <summary>
    /// Matches CSI sequences (ESC [ parameters, final letter), OSC sequences ending at BEL, and any
    /// other single character following ESC except "[".
    /// </summary>
    [GeneratedRegex(@"\x1B(?:\[[0-9;?=]*[A-Za-z]|\][^\x07]*\x07|[^[])")]
    private static partial Regex AnsiEscapeRegex();

    [GeneratedRegex(@"\b(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\.(?:25[0-5]|2[0-4]\d|[01]?\d\d?)\b")]
    private static partial Regex IpAddressRegex();

    /// <summary>
    /// The match runs to the next whitespace, so trailing punctuation like a closing parenthesis is
    /// included.
    /// </summary>
    [GeneratedRegex(@"https?://\S+", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRegex();
}
