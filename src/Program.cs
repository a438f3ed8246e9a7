using Avalonia;

namespace SmartTerminal;

internal static class Program
{
    /// <summary>
    /// Starts the desktop application with the classic desktop lifetime.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) =>
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>()
            .UsePlatformDetect()
            .LogToTrace();
}
