/*
 * An immutable piece of a message, tagged "text" or "command" by its factories. Kind is compared
 * ordinally and case-sensitively, so any other Kind makes both IsText and IsCommand false.
 */
namespace SmartTerminal.Models;

public sealed class ChatMessageBlock
{
    public string Kind { get; init; } = "text";
    public string Text { get; init; } = string.Empty;

    public bool IsText => string.Equals(Kind, "text", StringComparison.Ordinal);
    public bool IsCommand => string.Equals(Kind, "command", StringComparison.Ordinal);

    public static ChatMessageBlock TextBlock(string text)
    {
        return new ChatMessageBlock
        {
            Kind = "text",
            Text = text
        };
    }

    public static ChatMessageBlock CommandBlock(string text)
    {
        return new ChatMessageBlock
        {
            Kind = "command",
            Text = text
        };
    }
}
