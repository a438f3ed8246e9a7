/*
 * Builds two Avalonia item templates for the chat pane in code. One is a chat message view that
 * shows either plain text or a command card, depending on bound flags. The other is a standalone
 * command card bound to its data context. Both builders find the owning MainWindow through the
 * IRootObjectProvider service. They wire run and copy buttons to that window's click handlers and
 * pass the command through each button's Tag. Each call builds a new control tree, so every
 * templated item gets its own controls and bindings.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Interactivity;
using System;
using Avalonia.Markup.Xaml;
using Renci.SshNet;
using Renci.SshNet.Common;
using SmartTerminal.Models;
using SmartTerminal.ViewModels;
using Avalonia.Threading;
using Markdig;

namespace SmartTerminal.Views;

public partial class MainWindow : Window
{
    private partial class ChatViewBuilders
    {
        /// <summary>
        /// Returns an outer grid that holds the message text block and the command card as
        /// siblings. Button wiring needs the MainWindow instance, so the root lookup comes first.
        /// </summary>
        public static object BuildChatMessageView(IServiceProvider e)
        {
            // The cast throws InvalidCastException if the template's root object is not a
            // MainWindow. If GetService returns null, the cast to the interface gives null, so
            // reading RootObject throws NullReferenceException.
            var root = (MainWindow)((IRootObjectProvider)e.GetService(typeof(IRootObjectProvider))!).RootObject;

            var grid = new Grid();

            var messageText = new SelectableTextBlock();
            grid.Children.Add(messageText);
            // IsText and IsCommand are read from the item's data context; if both are true the
            // two children overlap because no rows are defined on the outer grid.
            messageText.Bind(Visual.IsVisibleProperty, new Binding("IsText"));
            messageText.Bind(TextBlock.TextProperty, new Binding("Text"));
            messageText.TextWrapping = TextWrapping.Wrap;
            messageText.Classes.Add("chat-message-content");
            // The 4-unit bottom margin separates plain messages from whatever item follows them in
            // the list.
            messageText.Margin = new Thickness(0, 0, 0, 4);

            var commandCard = new Border();
            grid.Children.Add(commandCard);
            commandCard.Bind(Visual.IsVisibleProperty, new Binding("IsCommand"));
            commandCard.Classes.Add("chat-command-card");
            commandCard.BorderThickness = new Thickness(1, 1, 1, 1);
            commandCard.CornerRadius = new CornerRadius(6, 6, 6, 6);
            commandCard.Padding = new Thickness(8, 8, 8, 8);
            commandCard.Margin = new Thickness(0, 2, 0, 8);

            var cardGrid = new Grid();
            commandCard.Child = cardGrid;
            // Two Auto rows stack the command text above the buttons, each sized to its content,
            // with a 6-unit gap from RowSpacing.
            cardGrid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(0, GridUnitType.Auto))
            };
            cardGrid.RowSpacing = 6;

            var commandText = new SelectableTextBlock();
            cardGrid.Children.Add(commandText);
            Grid.SetRow(commandText, 0);
            commandText.Classes.Add("chat-command-text");
            // The card text and both button tags bind to Text, the same value the plain text
            // block shows, so the command run or copied is exactly the displayed text.
            commandText.Bind(TextBlock.TextProperty, new Binding("Text"));
            commandText.TextWrapping = TextWrapping.Wrap;

            var buttonPanel = new StackPanel();
            cardGrid.Children.Add(buttonPanel);
            Grid.SetRow(buttonPanel, 1);
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.Spacing = 6;
            // With Horizontal orientation and Spacing 6, the two buttons sit side by side against
            // the card's right edge.
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;

            var runButton = new Button();
            buttonPanel.Children.Add(runButton);
            runButton.Classes.Add("chat-command-run-btn");
            runButton.Content = "Run in Terminal";
            runButton.Bind(Control.TagProperty, new Binding("Text"));
            // The final false means the handler does not run for clicks already marked handled.
            // Direct plus Bubble covers a Click raised on this button itself.
            runButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.RunSuggestedCommandButton_OnClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            runButton.FontSize = 11;
            runButton.Padding = new Thickness(8, 4, 8, 4);

            var copyButton = new Button();
            buttonPanel.Children.Add(copyButton);
            copyButton.Classes.Add("chat-command-copy-btn");
            copyButton.Content = "Copy";
            copyButton.Bind(Control.TagProperty, new Binding("Text"));
            copyButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.CopySuggestedCommandButton_OnClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            copyButton.FontSize = 11;
            copyButton.Padding = new Thickness(8, 4, 8, 4);

            // Both children stay in the tree, and only their bound visibility changes, so
            // switching IsText or IsCommand needs no rebuild.
            return grid;
        }

        /// <summary>
        /// Uses the same card layout as the chat template but has no outer grid, no visibility
        /// binding and no outer margin, so the card is always visible.
        /// </summary>
        public static object BuildCommandCardView(IServiceProvider e)
        {
            var root = (MainWindow)((IRootObjectProvider)e.GetService(typeof(IRootObjectProvider))!).RootObject;

            var commandCard = new Border();
            commandCard.Classes.Add("chat-command-card");
            commandCard.BorderThickness = new Thickness(1, 1, 1, 1);
            commandCard.CornerRadius = new CornerRadius(6, 6, 6, 6);
            commandCard.Padding = new Thickness(8, 8, 8, 8);

            var cardGrid = new Grid();
            commandCard.Child = cardGrid;
            cardGrid.RowDefinitions = new RowDefinitions
            {
                new RowDefinition(new GridLength(0, GridUnitType.Auto)),
                new RowDefinition(new GridLength(0, GridUnitType.Auto))
            };
            cardGrid.RowSpacing = 6;

            var commandText = new SelectableTextBlock();
            cardGrid.Children.Add(commandText);
            Grid.SetRow(commandText, 0);
            commandText.Classes.Add("chat-command-text");
            // A Binding with no path binds to the whole data context, so the item itself supplies
            // the command string rather than a Text property.
            commandText.Bind(TextBlock.TextProperty, new Binding());
            commandText.TextWrapping = TextWrapping.Wrap;

            var buttonPanel = new StackPanel();
            cardGrid.Children.Add(buttonPanel);
            Grid.SetRow(buttonPanel, 1);
            buttonPanel.Orientation = Orientation.Horizontal;
            buttonPanel.Spacing = 6;
            buttonPanel.HorizontalAlignment = HorizontalAlignment.Right;

            var runButton = new Button();
            buttonPanel.Children.Add(runButton);
            runButton.Classes.Add("chat-command-run-btn");
            runButton.Content = "▶ Run in Terminal";
            // The run and copy buttons reuse the chat template's handlers, which is why the tag
            // carries the command text just as Text does there.
            runButton.Bind(Control.TagProperty, new Binding());
            runButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.RunSuggestedCommandButton_OnClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            runButton.FontSize = 11;
            runButton.Padding = new Thickness(8, 4, 8, 4);

            var copyButton = new Button();
            buttonPanel.Children.Add(copyButton);
            copyButton.Classes.Add("chat-command-copy-btn");
            copyButton.Content = "📋 Copy";
            // Like the run button, the copy button's Tag holds the entire data context, which the
            // shared copy handler receives as the command.
            copyButton.Bind(Control.TagProperty, new Binding());
            copyButton.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.CopySuggestedCommandButton_OnClick), RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            copyButton.FontSize = 11;
            copyButton.Padding = new Thickness(8, 4, 8, 4);

            // The border is returned directly and becomes the root control of each item built from
            // this template.
            return commandCard;
        }
    }
}
