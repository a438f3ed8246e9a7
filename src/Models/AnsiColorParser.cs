/*
 * Converts terminal output that contains ANSI escape sequences into runs of text, each tagged with
 * foreground color, background color and bold. Parse first strips OSC sequences and every CSI
 * sequence not ending in 'm'. It then walks the remaining SGR sequences left to right, keeping the
 * current style in local variables. Text between sequences builds up in a buffer, and the buffer
 * is flushed as a segment whenever a handled code arrives. The color map and regexes are shared
 * read-only statics, and Parse keeps no state between calls.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace SmartTerminal.Models;

public static class AnsiColorParser
{
    /// <summary>
    /// Maps the sixteen foreground SGR codes to hex strings. Background codes are looked up here
    /// after subtracting 10, so this one table serves both.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<int, string> AnsiColorMap = new()
    {
        // Standard colors
        { 30, "#808080" }, { 31, "#FF5555" }, { 32, "#55FF55" }, { 33, "#FFFF55" },
        { 34, "#5555FF" }, { 35, "#FF55FF" }, { 36, "#55FFFF" }, { 37, "#FFFFFF" },
        // Bright colors
        { 90, "#555555" }, { 91, "#FF0000" }, { 92, "#00FF00" }, { 93, "#FFFF00" },
        { 94, "#0000FF" }, { 95, "#FF00FF" }, { 96, "#00FFFF" }, { 97, "#FFFFFF" }
    };

    /// <summary>
    /// Matches ESC [, then digits, semicolons or '?', then optional intermediate bytes and one
    /// final byte; Parse drops each match whose final byte is not 'm'.
    /// </summary>
    private static readonly Regex CsiRegex =
        new Regex("\\x1B\\[[0-9;?]*[ -/]*[@-~]", RegexOptions.Compiled);

    /// <summary>
    /// Runs from ESC ] up to a BEL or an ESC-backslash terminator; a sequence with neither
    /// terminator does not match and stays in the text.
    /// </summary>
    private static readonly Regex OscRegex =
        new Regex("\\x1B\\][^\\x07]*(?:\\x07|\\x1B\\\\)", RegexOptions.Compiled);

    /// <summary>
    /// One run of text with the style in effect when it was read; a null color means no SGR color
    /// was set.
    /// </summary>
    public class AnsiSegment
    {
        public string Text { get; set; } = string.Empty;
        public string? ForegroundColor { get; set; }
        public string? BackgroundColor { get; set; }
        public bool Bold { get; set; }
    }

    /// <summary>
    /// For example "\x1B[31mred\x1B[0m plain" yields "red" with foreground #FF5555, then " plain"
    /// with no colors and Bold false.
    /// </summary>
    public static System.Collections.Generic.List<AnsiSegment> Parse(string ansiText)
    {
        var result = new System.Collections.Generic.List<AnsiSegment>();

        if (string.IsNullOrEmpty(ansiText))
            return result;

        // Remove terminal control/query sequences that aren't SGR styling.
        ansiText = OscRegex.Replace(ansiText, string.Empty);
        // Keeps only sequences ending in 'm'; without this, a code such as ESC[2J would not match
        // the SGR pattern below and would be copied into the buffer as visible text.
        ansiText = CsiRegex.Replace(ansiText, m =>
            m.Value.EndsWith("m", StringComparison.Ordinal) ? m.Value : string.Empty);

        string? currentForeground = null;
        string? currentBackground = null;
        bool currentBold = false;
        var buffer = new StringBuilder();
        // The capture allows only digits and semicolons, so a sequence such as ESC[?1m does not
        // match and stays in the text.
        var pattern = @"\x1B\[([0-9;]*?)m";
        int lastIndex = 0;

        foreach (Match match in Regex.Matches(ansiText, pattern))
        {
            // Add text before the escape sequence
            if (match.Index > lastIndex)
            {
                buffer.Append(ansiText.Substring(lastIndex, match.Index - lastIndex));
            }

            // One sequence can hold several codes, applied in order: "1;31" sets bold, then
            // foreground 31.
            var codes = match.Groups[1].Value.Split(';');

            foreach (var code in codes)
            {
                // Empty parts come from ESC[m or a doubled ';' and are skipped, so a bare ESC[m
                // does not reset the style.
                if (string.IsNullOrEmpty(code)) continue;

                // Non-numeric or overflowing parts fail to parse and are ignored. Numbers outside
                // the handled codes, such as 38 or 4, are ignored too, and ignored codes neither
                // flush the buffer nor change the style.
                if (int.TryParse(code, out int codeNum))
                {
                    // Each handled code first flushes the buffer with the old style, so text never
                    // takes a style that was set after it.
                    if (codeNum == 0)
                    {
                        // Reset all attributes
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentForeground = null;
                        currentBackground = null;
                        currentBold = false;
                    }
                    else if (codeNum == 1)
                    {
                        // Bold
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentBold = true;
                    }
                    else if (codeNum == 22)
                    {
                        // Bold off
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentBold = false;
                    }
                    else if (codeNum == 39)
                    {
                        // Default foreground
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentForeground = null;
                    }
                    else if (codeNum == 49)
                    {
                        // Default background
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentBackground = null;
                    }
                    else if ((codeNum >= 30 && codeNum <= 37) || (codeNum >= 90 && codeNum <= 97))
                    {
                        // Foreground color
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        currentForeground = AnsiColorMap.TryGetValue(codeNum, out var fgColor) ? fgColor : null;
                    }
                    else if ((codeNum >= 40 && codeNum <= 47) || (codeNum >= 100 && codeNum <= 107))
                    {
                        // Background color
                        if (buffer.Length > 0)
                        {
                            result.Add(new AnsiSegment
                            {
                                Text = buffer.ToString(),
                                ForegroundColor = currentForeground,
                                BackgroundColor = currentBackground,
                                Bold = currentBold
                            });
                            buffer.Clear();
                        }
                        // For example 44 becomes 34 and 104 becomes 94, giving the same hex value
                        // as that foreground code.
                        int bgCode = codeNum - 10; // Convert to foreground equivalent
                        currentBackground = AnsiColorMap.TryGetValue(bgCode, out var bgColor) ? bgColor : null;
                    }
                }
            }

            // Moves past the whole sequence even when none of its codes was handled, so unknown
            // SGR sequences are still left out of the text.
            lastIndex = match.Index + match.Length;
        }

        // Add remaining text
        if (lastIndex < ansiText.Length)
        {
            // When no sequence matched, lastIndex is still 0, so the whole string is added here.
            buffer.Append(ansiText.Substring(lastIndex));
        }

        // The last segment uses the style left by the final sequence; a sequence with no text
        // after it adds no segment.
        if (buffer.Length > 0)
        {
            result.Add(new AnsiSegment
            {
                Text = buffer.ToString(),
                ForegroundColor = currentForeground,
                BackgroundColor = currentBackground,
                Bold = currentBold
            });
        }

        return result;
    }
}
