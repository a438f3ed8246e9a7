/*
 * Builds, in code, the visual tree for one chat message: a bordered card with an author header, a
 * copy button, a right-click copy menu, a list of display blocks and a suggested-commands section.
 * Every binding uses a relative path, so it resolves against the message object that becomes the
 * card's DataContext. The service provider supplies the root MainWindow, whose handlers receive
 * every copy click. Nested item templates call BuildChatMessageView and BuildCommandCardView with
 * the same provider.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using System;

namespace SmartTerminal.Views;

public partial class MainWindow : Window
{
    private partial class ChatViewBuilders
    {
        public static object BuildMessageView(IServiceProvider serviceProvider)
        {
            // Both the service lookup and the cast assume a XAML context whose root object is a
            // MainWindow. If the service is absent or the root is another type, this throws before
            // any control is built.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider))!;
            var window = (MainWindow)rootProvider.RootObject;

            // Local helper that captures window. Each item's Tag is bound to the text it copies,
            // and its IsEnabled is bound to the matching flag. All three items share one click
            // handler.
            MenuItem CreateCopyMenuItem(string header, string enabledPath, string textPath)
            {
                var item = new MenuItem { Header = header };
                item.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
                item.Bind(Control.TagProperty, new Binding(textPath));
                // Registering for both Direct and Bubble routing lets the handler run whether the
                // click is raised on the item itself or bubbles up from a child.
                item.AddHandler(MenuItem.ClickEvent,
                    new EventHandler<RoutedEventArgs>(window.CopyChatTextMenuItem_OnClick),
                    RoutingStrategies.Direct | RoutingStrategies.Bubble);
                return item;
            }

            var card = new Border
            {
                BorderThickness = new Thickness(1, 1, 1, 1),
                CornerRadius = new CornerRadius(6, 6, 6, 6),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            // The class name lets styles target message cards without touching other borders.
            card.Classes.Add("chat-message-card");

            var contextMenu = new ContextMenu();
            // Each item is disabled when its part is missing, for example "Copy commands only"
            // while CanCopyCommands is false.
            contextMenu.Items.Add(CreateCopyMenuItem("Copy all", "CanCopyContent", "CopyableContent"));
            contextMenu.Items.Add(CreateCopyMenuItem("Copy explanation only", "CanCopyExplanation", "ExplanationContent"));
            contextMenu.Items.Add(CreateCopyMenuItem("Copy commands only", "CanCopyCommands", "CommandsContent"));
            card.ContextMenu = contextMenu;

            var body = new StackPanel { Spacing = 8 };
            card.Child = body;

            // The star column gives the author all the remaining width. The Auto column keeps the
            // copy button at its natural size however long the author name is.
            var header = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions
                {
                    new ColumnDefinition(new GridLength(1, GridUnitType.Star)),
                    new ColumnDefinition(GridLength.Auto)
                },
                ColumnSpacing = 8
            };
            body.Children.Add(header);

            var author = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(author, 0);
            author.Classes.Add("chat-message-author");
            author.Bind(TextBlock.TextProperty, new Binding("Author"));
            header.Children.Add(author);

            var copyButton = new Button
            {
                Content = "Copy response",
                FontSize = 11,
                Padding = new Thickness(8, 4, 8, 4)
            };
            Grid.SetColumn(copyButton, 1);
            copyButton.Classes.Add("chat-command-copy-btn");
            // The button shows only when CanCopyContent is true. It copies the same
            // CopyableContent as the "Copy all" menu item.
            copyButton.Bind(Visual.IsVisibleProperty, new Binding("CanCopyContent"));
            copyButton.Bind(Control.TagProperty, new Binding("CopyableContent"));
            copyButton.AddHandler(Button.ClickEvent,
                new EventHandler<RoutedEventArgs>(window.CopyChatMessageButton_OnClick),
                RoutingStrategies.Direct | RoutingStrategies.Bubble);
            header.Children.Add(copyButton);

            var blocks = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildChatMessageView(serviceProvider))
            };
            blocks.Bind(ItemsControl.ItemsSourceProperty, new Binding("DisplayBlocks"));
            body.Children.Add(blocks);

            // The section starts hidden, so the header and command list inside it take no space
            // until it is made visible.
            var commandsSection = new StackPanel
            {
                IsVisible = false,
                Spacing = 6,
                Margin = new Thickness(0, 4, 0, 0)
            };
            body.Children.Add(commandsSection);

            var commandsHeader = new TextBlock { Text = "Suggested Commands:" };
            commandsHeader.Classes.Add("chat-commands-header");
            commandsSection.Children.Add(commandsHeader);

            var commandsPanel = new StackPanel { Spacing = 4 };
            commandsSection.Children.Add(commandsPanel);

            // Commands bind to the message's own SuggestedCommands list, separate from DisplayBlocks.
            var commands = new ItemsControl
            {
                ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)BuildCommandCardView(serviceProvider))
            };
            commands.Bind(ItemsControl.ItemsSourceProperty, new Binding("SuggestedCommands"));
            commandsPanel.Children.Add(commands);

            // The card is returned with unresolved bindings. They take effect once a DataContext
            // is assigned.
            return card;
        }
    }
}
