/*
 * Builds the settings window's whole visual tree in code instead of markup. PopulateLayout sizes
 * and titles the window, registers every style, then fills a TabControl with five tabs, each
 * produced by its own Create...Tab method. Controls that event handlers need to find later get a
 * Name and are registered through Named in one NameScope shared by all tabs; that scope is
 * attached to the window and completed only after every tab is built. Styles are keyed on style
 * classes, and a second group of overrides takes effect only while the window itself carries the
 * "dark" class.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;

namespace SmartTerminal.Views;

public partial class SettingsWindow : Window
{
	/// <summary>
	/// Runs once per window and must finish every Named registration before the scope is attached
	/// and completed at the end. Tabs are added in the order they appear to the user.
	/// </summary>
	private static void PopulateLayout(SettingsWindow window)
	{
		// All five tabs register into this single scope, so every control name must be unique
		// across the whole window, not just within its tab.
		NameScope nameScope = new NameScope();

		window.Width = 920.0;
		window.Height = 620.0;
		window.MinWidth = 760.0;
		window.MinHeight = 520.0;
		// The avares scheme loads an asset embedded in the SmartTerminal assembly.
		// AssetLoader.Open throws if that resource is not present.
		window.Icon = new WindowIcon(AssetLoader.Open(new Uri("avares://SmartTerminal/Assets/avalonia-logo.ico")));
		window.Title = "Settings";
		// CenterOwner positions the window relative to the owner it is shown with.
		window.WindowStartupLocation = WindowStartupLocation.CenterOwner;

		// The styles go into the window's own Styles collection, so they reach every descendant
		// control built below.
		AddStyles(window.Styles);

		TabControl tabControl = new TabControl { Classes = { "settings-tabs" } };
		window.Content = tabControl;

		tabControl.Items.Add(CreateAppearanceTab(nameScope, window));
		tabControl.Items.Add(CreateProxyTab(nameScope, window));
		tabControl.Items.Add(CreateTerminalColorsTab(nameScope, window));
		tabControl.Items.Add(CreateAiModelsTab(nameScope, window));
		tabControl.Items.Add(CreateAboutTab(nameScope, window));

		// Attaching the scope after all tabs are built lets name lookups from the window resolve
		// to the controls registered above.
		NameScope.SetNameScope(window, nameScope);
		// After Complete, the scope accepts no further registrations, so every control that needs
		// a name has to be registered before this point.
		nameScope.Complete();
	}

	private static void AddStyles(Styles styles)
	{
		// Matches a Window carrying the "dark" class. It is reused as the ancestor part of every
		// InDark selector further down.
		Selector darkWindow = Selectors.Class(Selectors.OfType(null, typeof(Window)), "dark");

		// The dark Window style is added after this one, so it wins whenever the "dark" class is
		// present, because later styles take precedence for the same property.
		styles.Add(CreateStyle(Selectors.OfType(null, typeof(Window)),
			new Setter(TemplatedControl.BackgroundProperty, Brush(uint.MaxValue))));
		styles.Add(CreateStyle(darkWindow,
			new Setter(TemplatedControl.BackgroundProperty, Brush(4279179050u))));
		// Targets the TabControl that PopulateLayout creates with the "settings-tabs" class.
		styles.Add(CreateStyle(OfClass<TabControl>("settings-tabs"),
			new Setter(Layoutable.MarginProperty, new Thickness(18.0))));
		styles.Add(CreateStyle(Selectors.OfType(null, typeof(TabItem)),
			new Setter(TemplatedControl.FontSizeProperty, 13.0),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(14.0, 8.0, 14.0, 8.0))));
		styles.Add(CreateStyle(OfClass<TextBlock>("section-title"),
			new Setter(TextBlock.ForegroundProperty, Brush(4280232247u)),
			new Setter(TextBlock.FontSizeProperty, 20.0),
			new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 14.0))));
		styles.Add(CreateStyle(OfClass<TextBlock>("subsection-title"),
			new Setter(TextBlock.ForegroundProperty, Brush(4280232247u)),
			new Setter(TextBlock.FontSizeProperty, 15.0),
			new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 6.0))));
		styles.Add(CreateStyle(OfClass<TextBlock>("muted"),
			new Setter(TextBlock.ForegroundProperty, Brush(4285628566u)),
			new Setter(TextBlock.FontSizeProperty, 12.0)));
		styles.Add(CreateStyle(OfClass<TextBlock>("field-label"),
			new Setter(TextBlock.ForegroundProperty, Brush(4283061608u)),
			new Setter(TextBlock.FontSizeProperty, 12.0),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 4.0))));
		styles.Add(CreateStyle(OfClass<Border>("settings-panel"),
			new Setter(Border.BackgroundProperty, Brush(4294507260u)),
			new Setter(Border.BorderBrushProperty, Brush(4292469484u)),
			new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
			new Setter(Border.CornerRadiusProperty, new CornerRadius(8.0)),
			new Setter(Decorator.PaddingProperty, new Thickness(18.0, 16.0, 18.0, 16.0))));
		styles.Add(CreateStyle(OfClass<Border>("llm-card"),
			new Setter(Border.BackgroundProperty, Brush(uint.MaxValue)),
			new Setter(Border.BorderBrushProperty, Brush(4292469484u)),
			new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
			new Setter(Border.CornerRadiusProperty, new CornerRadius(8.0)),
			new Setter(Decorator.PaddingProperty, new Thickness(14.0, 10.0, 14.0, 10.0)),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 8.0))));
		styles.Add(CreateStyle(OfClass<Border>("llm-card-active"),
			new Setter(Border.BackgroundProperty, Brush(4293916415u)),
			new Setter(Border.BorderBrushProperty, Brush(4280640491u)),
			new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
			new Setter(Border.CornerRadiusProperty, new CornerRadius(8.0)),
			new Setter(Decorator.PaddingProperty, new Thickness(14.0, 10.0, 14.0, 10.0)),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 0.0, 0.0, 8.0))));
		styles.Add(CreateStyle(OfClass<Border>("llm-form-panel"),
			new Setter(Border.BackgroundProperty, Brush(4294507260u)),
			new Setter(Border.BorderBrushProperty, Brush(4292469484u)),
			new Setter(Border.BorderThicknessProperty, new Thickness(1.0)),
			new Setter(Border.CornerRadiusProperty, new CornerRadius(8.0)),
			new Setter(Decorator.PaddingProperty, new Thickness(18.0, 16.0, 18.0, 16.0))));
		styles.Add(CreateStyle(OfClass<TextBlock>("card-title"),
			new Setter(TextBlock.ForegroundProperty, Brush(4280232247u)),
			new Setter(TextBlock.FontSizeProperty, 14.0),
			new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)));
		styles.Add(CreateStyle(OfClass<TextBlock>("card-detail"),
			new Setter(TextBlock.ForegroundProperty, Brush(4285628566u)),
			new Setter(TextBlock.FontSizeProperty, 12.0),
			new Setter(Layoutable.MarginProperty, new Thickness(0.0, 2.0, 0.0, 0.0))));
		styles.Add(CreateStyle(OfClass<Border>("active-badge"),
			new Setter(Border.BackgroundProperty, Brush(4280640491u)),
			new Setter(Border.CornerRadiusProperty, new CornerRadius(4.0)),
			new Setter(Decorator.PaddingProperty, new Thickness(6.0, 2.0, 6.0, 2.0))));
		// Because this style supplies the Text, any TextBlock given this class shows the badge
		// word without setting Text itself. A locally set Text would override it.
		styles.Add(CreateStyle(OfClass<TextBlock>("active-badge-text"),
			new Setter(TextBlock.TextProperty, "Active"),
			new Setter(TextBlock.ForegroundProperty, Brush(uint.MaxValue)),
			new Setter(TextBlock.FontSizeProperty, 11.0),
			new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)));
		styles.Add(CreateStyle(OfClass<TextBox>("settings-input"),
			new Setter(TemplatedControl.BackgroundProperty, Brush(uint.MaxValue)),
			new Setter(TemplatedControl.ForegroundProperty, Brush(4280232247u)),
			new Setter(TemplatedControl.BorderBrushProperty, Brush(4291548641u)),
			new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 6.0, 10.0, 6.0))));
		styles.Add(CreateStyle(OfClass<ComboBox>("settings-combo"),
			new Setter(TemplatedControl.BackgroundProperty, Brush(uint.MaxValue)),
			new Setter(TemplatedControl.ForegroundProperty, Brush(4280232247u)),
			new Setter(TemplatedControl.BorderBrushProperty, Brush(4291548641u)),
			new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
			new Setter(TemplatedControl.PaddingProperty, new Thickness(10.0, 6.0, 10.0, 6.0)),
			new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch)));
		// The button variants differ only in colours, padding and font size; CreateButtonStyle
		// supplies the shared corner radius and hand cursor.
		styles.Add(CreateButtonStyle("btn-primary", 4280640491u, uint.MaxValue, new Thickness(16.0, 7.0, 16.0, 7.0), 13.0));
		styles.Add(CreateButtonStyle("btn-secondary", 4293060848u, 4280232247u, new Thickness(16.0, 7.0, 16.0, 7.0), 13.0));
		styles.Add(CreateButtonStyle("btn-danger", 4294894306u, 4290321436u, new Thickness(10.0, 5.0, 10.0, 5.0), 12.0));
		styles.Add(CreateButtonStyle("btn-edit", 4294047225u, 4281549141u, new Thickness(10.0, 5.0, 10.0, 5.0), 12.0));
		styles.Add(CreateButtonStyle("btn-set-active", 4292602622u, 4280110808u, new Thickness(10.0, 5.0, 10.0, 5.0), 12.0));

		// The dark overrides are added after all light styles and match only inside a Window.dark,
		// so they replace the light colours there and leave the light theme untouched.
		styles.Add(CreateStyle(Selectors.Or(
				InDark<TextBlock>(darkWindow, "section-title"),
				InDark<TextBlock>(darkWindow, "subsection-title"),
				InDark<TextBlock>(darkWindow, "card-title")),
			new Setter(TextBlock.ForegroundProperty, Brush(4294507260u))));
		styles.Add(CreateStyle(Selectors.Or(
				InDark<TextBlock>(darkWindow, "field-label"),
				InDark<TextBlock>(darkWindow, "muted"),
				InDark<TextBlock>(darkWindow, "card-detail")),
			new Setter(TextBlock.ForegroundProperty, Brush(4287931320u))));
		// Ordinary cards and panels share one dark background and border. The active card gets its
		// own colours just below, so it stays distinct.
		styles.Add(CreateStyle(Selectors.Or(
				InDark<Border>(darkWindow, "settings-panel"),
				InDark<Border>(darkWindow, "llm-form-panel"),
				InDark<Border>(darkWindow, "llm-card")),
			new Setter(Border.BackgroundProperty, Brush(4279310375u)),
			new Setter(Border.BorderBrushProperty, Brush(4281549141u))));
		styles.Add(CreateStyle(InDark<Border>(darkWindow, "llm-card-active"),
			new Setter(Border.BackgroundProperty, Brush(4280171103u)),
			new Setter(Border.BorderBrushProperty, Brush(4284524026u))));
		styles.Add(CreateStyle(Selectors.Or(
				InDark<TextBox>(darkWindow, "settings-input"),
				InDark<ComboBox>(darkWindow, "settings-combo")),
			new Setter(TemplatedControl.BackgroundProperty, Brush(4279179050u)),
			new Setter(TemplatedControl.ForegroundProperty, Brush(4294507260u)),
			new Setter(TemplatedControl.BorderBrushProperty, Brush(4281549141u))));
		// Only secondary buttons get a dark override; the other button variants keep their light
		// colours in both themes.
		styles.Add(CreateStyle(InDark<Button>(darkWindow, "btn-secondary"),
			new Setter(TemplatedControl.BackgroundProperty, Brush(4281549141u)),
			new Setter(TemplatedControl.ForegroundProperty, Brush(4294507260u))));
	}

	/// <summary>
	/// Uses a two-field layout: columns 0 and 2 hold fields, and column 1 is a fixed 16-pixel
	/// gutter.
	/// </summary>
	private static TabItem CreateAppearanceTab(NameScope nameScope, SettingsWindow window)
	{
		Grid grid = CreateGrid("Auto,Auto", "*,16,*", 14.0);

		// Limits the size to 8 through 32 in steps of 1. FormatString "0" shows the value without
		// decimals.
		NumericUpDown charSizeInput = Named(nameScope, new NumericUpDown
		{
			Minimum = 8m,
			Maximum = 32m,
			Increment = 1m,
			FormatString = "0",
			Classes = { "settings-input" }
		}, "CharSizeInput");
		grid.Children.Add(CreateField(0, 0, "Terminal character size", charSizeInput));

		// The colour names are fixed items. No selection is set here.
		ComboBox charColorCombo = CreateCombo(nameScope, "CharColorCombo", "White", "Green", "Amber", "Cyan", "Yellow");
		grid.Children.Add(CreateField(0, 2, "Default terminal character color", charColorCombo));

		// Row 1 spans all three columns, so the Save button sits right-aligned under both fields.
		grid.Children.Add(CreateButtonRow(1, 3, 0.0,
			CreateButton(nameScope, "SaveAppearanceButton", "btn-primary", "Save Appearance", window.SaveAppearanceButton_OnClick)));

		return CreateScrollTab("Appearance", grid);
	}

	private static TabItem CreateProxyTab(NameScope nameScope, SettingsWindow window)
	{
		Grid grid = CreateGrid("Auto,Auto,Auto", "*,16,*", 14.0);

		// The selection handler is attached before the items are added.
		ComboBox proxyTypeCombo = Named(nameScope, new ComboBox { Classes = { "settings-combo" } }, "ProxyTypeCombo");
		proxyTypeCombo.SelectionChanged += window.ProxyTypeCombo_OnSelectionChanged;
		AddComboItems(proxyTypeCombo, "None", "HTTP", "HTTPS", "SOCKS4", "SOCKS5");
		StackPanel proxyTypePanel = CreateField(0, 0, "Proxy type", proxyTypeCombo);
		// A span of 3 covers both field columns and the gutter, so the type picker uses the full
		// width.
		Grid.SetColumnSpan(proxyTypePanel, 3);
		grid.Children.Add(proxyTypePanel);

		// The text is only a placeholder hint; the box starts empty.
		TextBox proxyHostBox = CreateTextBox(nameScope, "ProxyHostBox", "127.0.0.1");
		// The host and port panels start hidden. They are named so they can be reached later by
		// name lookup.
		StackPanel proxyHostPanel = Named(nameScope, CreateField(1, 0, "Proxy host", proxyHostBox), "ProxyHostPanel");
		proxyHostPanel.IsVisible = false;
		grid.Children.Add(proxyHostPanel);

		// The range 1 to 65535 covers the valid TCP and UDP port numbers.
		NumericUpDown proxyPortInput = Named(nameScope, new NumericUpDown
		{
			Minimum = 1m,
			Maximum = 65535m,
			Increment = 1m,
			FormatString = "0",
			Classes = { "settings-input" }
		}, "ProxyPortInput");
		StackPanel proxyPortPanel = Named(nameScope, CreateField(1, 2, "Proxy port", proxyPortInput), "ProxyPortPanel");
		proxyPortPanel.IsVisible = false;
		grid.Children.Add(proxyPortPanel);

		grid.Children.Add(CreateButtonRow(2, 3, 0.0,
			CreateButton(nameScope, "SaveProxyButton", "btn-primary", "Save Proxy", window.SaveProxyButton_OnClick)));

		return CreateScrollTab("Proxy", grid);
	}

	/// <summary>
	/// CreateCombo is called without items here, so each colour combo starts empty and needs its
	/// items added elsewhere before the user can pick anything.
	/// </summary>
	private static TabItem CreateTerminalColorsTab(NameScope nameScope, SettingsWindow window)
	{
		Grid grid = CreateGrid("Auto,Auto,Auto,Auto,Auto", "*,16,*", 12.0);

		grid.Children.Add(CreateField(0, 0, "Normal text", CreateCombo(nameScope, "TcNormalCombo")));
		grid.Children.Add(CreateField(0, 2, "Connected / enabled", CreateCombo(nameScope, "TcSuccessCombo")));
		grid.Children.Add(CreateField(1, 0, "Error / failed", CreateCombo(nameScope, "TcErrorCombo")));
		grid.Children.Add(CreateField(1, 2, "IP address", CreateCombo(nameScope, "TcIpCombo")));
		grid.Children.Add(CreateField(2, 0, "Command prompt", CreateCombo(nameScope, "TcPromptCombo")));
		grid.Children.Add(CreateField(2, 2, "URL / links", CreateCombo(nameScope, "TcUrlCombo")));

		ComboBox tcSystemCombo = CreateCombo(nameScope, "TcSystemCombo");
		// This field spans the full row but is capped at 320 pixels and left-aligned, so it does
		// not stretch across both columns.
		tcSystemCombo.MaxWidth = 320.0;
		tcSystemCombo.HorizontalAlignment = HorizontalAlignment.Left;
		StackPanel systemPanel = CreateField(3, 0, "System info / bullet lines", tcSystemCombo);
		Grid.SetColumnSpan(systemPanel, 3);
		grid.Children.Add(systemPanel);

		grid.Children.Add(CreateButtonRow(4, 3, 0.0,
			CreateButton(nameScope, "SaveTerminalColorsButton", "btn-primary", "Save Colors", window.SaveTerminalColorsButton_OnClick)));

		return CreateScrollTab("Terminal Colors", grid);
	}

	/// <summary>
	/// Does not use CreateScrollTab. The root rows "Auto,*,Auto" give the header its natural
	/// height, let the scrolling model list take all remaining height, and keep the form at the
	/// bottom.
	/// </summary>
	private static TabItem CreateAiModelsTab(NameScope nameScope, SettingsWindow window)
	{
		Grid root = new Grid
		{
			RowDefinitions = new RowDefinitions("Auto,*,Auto"),
			Margin = new Thickness(10.0, 18.0, 10.0, 10.0)
		};

		Grid header = new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("*,Auto"),
			Margin = new Thickness(0.0, 0.0, 0.0, 16.0)
		};
		Grid.SetRow(header, 0);
		header.Children.Add(new TextBlock
		{
			Classes = { "section-title" },
			Text = "AI Models",
			VerticalAlignment = VerticalAlignment.Center,
			Margin = new Thickness(0.0)
		});
		// Column 1 is Auto-sized, so the button keeps its natural width while the title fills the
		// star column.
		Button addLlmButton = CreateButton(nameScope, "AddLlmButton", "btn-primary", "+ Add LLM", window.AddLlmButton_OnClick);
		Grid.SetColumn(addLlmButton, 1);
		addLlmButton.VerticalAlignment = VerticalAlignment.Center;
		header.Children.Add(addLlmButton);
		root.Children.Add(header);

		// LlmListPanel starts empty. Its entries are added by code that finds the panel by name.
		ScrollViewer listScroll = new ScrollViewer
		{
			Content = Named(nameScope, new StackPanel { Spacing = 0.0 }, "LlmListPanel")
		};
		Grid.SetRow(listScroll, 1);
		root.Children.Add(listScroll);

		Grid form = CreateGrid("Auto,Auto,Auto,Auto,Auto", "*,16,*", 12.0);

		// Named so that its text can be changed through name lookup; it spans all three form
		// columns.
		TextBlock llmFormTitle = Named(nameScope, new TextBlock
		{
			Classes = { "subsection-title" },
			Text = "Add LLM"
		}, "LlmFormTitle");
		Grid.SetRow(llmFormTitle, 0);
		Grid.SetColumn(llmFormTitle, 0);
		Grid.SetColumnSpan(llmFormTitle, 3);
		form.Children.Add(llmFormTitle);

		form.Children.Add(CreateField(1, 0, "Display name", CreateTextBox(nameScope, "LlmNameBox", "My Local AI")));

		ComboBox llmEngineCombo = Named(nameScope, new ComboBox { Classes = { "settings-combo" } }, "LlmEngineCombo");
		llmEngineCombo.SelectionChanged += window.LlmEngineCombo_OnSelectionChanged;
		AddComboItems(llmEngineCombo, "Ollama", "LM Studio", "OpenAI", "Custom");
		form.Children.Add(CreateField(1, 2, "Engine", llmEngineCombo));

		form.Children.Add(CreateField(2, 0, "API address", CreateTextBox(nameScope, "LlmAddressBox", "http://localhost:11434")));
		form.Children.Add(CreateField(2, 2, "Model name", CreateTextBox(nameScope, "LlmModelBox", "llama3")));

		TextBox llmTokenBox = CreateTextBox(nameScope, "LlmTokenBox", "sk-...");
		// PasswordChar masks the typed token on screen; the stored text is unchanged.
		llmTokenBox.PasswordChar = '*';
		StackPanel tokenPanel = CreateField(3, 0, "API token (optional)", llmTokenBox);
		Grid.SetColumnSpan(tokenPanel, 3);
		form.Children.Add(tokenPanel);

		// The error text starts hidden and shares the button row, sitting left of Cancel and Save.
		TextBlock llmFormError = Named(nameScope, new TextBlock
		{
			Foreground = Brush(4294919482u),
			FontSize = 12.0,
			VerticalAlignment = VerticalAlignment.Center,
			IsVisible = false
		}, "LlmFormError");
		Button llmCancelButton = CreateButton(nameScope, "LlmCancelButton", "btn-secondary", "Cancel", window.LlmCancelButton_OnClick);
		llmCancelButton.MinWidth = 90.0;
		Button llmSaveButton = CreateButton(nameScope, "LlmSaveButton", "btn-primary", "Save", window.LlmSaveButton_OnClick);
		llmSaveButton.MinWidth = 90.0;
		// A spacing of 10 separates the error text and both buttons in the right-aligned row.
		form.Children.Add(CreateButtonRow(4, 3, 10.0, llmFormError, llmCancelButton, llmSaveButton));

		// The whole form starts hidden below the list and is reached by its name "LlmFormPanel".
		Border llmFormPanel = Named(nameScope, new Border
		{
			Classes = { "llm-form-panel" },
			IsVisible = false,
			Margin = new Thickness(0.0, 12.0, 0.0, 0.0),
			Child = form
		}, "LlmFormPanel");
		Grid.SetRow(llmFormPanel, 2);
		root.Children.Add(llmFormPanel);

		return new TabItem { Header = "AI Models", Content = root };
	}

	/// <summary>
	/// This grid has two columns ("*,Auto") instead of the three-column field layout used
	/// elsewhere.
	/// </summary>
	private static TabItem CreateAboutTab(NameScope nameScope, SettingsWindow window)
	{
		Grid grid = CreateGrid("Auto,Auto", "*,Auto", 16.0);

		StackPanel infoPanel = new StackPanel { Spacing = 4.0 };
		Grid.SetRow(infoPanel, 0);
		Grid.SetColumn(infoPanel, 0);
		infoPanel.Children.Add(new TextBlock { Classes = { "field-label" }, Text = "Application" });
		infoPanel.Children.Add(new TextBlock { Text = "SmartTerminal", FontSize = 15.0, FontWeight = FontWeight.SemiBold });
		infoPanel.Children.Add(new TextBlock { Classes = { "muted" }, Text = "Version 0.0.2" });
		grid.Children.Add(infoPanel);

		// The span is 2 here because this grid has only two columns.
		grid.Children.Add(CreateButtonRow(1, 2, 0.0,
			CreateButton(nameScope, "ResetSettingsButton", "btn-danger", "Reset All Settings to Default", window.ResetSettingsButton_OnClick)));

		return CreateScrollTab("About / Reset", grid);
	}

	/// <summary>
	/// Uses one string for both the tab header and the large section title. For example, "Proxy"
	/// labels the tab and heads the panel inside it. The ScrollViewer lets the tab content scroll
	/// when the window is shorter than the panel.
	/// </summary>
	private static TabItem CreateScrollTab(string header, Grid panelGrid)
	{
		StackPanel stack = new StackPanel { Spacing = 12.0 };
		stack.Children.Add(new TextBlock { Classes = { "section-title" }, Text = header });
		stack.Children.Add(new Border { Classes = { "settings-panel" }, Child = panelGrid });

		return new TabItem
		{
			Header = header,
			Content = new ScrollViewer
			{
				Padding = new Thickness(10.0, 18.0, 10.0, 10.0),
				Content = stack
			}
		};
	}

	/// <summary>
	/// Both definition strings are parsed by Avalonia. For example, "Auto,Auto" gives two rows
	/// sized to their content, and "*,16,*" gives two equal star columns with a fixed 16-pixel
	/// column between them.
	/// </summary>
	private static Grid CreateGrid(string rows, string columns, double rowSpacing)
	{
		return new Grid
		{
			RowDefinitions = new RowDefinitions(rows),
			ColumnDefinitions = new ColumnDefinitions(columns),
			RowSpacing = rowSpacing
		};
	}

	/// <summary>
	/// Stacks a "field-label" caption above the input and places the pair in the given cell.
	/// Callers that need a wider field adjust the column span on the returned panel.
	/// </summary>
	private static StackPanel CreateField(int row, int column, string label, Control input)
	{
		StackPanel panel = new StackPanel { Spacing = 4.0 };
		Grid.SetRow(panel, row);
		Grid.SetColumn(panel, column);
		panel.Children.Add(new TextBlock { Classes = { "field-label" }, Text = label });
		panel.Children.Add(input);
		return panel;
	}

	/// <summary>
	/// Children are placed left to right in argument order, and the row is pushed to the right edge
	/// of the span that starts at column 0. With no children, the row is empty.
	/// </summary>
	private static StackPanel CreateButtonRow(int row, int columnSpan, double spacing, params Control[] children)
	{
		StackPanel panel = new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = spacing
		};
		Grid.SetRow(panel, row);
		Grid.SetColumn(panel, 0);
		Grid.SetColumnSpan(panel, columnSpan);
		// Each child keeps its own name and handlers; this loop only parents them.
		foreach (Control child in children)
		{
			panel.Children.Add(child);
		}
		return panel;
	}

	/// <summary>
	/// The handler is an instance method of the window passed to the tab builder, so clicks are
	/// routed to that window.
	/// </summary>
	private static Button CreateButton(NameScope nameScope, string name, string cssClass, string content, EventHandler<RoutedEventArgs> onClick)
	{
		Button button = Named(nameScope, new Button { Classes = { cssClass }, Content = content }, name);
		button.Click += onClick;
		return button;
	}

	/// <summary>
	/// With no items, the result is an empty but named and styled combo.
	/// </summary>
	private static ComboBox CreateCombo(NameScope nameScope, string name, params string[] items)
	{
		ComboBox comboBox = Named(nameScope, new ComboBox { Classes = { "settings-combo" } }, name);
		AddComboItems(comboBox, items);
		return comboBox;
	}

	/// <summary>
	/// Each string is wrapped in a ComboBoxItem, so the combo items are ComboBoxItem objects rather
	/// than raw strings.
	/// </summary>
	private static void AddComboItems(ComboBox comboBox, params string[] items)
	{
		foreach (string item in items)
		{
			comboBox.Items.Add(new ComboBoxItem { Content = item });
		}
	}

	private static TextBox CreateTextBox(NameScope nameScope, string name, string placeholder)
	{
		return Named(nameScope, new TextBox { Classes = { "settings-input" }, PlaceholderText = placeholder }, name);
	}

	/// <summary>
	/// Sets Name and registers the same name in the scope, so lookups through the window's scope
	/// return this exact element. The element is returned unchanged, which lets the call wrap an
	/// initializer inline.
	/// </summary>
	private static T Named<T>(NameScope nameScope, T element, string name) where T : StyledElement
	{
		element.Name = name;
		nameScope.Register(name, element);
		return element;
	}

	/// <summary>
	/// Setters are added in argument order.
	/// </summary>
	private static Style CreateStyle(Selector selector, params Setter[] setters)
	{
		Style style = new Style { Selector = selector };
		foreach (Setter setter in setters)
		{
			style.Setters.Add(setter);
		}
		return style;
	}

	/// <summary>
	/// Every button variant shares a 6-pixel corner radius and the hand cursor. Only the colours,
	/// padding and font size come from the arguments.
	/// </summary>
	private static Style CreateButtonStyle(string cssClass, uint background, uint foreground, Thickness padding, double fontSize)
	{
		return CreateStyle(OfClass<Button>(cssClass),
			new Setter(TemplatedControl.BackgroundProperty, Brush(background)),
			new Setter(TemplatedControl.ForegroundProperty, Brush(foreground)),
			new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6.0)),
			new Setter(TemplatedControl.PaddingProperty, padding),
			new Setter(TemplatedControl.FontSizeProperty, fontSize),
			new Setter(InputElement.CursorProperty, new Cursor(StandardCursorType.Hand)));
	}

	/// <summary>
	/// Builds the selector T.cssClass; for example, OfClass&lt;Border&gt;("llm-card") matches any
	/// Border that has the class "llm-card".
	/// </summary>
	private static Selector OfClass<T>(string cssClass)
	{
		return Selectors.Class(Selectors.OfType(null, typeof(T)), cssClass);
	}

	/// <summary>
	/// Builds the selector Window.dark T.cssClass. For example, InDark&lt;Border&gt;(darkWindow,
	/// "llm-card") matches a Border with that class at any depth inside a window that has the
	/// "dark" class.
	/// </summary>
	private static Selector InDark<T>(Selector darkWindow, string cssClass)
	{
		return Selectors.Class(Selectors.OfType(Selectors.Descendant(darkWindow), typeof(T)), cssClass);
	}

	/// <summary>
	/// The uint is read as packed ARGB, with alpha in the highest byte, then red, green and blue.
	/// Each call creates a new immutable brush.
	/// </summary>
	private static IBrush Brush(uint argb)
	{
		return new ImmutableSolidColorBrush(argb);
	}
}
