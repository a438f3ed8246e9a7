/*
 * Modal yes/no confirmation dialog that shows a caller-supplied message and closes with true for
 * Yes or false for No, which a ShowDialog caller receives as its result.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace SmartTerminal.Views;

public partial class ConfirmDeleteWindow : Window
{
    public ConfirmDeleteWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Chains to the parameterless constructor so the XAML is loaded before the message TextBlock
    /// is looked up, and throws if that control is missing.
    /// </summary>
    public ConfirmDeleteWindow(string message) : this()
    {
        (this.FindControl<TextBlock>("MessageTextBlock")
            ?? throw new InvalidOperationException("MessageTextBlock was not found.")).Text = message;
    }

    private void YesButton_OnClick(object? sender, RoutedEventArgs e) => Close(true);

    private void NoButton_OnClick(object? sender, RoutedEventArgs e) => Close(false);
}
