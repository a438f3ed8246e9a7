/*
 * Holds one line of terminal text with a hex color, and builds and caches its brush on first read.
 */
using Avalonia.Media;

namespace SmartTerminal.Models;

public sealed class TerminalLine
{
    public string Text { get; init; } = "";
    public string ColorHex { get; init; } = "#D4D4D4";

    private IBrush? _brush;
    public IBrush Brush
    {
        get
        {
            // An unparseable color falls back to white, which is cached, so the parse is never
            // retried.
            if (_brush is null)
            {
                try
                {
                    _brush = new SolidColorBrush(Color.Parse(ColorHex));
                }
                catch
                {
                    _brush = Brushes.White;
                }
            }
            return _brush;
        }
    }
}
