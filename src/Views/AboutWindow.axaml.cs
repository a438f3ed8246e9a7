/*
 * Code-behind for an about dialog: one handler closes the window, and the other opens a fixed web
 * address in the system browser. It tries the shell first and, if that throws, falls back to the
 * platform's own launcher command, ignoring any second failure.
 */
using System;
using System.Diagnostics;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SmartTerminal.Views;

public partial class AboutWindow : Window
{
    public AboutWindow()
    {
        InitializeComponent();
    }

    private void CloseButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Close();
    }

    private void WebsiteButton_OnClick(object? sender, RoutedEventArgs e)
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName  = "https://vendor.example",
                UseShellExecute = true   // tells .NET to use the OS file handler
            });
        }
        catch
        {
            // Fallback for environments where UseShellExecute isn't enough
            try
            {
                // If no branch matches the running operating system, the fallback launches nothing
                // and the click has no effect.
                if (OperatingSystem.IsWindows())
                {
                    // This goes through cmd's start command because launching through the shell is
                    // the step that just failed.
                    Process.Start(new ProcessStartInfo("cmd", "/c start https://vendor.example")
                    {
                        UseShellExecute = false
                    });
                }
                else if (OperatingSystem.IsMacOS())
                {
                    Process.Start("open", "https://vendor.example");
                }
                else if (OperatingSystem.IsLinux())
                {
                    Process.Start("xdg-open", "https://vendor.example");
                }
            }
            catch
            {
                /* last resort — do nothing */
            }
        }
    }
}
