/*
 * Builds one row of the tunnel list in code. It is a Grid that shows the bound item's name, tunnel
 * type, forward port, destination and SSH server, then adds toggle, edit and delete buttons. Each
 * button carries the row's item in its Tag and sends its click to a handler on the hosting
 * MainWindow.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using System;
using SmartTerminal;
using SmartTerminal.ViewModels;
using Avalonia.Controls.Documents;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace SmartTerminal.Views;

public partial class MainWindow : Window
{
    private partial class ChatViewBuilders
    {
        public static object BuildRoot(IServiceProvider serviceProvider)
        {
            // The root object is the MainWindow that hosts the template, so each row's buttons are
            // wired to that window's handlers. The cast throws if the root is any other type.
            var rootProvider = (IRootObjectProvider)serviceProvider.GetService(typeof(IRootObjectProvider));
            var rootObject = (MainWindow)rootProvider.RootObject;

            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("2*,Auto,Auto,2*,2*,Auto,Auto,Auto"),
                ColumnSpacing = 6,
                Margin = new Thickness(0, 3, 0, 3)
            };

            var nameText = new TextBlock
            {
                FontWeight = FontWeight.SemiBold,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(nameText, 0);
            // Binding paths resolve against the row's DataContext, which is the tunnel item being
            // displayed.
            nameText.Bind(TextBlock.TextProperty, new Binding("Name"));
            grid.Children.Add(nameText);

            var typeText = new TextBlock();
            Grid.SetColumn(typeText, 1);
            typeText.Bind(TextBlock.TextProperty, new Binding("TunnelType"));
            grid.Children.Add(typeText);

            var portText = new TextBlock();
            Grid.SetColumn(portText, 2);
            portText.Bind(TextBlock.TextProperty, new Binding("ForwardPort"));
            grid.Children.Add(portText);

            var destinationText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(destinationText, 3);
            destinationText.Bind(TextBlock.TextProperty, new Binding("Destination"));
            grid.Children.Add(destinationText);

            var serverText = new TextBlock
            {
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            Grid.SetColumn(serverText, 4);
            serverText.Bind(TextBlock.TextProperty, new Binding("SshServer"));
            grid.Children.Add(serverText);

            var toggleButton = new Button
            {
                MinWidth = 60
            };
            Grid.SetColumn(toggleButton, 5);
            toggleButton.Bind(ContentControl.ContentProperty, new Binding("StartButtonLabel"));
            // A path-less Binding sets Tag to the DataContext itself, so the click handler can
            // find the clicked tunnel through the sender's Tag.
            toggleButton.Bind(Control.TagProperty, new Binding());
            toggleButton.Click += rootObject.ToggleTunnelButton_OnClick;
            grid.Children.Add(toggleButton);

            var editButton = new Button
            {
                Content = "Edit",
                MinWidth = 52
            };
            Grid.SetColumn(editButton, 6);
            editButton.Bind(Control.TagProperty, new Binding());
            editButton.Click += rootObject.EditTunnelButton_OnClick;
            grid.Children.Add(editButton);

            var deleteButton = new Button
            {
                Content = "✕",
                MinWidth = 34
            };
            // The delete button sits in the last column, index 7 of the eight defined above.
            Grid.SetColumn(deleteButton, 7);
            deleteButton.Bind(Control.TagProperty, new Binding());
            deleteButton.Click += rootObject.DeleteTunnelButton_OnClick;
            grid.Children.Add(deleteButton);

            return grid;
        }
    }
}
