/*
 * Code-behind for a window that edits the general settings (terminal font size and colours, proxy)
 * and the list of LLM profiles. General settings live in the _settings record. ShowSettings copies
 * it into the controls. Each Save button builds a copy that reads back only its own group of
 * fields, so edits left unsaved in other groups never reach storage. LLM profiles are not cached:
 * every change goes straight to the repository, and RefreshLlmList rebuilds the cards from
 * LoadAll. Adding and editing share one form panel, and _editingLlmId decides whether saving adds
 * or updates.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using SmartTerminal.Models;

namespace SmartTerminal.Views;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Names of the seven per-kind terminal colour combos. The constructor gives each of them the
    /// same colour list; CharColorCombo is not among them.
    /// </summary>
    private static readonly string[] TerminalColorComboNames =
    [
        "TcNormalCombo", "TcSuccessCombo", "TcErrorCombo", "TcIpCombo", "TcPromptCombo", "TcUrlCombo", "TcSystemCombo"
    ];

    /// <summary>
    /// Null when the window is built without it. Every use goes through ?. or a null check, so the
    /// window still opens and shows an empty list.
    /// </summary>
    private readonly LlmProfileRepository? _llmProfileRepository;
    /// <summary>
    /// Null when the window is built without it; the window then shows the defaults and saves
    /// nothing.
    /// </summary>
    private readonly GeneralSettingsRepository? _generalSettingsRepository;
    /// <summary>
    /// Last loaded or saved general settings. The Save handlers start from it with a
    /// with-expression, and after construction it changes only through SaveSettings.
    /// </summary>
    private GeneralSettingsState _settings;
    /// <summary>
    /// Id of the profile open in the form, or null while adding. ShowLlmForm sets it and
    /// LlmSaveButton_OnClick reads it.
    /// </summary>
    private long? _editingLlmId;

    /// <summary>
    /// With neither repository, the window shows GeneralSettingsState.Default and the empty-list
    /// hint.
    /// </summary>
    public SettingsWindow()
        : this(null, null)
    {
    }

    public SettingsWindow(LlmProfileRepository llmProfileRepository)
        : this(llmProfileRepository, null)
    {
    }

    /// <summary>
    /// Builds the layout in code, gives the colour combos their choices and shows the saved
    /// values; without a repository the window shows and saves nothing for that part.
    /// </summary>
    public SettingsWindow(LlmProfileRepository? llmProfileRepository, GeneralSettingsRepository? generalSettingsRepository)
    {
        _llmProfileRepository = llmProfileRepository;
        _generalSettingsRepository = generalSettingsRepository;
        // The controls must exist first: the combo filling and ShowSettings look them up by name,
        // and Find throws for a missing name.
        PopulateLayout(this);
        foreach (var name in TerminalColorComboNames)
        {
            // Items are added before ShowSettings so that Select can find the stored colour among
            // them. A colour name not in the list leaves its combo with no selection.
            AddComboItems(Find<ComboBox>(name), GeneralSettingsState.ColorNames.ToArray());
        }

        // Falls back to the defaults when there is no repository or Load returns null.
        _settings = generalSettingsRepository?.Load() ?? GeneralSettingsState.Default;
        ShowSettings(_settings);
        RefreshLlmList();
    }

    /// <summary>
    /// Throws InvalidOperationException instead of returning null, so a renamed control fails at
    /// its first lookup.
    /// </summary>
    private T Find<T>(string name) where T : Control =>
        this.FindControl<T>(name) ?? throw new InvalidOperationException($"{name} was not found.");

    /// <summary>
    /// Null when nothing is selected or the item's content is not a string.
    /// </summary>
    private static string? SelectedText(ComboBox comboBox) => (comboBox.SelectedItem as ComboBoxItem)?.Content as string;

    /// <summary>
    /// Matches ignoring case, so "magenta" selects the "Magenta" item. With no match, SelectedItem
    /// becomes null and the selection is cleared.
    /// </summary>
    private static void Select(ComboBox comboBox, string? text) =>
        comboBox.SelectedItem = comboBox.Items.OfType<ComboBoxItem>().FirstOrDefault(x => string.Equals(x.Content as string, text, StringComparison.OrdinalIgnoreCase));

    private void ShowSettings(GeneralSettingsState settings)
    {
        Find<NumericUpDown>("CharSizeInput").Value = settings.TerminalFontSize;
        Select(Find<ComboBox>("CharColorCombo"), settings.TerminalCharColor);
        Select(Find<ComboBox>("ProxyTypeCombo"), settings.ProxyType);
        Find<TextBox>("ProxyHostBox").Text = settings.ProxyHost;
        // The stored port is clamped into the box's 1 to 65535 range. For example, a stored 0
        // shows as 1.
        Find<NumericUpDown>("ProxyPortInput").Value = Math.Clamp(settings.ProxyPort, 1, 65535);
        Select(Find<ComboBox>("TcNormalCombo"), settings.TerminalNormalColor);
        Select(Find<ComboBox>("TcSuccessCombo"), settings.TerminalSuccessColor);
        Select(Find<ComboBox>("TcErrorCombo"), settings.TerminalErrorColor);
        Select(Find<ComboBox>("TcIpCombo"), settings.TerminalIpColor);
        Select(Find<ComboBox>("TcPromptCombo"), settings.TerminalPromptColor);
        Select(Find<ComboBox>("TcUrlCombo"), settings.TerminalUrlColor);
        Select(Find<ComboBox>("TcSystemCombo"), settings.TerminalSystemColor);
    }

    private void SaveSettings(GeneralSettingsState settings)
    {
        // The field is updated even without a repository, so later saves and Reset start from this
        // value.
        _settings = settings;
        _generalSettingsRepository?.Save(settings);
    }

    private void SaveAppearanceButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Only font size and character colour come from the controls. An empty size box or no
        // selected colour keeps the stored value. The decimal is truncated, so 12.7 becomes 12.
        SaveSettings(_settings with
        {
            TerminalFontSize = (int)(Find<NumericUpDown>("CharSizeInput").Value ?? _settings.TerminalFontSize),
            TerminalCharColor = SelectedText(Find<ComboBox>("CharColorCombo")) ?? _settings.TerminalCharColor
        });
    }

    /// <summary>
    /// Host and port are shown only for a proxy type other than None.
    /// </summary>
    private void ProxyTypeCombo_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // A sender that is not a ComboBox, or no selection, counts as no proxy and hides both
        // panels.
        var type = sender is ComboBox comboBox ? SelectedText(comboBox) : null;
        // The comparison with "None" is case-sensitive.
        var usesProxy = type is not null && type != "None";
        Find<StackPanel>("ProxyHostPanel").IsVisible = usesProxy;
        Find<StackPanel>("ProxyPortPanel").IsVisible = usesProxy;
    }

    private void SaveProxyButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Missing values fall to "None", an empty host and port 0, not to the stored ones. The
        // host is trimmed, so " proxy.local " is saved as "proxy.local".
        SaveSettings(_settings with
        {
            ProxyType = SelectedText(Find<ComboBox>("ProxyTypeCombo")) ?? "None",
            ProxyHost = Find<TextBox>("ProxyHostBox").Text?.Trim() ?? string.Empty,
            ProxyPort = (int)(Find<NumericUpDown>("ProxyPortInput").Value ?? 0)
        });
    }

    private void SaveTerminalColorsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // Each colour keeps its stored value when its combo has no selection.
        SaveSettings(_settings with
        {
            TerminalNormalColor = SelectedText(Find<ComboBox>("TcNormalCombo")) ?? _settings.TerminalNormalColor,
            TerminalSuccessColor = SelectedText(Find<ComboBox>("TcSuccessCombo")) ?? _settings.TerminalSuccessColor,
            TerminalErrorColor = SelectedText(Find<ComboBox>("TcErrorCombo")) ?? _settings.TerminalErrorColor,
            TerminalIpColor = SelectedText(Find<ComboBox>("TcIpCombo")) ?? _settings.TerminalIpColor,
            TerminalPromptColor = SelectedText(Find<ComboBox>("TcPromptCombo")) ?? _settings.TerminalPromptColor,
            TerminalUrlColor = SelectedText(Find<ComboBox>("TcUrlCombo")) ?? _settings.TerminalUrlColor,
            TerminalSystemColor = SelectedText(Find<ComboBox>("TcSystemCombo")) ?? _settings.TerminalSystemColor
        });
    }

    private void ResetSettingsButton_OnClick(object? sender, RoutedEventArgs e)
    {
        // The defaults are stored first; _settings, which SaveSettings has just set to them, is
        // then shown.
        SaveSettings(GeneralSettingsState.Default);
        ShowSettings(_settings);
    }

    /// <summary>
    /// Shows one card a saved LLM profile, the active one marked, each with its buttons.
    /// </summary>
    private void RefreshLlmList()
    {
        var listPanel = Find<StackPanel>("LlmListPanel");
        // The panel is cleared and rebuilt on every call, so no card outlives its profile.
        listPanel.Children.Clear();
        // With no repository the list is empty, and only the hint below is shown.
        var profiles = _llmProfileRepository?.LoadAll() ?? [];
        if (profiles.Count == 0)
        {
            listPanel.Children.Add(new TextBlock { Classes = { "muted" }, Text = "No LLM profiles yet. Use + Add LLM." });
            return;
        }

        foreach (var profile in profiles)
        {
            var details = new StackPanel();
            var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            titleRow.Children.Add(new TextBlock { Classes = { "card-title" }, Text = profile.Name });
            // The active profile gets a badge, the "llm-card-active" style and no Set active
            // button.
            if (profile.IsActive)
            {
                titleRow.Children.Add(new Border { Classes = { "active-badge" }, Child = new TextBlock { Classes = { "active-badge-text" } } });
            }

            details.Children.Add(titleRow);
            details.Children.Add(new TextBlock { Classes = { "card-detail" }, Text = $"{profile.Engine} / {profile.ModelName} / {profile.ApiAddress}" });

            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
            if (!profile.IsActive)
            {
                // Each handler captures its own profile and rebuilds the list after the repository
                // call, so the cards follow the stored active flags.
                buttons.Children.Add(CreateCardButton("btn-set-active", "Set active", profile, (_, _) =>
                {
                    _llmProfileRepository?.SetActive(profile.Id);
                    RefreshLlmList();
                }));
            }

            buttons.Children.Add(CreateCardButton("btn-edit", "Edit", profile, (_, _) => ShowLlmForm(profile)));
            buttons.Children.Add(CreateCardButton("btn-danger", "Delete", profile, (_, _) =>
            {
                _llmProfileRepository?.Delete(profile.Id);
                RefreshLlmList();
            }));

            // The details take the star column and the buttons the auto-sized second one.
            var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
            grid.Children.Add(details);
            Grid.SetColumn(buttons, 1);
            grid.Children.Add(buttons);
            listPanel.Children.Add(new Border { Classes = { profile.IsActive ? "llm-card-active" : "llm-card" }, Child = grid });
        }
    }

    private static Button CreateCardButton(string cssClass, string content, LlmProfile profile, EventHandler<RoutedEventArgs> onClick)
    {
        // The profile is kept in Tag so that a button can be matched to the profile of its card.
        var button = new Button { Classes = { cssClass }, Content = content, Tag = profile };
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Opens the form empty for a new profile, or filled with the given profile to edit it.
    /// </summary>
    private void ShowLlmForm(LlmProfile? profile)
    {
        // A null id makes the next save an add.
        _editingLlmId = profile?.Id;
        Find<TextBlock>("LlmFormTitle").Text = profile is null ? "Add LLM" : $"Edit LLM: {profile.Name}";
        Find<TextBox>("LlmNameBox").Text = profile?.Name ?? string.Empty;
        Find<TextBox>("LlmAddressBox").Text = profile?.ApiAddress ?? string.Empty;
        Find<TextBox>("LlmModelBox").Text = profile?.ModelName ?? string.Empty;
        Find<TextBox>("LlmTokenBox").Text = profile?.ApiToken ?? string.Empty;
        var engineCombo = Find<ComboBox>("LlmEngineCombo");
        engineCombo.SelectedItem = null;
        Select(engineCombo, profile?.Engine ?? "Ollama");
        // Hides any error left from an earlier save attempt.
        Find<TextBlock>("LlmFormError").IsVisible = false;
        Find<Border>("LlmFormPanel").IsVisible = true;
    }

    private void AddLlmButton_OnClick(object? sender, RoutedEventArgs e) => ShowLlmForm(null);

    /// <summary>
    /// Fills the engine's usual local API address when the address field is empty.
    /// </summary>
    private void LlmEngineCombo_OnSelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        // FindControl is used so that a missing box ends the handler instead of throwing. An
        // address already in the box is never replaced.
        var addressBox = this.FindControl<TextBox>("LlmAddressBox");
        if (sender is not ComboBox comboBox || addressBox is null || !string.IsNullOrWhiteSpace(addressBox.Text))
        {
            return;
        }

        // Any engine other than these three sets the empty string, which leaves the box empty.
        addressBox.Text = SelectedText(comboBox) switch
        {
            "Ollama" => "http://localhost:11434",
            "LM Studio" => "http://localhost:1234",
            "OpenAI" => "https://api.openai.com/v1",
            _ => string.Empty
        };
    }

    private void LlmCancelButton_OnClick(object? sender, RoutedEventArgs e)
    {
        Find<Border>("LlmFormPanel").IsVisible = false;
    }

    /// <summary>
    /// Checks the form, naming what is missing in LlmFormError, then adds or updates the profile.
    /// </summary>
    private void LlmSaveButton_OnClick(object? sender, RoutedEventArgs e)
    {
        var error = Find<TextBlock>("LlmFormError");
        // Id is 0 when adding. All text fields are trimmed, so whitespace-only input counts as
        // empty below.
        var profile = new LlmProfile
        {
            Id = _editingLlmId ?? 0,
            Name = Find<TextBox>("LlmNameBox").Text?.Trim() ?? string.Empty,
            Engine = SelectedText(Find<ComboBox>("LlmEngineCombo")) ?? string.Empty,
            ApiAddress = Find<TextBox>("LlmAddressBox").Text?.Trim() ?? string.Empty,
            ModelName = Find<TextBox>("LlmModelBox").Text?.Trim() ?? string.Empty,
            ApiToken = Find<TextBox>("LlmTokenBox").Text?.Trim() ?? string.Empty
        };
        // Fields are checked in form order and only the empty ones are named. For example, a
        // filled name with an empty model gives "Please fill in: model name.". The API token may
        // stay empty.
        var missing = new[]
        {
            (profile.Name, "display name"),
            (profile.Engine, "engine"),
            (profile.ApiAddress, "API address"),
            (profile.ModelName, "model name")
        }.Where(x => x.Item1.Length == 0).Select(x => x.Item2).ToList();
        // A missing repository shows its own message instead of the field list. In both cases the
        // form stays open and nothing is saved.
        if (missing.Count > 0 || _llmProfileRepository is null)
        {
            error.Text = _llmProfileRepository is null
                ? "LLM profiles are not available."
                : $"Please fill in: {string.Join(", ", missing)}.";
            error.IsVisible = true;
            return;
        }

        if (_editingLlmId is null)
        {
            _llmProfileRepository.AddAndGetId(profile);
        }
        else
        {
            _llmProfileRepository.Update(profile);
        }

        // The form is hidden and the list rebuilt only after the repository call.
        Find<Border>("LlmFormPanel").IsVisible = false;
        RefreshLlmList();
    }
}
