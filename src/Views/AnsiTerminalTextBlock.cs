/*
 * Draws a string holding ANSI color codes as colored monospace text. AnsiColorParser splits the
 * string into segments, and each segment is drawn left to right with its own brush. Changing
 * RawText makes Render run again.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.TextFormatting;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public class AnsiTerminalTextBlock : Control
{
    public static readonly StyledProperty<string> RawTextProperty =
        AvaloniaProperty.Register<AnsiTerminalTextBlock, string>(nameof(RawText), "");

    public string RawText
    {
        get => GetValue(RawTextProperty);
        set => SetValue(RawTextProperty, value);
    }

    static AnsiTerminalTextBlock()
    {
        // Without this handler, setting RawText would not cause a redraw, because the property is
        // not registered as affecting render.
        RawTextProperty.Changed.AddClassHandler<AnsiTerminalTextBlock>((x, e) => x.InvalidateVisual());
    }

    public override void Render(DrawingContext context)
    {
        base.Render(context);

        if (string.IsNullOrEmpty(RawText)) return;

        var segments = AnsiColorParser.Parse(RawText);
        double x = 0, y = 0;
        
        // Use a standard Terminal font
        var typeface = new Typeface("Cascadia Code,Consolas,Courier New,monospace");
        double fontSize = 13;

        foreach (var seg in segments)
        {
            if (string.IsNullOrEmpty(seg.Text)) continue;

            // Segments without a foreground color are drawn white. Otherwise the color string goes
            // to Color.Parse.
            var brush = seg.ForegroundColor != null 
                ? new SolidColorBrush(Color.Parse(seg.ForegroundColor)) 
                : new SolidColorBrush(Colors.White);

            var formattedText = new FormattedText(
                seg.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                typeface,
                fontSize,
                brush);

            context.DrawText(formattedText, new Point(x, y));
            x += formattedText.Width;
            
            // Basic wrapping logic for the terminal
            if (x > Bounds.Width - 20)
            {
                x = 0;
                y += fontSize + 2;
            }
        }
    }
}
