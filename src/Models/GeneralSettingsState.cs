namespace SmartTerminal.Models;

/// <summary>
/// Program-wide settings: terminal appearance, the proxy that every SSH connection goes through,
/// and the colour names used to classify terminal lines.
/// </summary>
public sealed record GeneralSettingsState
{
    /// <summary>
    /// Colour names the settings window offers, each with the hex value the terminal draws.
    /// </summary>
    private static readonly Dictionary<string, string> ColorHexByName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["White"] = "#FFFFFF",
        ["Light Gray"] = "#D4D4D4",
        ["Gray"] = "#9CA3AF",
        ["Green"] = "#22C55E",
        ["Amber"] = "#F59E0B",
        ["Cyan"] = "#22D3EE",
        ["Yellow"] = "#FACC15",
        ["Red"] = "#EF4444",
        ["Blue"] = "#60A5FA",
        ["Magenta"] = "#E879F9"
    };

    public static GeneralSettingsState Default { get; } = new();

    public static IReadOnlyList<string> ColorNames { get; } = ColorHexByName.Keys.ToArray();

    public int TerminalFontSize { get; init; } = 13;
    public string TerminalCharColor { get; init; } = "White";
    public string ProxyType { get; init; } = "None";
    public string ProxyHost { get; init; } = string.Empty;
    public int ProxyPort { get; init; } = 1080;
    public string TerminalNormalColor { get; init; } = "Light Gray";
    public string TerminalSuccessColor { get; init; } = "Green";
    public string TerminalErrorColor { get; init; } = "Red";
    public string TerminalIpColor { get; init; } = "Cyan";
    public string TerminalPromptColor { get; init; } = "Yellow";
    public string TerminalUrlColor { get; init; } = "Blue";
    public string TerminalSystemColor { get; init; } = "Gray";

    /// <summary>
    /// Gives "#RRGGBB" for a known colour name; an unknown or empty name gives light gray.
    /// </summary>
    public static string GetHex(string? colorName) =>
        colorName is not null && ColorHexByName.TryGetValue(colorName.Trim(), out var hex) ? hex : "#D4D4D4";
}
