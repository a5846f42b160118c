/*
 * Builds a settings window entirely in code. The constructor stacks labelled controls into one
 * scrolling column, fills the email box from CredentialsService, and then ShowSettings copies the
 * static AppSettings values into the rest. Nothing is written back while the user edits.
 * OkButton_Click reads the controls, stores CalDAV credentials through CredentialsService, assigns
 * the AppSettings properties, calls AppSettings.Save and closes the window. Export and import of a
 * settings JSON file use file pickers tied to this window's handle, and a successful import
 * refreshes the controls through ShowSettings.
 */
using System;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using System.Linq;
using System.Threading.Tasks;
using WinRT.Interop;

namespace CalendarWidget;

public sealed class SettingsWindow : Window
{
    /// <summary>
    /// Controls are kept as fields because ShowSettings fills them and OkButton_Click reads them
    /// back. Each one is created once, in the constructor.
    /// </summary>
    private readonly Slider _opacitySlider;
    private readonly TextBlock _opacityValueText;
    private readonly ComboBox _schemeComboBox;
    private readonly TextBox _emailBox;
    private readonly PasswordBox _passwordBox;
    private readonly CheckBox _soundsEnabledBox;
    private readonly ComboBox _soonSoundCombo;
    private readonly ComboBox _organizerSoundCombo;
    private readonly ComboBox _participantSoundCombo;
    /// <summary>
    /// One status line shared by the Test buttons of all three sound rows.
    /// </summary>
    private readonly TextBlock _soundTestStatus;
    private readonly ComboBox _weatherRefreshCombo;
    private readonly TextBox _weatherCityBox;
    private readonly CheckBox _alwaysOnTopBox;
    private readonly CheckBox _darkThemeBox;
    private readonly ComboBox _fontSizeCombo;
    private readonly ComboBox _densityCombo;
    /// <summary>
    /// Reports export and import results. Both methods catch their exceptions and write the message
    /// here.
    /// </summary>
    private readonly TextBlock _importExportStatus;

    /// <summary>
    /// Blocks are added to the panel in display order, so moving a block here moves it in the
    /// window. ShowSettings runs last because it needs every control field already assigned.
    /// </summary>
    public SettingsWindow()
    {
        Title = "Настройки";

        var panel = new StackPanel { Padding = new Thickness(24) };

        // Only the email is shown from the stored credentials. The password box stays empty, and
        // OK falls back to the stored password when it is left blank.
        var current = CredentialsService.Load();

        // Email
        var emailLabel = new TextBlock { Text = "Email (Яндекс)", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(emailLabel);

        _emailBox = new TextBox
        {
            Text = current.Email ?? "",
            PlaceholderText = "example@yandex.ru",
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(_emailBox);

        // Password
        var passLabel = new TextBlock { Text = "Пароль приложения CalDAV", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(passLabel);

        _passwordBox = new PasswordBox
        {
            PlaceholderText = "Оставьте пустым, чтобы не менять",
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(_passwordBox);

        // Opacity
        var opacityLabel = new TextBlock { Text = "Прозрачность окна", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(opacityLabel);

        var opacityPanel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 16) };
        // The slider value goes straight into AppSettings.Opacity on OK. Its range is 0.5 to 1.0
        // in steps of 0.05.
        _opacitySlider = new Slider
        {
            Width = 200,
            Minimum = 0.5,
            Maximum = 1.0,
            StepFrequency = 0.05,
            Margin = new Thickness(0, 0, 12, 0)
        };
        _opacityValueText = new TextBlock
        {
            VerticalAlignment = VerticalAlignment.Center,
            MinWidth = 36
        };
        // Shows the value as a truncated percentage; for example, 0.75 gives "75%".
        _opacitySlider.ValueChanged += (_, e) =>
        {
            _opacityValueText.Text = $"{(int)(e.NewValue * 100)}%";
        };
        opacityPanel.Children.Add(_opacitySlider);
        opacityPanel.Children.Add(_opacityValueText);
        panel.Children.Add(opacityPanel);

        // Color scheme
        var schemeLabel = new TextBlock { Text = "Цветовая схема", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(schemeLabel);

        // Items are the ColorScheme objects themselves, displayed by Name. ShowSettings can
        // therefore select one by Id, and OK reads SelectedItem back as a ColorScheme.
        _schemeComboBox = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            MinHeight = 32,
            Margin = new Thickness(0, 0, 0, 16),
            DisplayMemberPath = "Name",
            ItemsSource = ColorScheme.All.ToList()
        };
        panel.Children.Add(_schemeComboBox);

        var uiLabel = new TextBlock { Text = "Интерфейс", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(uiLabel);

        _darkThemeBox = new CheckBox
        {
            Content = "Тёмная тема (отдельно от цветовой схемы)",
            Margin = new Thickness(0, 0, 0, 8)
        };
        panel.Children.Add(_darkThemeBox);

        _alwaysOnTopBox = new CheckBox
        {
            Content = "Поверх всех окон",
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(_alwaysOnTopBox);

        var fontLabel = new TextBlock { Text = "Размер шрифта списка", Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(fontLabel);
        // Each item carries its font size as a boxed int Tag. SelectComboByTag selects by that
        // Tag, and OK stores the Tag rather than the label text.
        _fontSizeCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 12), HorizontalAlignment = HorizontalAlignment.Stretch };
        _fontSizeCombo.Items.Add(new ComboBoxItem { Content = "Мелкий (12)", Tag = 12 });
        _fontSizeCombo.Items.Add(new ComboBoxItem { Content = "Обычный (14)", Tag = 14 });
        _fontSizeCombo.Items.Add(new ComboBoxItem { Content = "Крупный (16)", Tag = 16 });
        panel.Children.Add(_fontSizeCombo);

        var densityLabel = new TextBlock { Text = "Плотность списка", Margin = new Thickness(0, 0, 0, 6) };
        panel.Children.Add(densityLabel);
        // Tags 0, 1 and 2 are the values stored in AppSettings.ListDensity.
        _densityCombo = new ComboBox { Margin = new Thickness(0, 0, 0, 16), HorizontalAlignment = HorizontalAlignment.Stretch };
        _densityCombo.Items.Add(new ComboBoxItem { Content = "Компактно", Tag = 0 });
        _densityCombo.Items.Add(new ComboBoxItem { Content = "Обычно", Tag = 1 });
        _densityCombo.Items.Add(new ComboBoxItem { Content = "Просторно", Tag = 2 });
        panel.Children.Add(_densityCombo);

        var soundLabel = new TextBlock { Text = "Звуковые сигналы", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(soundLabel);

        _soundsEnabledBox = new CheckBox
        {
            Content = "Включить звуки",
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(_soundsEnabledBox);

        // Each call appends a label and a combo-plus-Test row to the panel and returns the combo,
        // so the three fields are assigned here.
        _soonSoundCombo = CreateSoundRow("Звук: скоро начнётся", panel);
        _organizerSoundCombo = CreateSoundRow("Звук: моя задача", panel);
        _participantSoundCombo = CreateSoundRow("Звук: задача участника", panel);

        _soundTestStatus = new TextBlock
        {
            Text = "Совет: нажмите Тест и проверьте громкость Windows.",
            Opacity = 0.8,
            Margin = new Thickness(0, 0, 0, 12)
        };
        panel.Children.Add(_soundTestStatus);

        var weatherLabel = new TextBlock { Text = "Обновление погоды", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(weatherLabel);

        // Items are plain ints. ShowSettings selects the stored value, and OK writes a value back
        // only when an int is actually selected.
        _weatherRefreshCombo = new ComboBox
        {
            ItemsSource = new[] { 5, 15, 30, 60 },
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(_weatherRefreshCombo);

        var cityLabel = new TextBlock { Text = "Город для погоды", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(cityLabel);

        // If the box is left blank, OK stores an empty string. The placeholder tells the user that
        // the location is then found by IP.
        _weatherCityBox = new TextBox
        {
            PlaceholderText = "Авто по IP (оставьте пустым)",
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(_weatherCityBox);

        var backupLabel = new TextBlock { Text = "Резервная копия настроек", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) };
        panel.Children.Add(backupLabel);

        var backupButtons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 0, 0, 8) };
        var exportButton = new Button { Content = "Экспорт JSON…", MinWidth = 120 };
        // The handlers await the async methods, which catch every exception themselves, so
        // failures end up in the status text.
        exportButton.Click += async (_, _) => await ExportSettingsAsync();
        var importButton = new Button { Content = "Импорт JSON…", MinWidth = 120 };
        importButton.Click += async (_, _) => await ImportSettingsAsync();
        backupButtons.Children.Add(exportButton);
        backupButtons.Children.Add(importButton);
        panel.Children.Add(backupButtons);

        // The initial text tells the user that the exported file holds no CalDAV credentials.
        _importExportStatus = new TextBlock
        {
            Text = "Файл не содержит учётных данных CalDAV.",
            Opacity = 0.75,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(_importExportStatus);

        panel.Children.Add(new TextBlock
        {
            Text = "О программе",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 8, 0, 8)
        });
        panel.Children.Add(new TextBlock
        {
            Text = $"{AppInfo.ProductName} · v{AppInfo.VersionText}",
            Margin = new Thickness(0, 0, 0, 4)
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Автор: " + AppInfo.AuthorName,
            Margin = new Thickness(0, 0, 0, 4)
        });
        var authorLink = new HyperlinkButton
        {
            Content = "author.example",
            NavigateUri = new Uri(AppInfo.AuthorUrl),
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
            Margin = new Thickness(0, 0, 0, 16)
        };
        panel.Children.Add(authorLink);

        // OK button
        var okButton = new Button
        {
            Content = "OK",
            HorizontalAlignment = HorizontalAlignment.Right,
            MinWidth = 80,
        };
        okButton.Click += OkButton_Click;
        panel.Children.Add(okButton);

        // The column scrolls once it grows past 720 pixels in height.
        var scroll = new ScrollViewer
        {
            Content = panel,
            MaxHeight = 720,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto
        };
        Content = scroll;
        ShowSettings();
    }

    /// <summary>
    /// Puts the current AppSettings into the controls: at start, and again after an import, so that
    /// OK writes the imported values back rather than the ones shown before.
    /// </summary>
    private void ShowSettings()
    {
        // The percentage text is set directly as well as the slider value, because the
        // ValueChanged handler only runs when the value actually changes.
        _opacitySlider.Value = AppSettings.Opacity;
        _opacityValueText.Text = $"{(int)(AppSettings.Opacity * 100)}%";

        var currentScheme = AppSettings.GetScheme();
        // If the stored scheme Id is not found in ColorScheme.All, the first scheme is selected
        // instead.
        _schemeComboBox.SelectedItem = ColorScheme.All.FirstOrDefault(s => s.Id == currentScheme.Id) ?? ColorScheme.All[0];

        _darkThemeBox.IsChecked = AppSettings.UseDarkTheme;
        _alwaysOnTopBox.IsChecked = AppSettings.AlwaysOnTop;
        // The stored value is passed as object, so the match relies on Equals between two boxed
        // values. An int 14 matches the Tag 14, but a value of another numeric type would not
        // match.
        SelectComboByTag(_fontSizeCombo, AppSettings.ListFontSize);
        SelectComboByTag(_densityCombo, AppSettings.ListDensity);

        _soundsEnabledBox.IsChecked = AppSettings.SoundsEnabled;
        // Each sound combo gets its own stored preset Id.
        SelectSoundPreset(_soonSoundCombo, AppSettings.SoonSoundId);
        SelectSoundPreset(_organizerSoundCombo, AppSettings.OrganizerSoundId);
        SelectSoundPreset(_participantSoundCombo, AppSettings.ParticipantSoundId);

        // Matching uses Equals on boxed ints, so a stored 15 selects the item 15.
        _weatherRefreshCombo.SelectedItem = AppSettings.WeatherRefreshMinutes;
        _weatherCityBox.Text = AppSettings.WeatherCity;
    }

    private static void SelectSoundPreset(ComboBox combo, string selectedId)
    {
        // A null or unknown Id selects the first preset, and OK would then store that preset's Id.
        combo.SelectedItem = SoundPreset.All.FirstOrDefault(s => s.Id == selectedId) ?? SoundPreset.All[0];
    }

    /// <summary>
    /// Walks the items looking for the first ComboBoxItem whose Tag equals the given value. Items
    /// that are not ComboBoxItem, or that have a null Tag, are skipped.
    /// </summary>
    private static void SelectComboByTag(ComboBox combo, object tag)
    {
        foreach (var obj in combo.Items)
        {
            if (obj is ComboBoxItem item && item.Tag?.Equals(tag) == true)
            {
                combo.SelectedItem = item;
                return;
            }
        }
        // When nothing matches, index 1 is selected, which is the middle entry in both the font
        // and density lists. For example, a stored font size of 13 shows "Обычный (14)", and
        // pressing OK would then save 14.
        if (combo.Items.Count > 0)
            combo.SelectedIndex = 1;
    }

    private async Task ExportSettingsAsync()
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileSavePicker();
            // In a desktop WinUI window a picker must be given its owner window handle before it
            // is shown.
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;
            picker.FileTypeChoices.Add("JSON", new System.Collections.Generic.List<string> { ".json" });
            picker.SuggestedFileName = AppPaths.SettingsExportBaseName;

            var file = await picker.PickSaveFileAsync();
            // A null file means the user cancelled the picker. The status text is then left
            // unchanged.
            if (file == null)
                return;

            // Writes the text produced by AppSettings.ExportSettingsJson, replacing whatever the
            // chosen file held before.
            await Windows.Storage.FileIO.WriteTextAsync(file, AppSettings.ExportSettingsJson());
            _importExportStatus.Text = "Настройки экспортированы.";
        }
        catch (Exception ex)
        {
            // Picker or write failures are shown in the status line rather than rethrown.
            _importExportStatus.Text = "Ошибка экспорта: " + ex.Message;
        }
    }

    private async Task ImportSettingsAsync()
    {
        try
        {
            var picker = new Windows.Storage.Pickers.FileOpenPicker();
            InitializeWithWindow.Initialize(picker, WindowNative.GetWindowHandle(this));
            picker.FileTypeFilter.Add(".json");
            picker.SuggestedStartLocation = Windows.Storage.Pickers.PickerLocationId.DocumentsLibrary;

            // As with export, a null file means the user cancelled and nothing changes.
            var file = await picker.PickSingleFileAsync();
            if (file == null)
                return;

            var json = await Windows.Storage.FileIO.ReadTextAsync(file);
            // Import writes into AppSettings, and the controls are refreshed from it, so pressing
            // OK afterwards keeps the imported values. Credentials are not in the file.
            if (AppSettings.TryImportSettingsJson(json, out var error))
            {
                ShowSettings();
                _importExportStatus.Text = "Настройки импортированы. Нажмите OK или продолжите редактирование.";
            }
            else
            {
                // If no error text is returned, a generic word is shown after the prefix.
                _importExportStatus.Text = "Импорт не выполнен: " + (error ?? "ошибка");
            }
        }
        catch (Exception ex)
        {
            _importExportStatus.Text = "Ошибка импорта: " + ex.Message;
        }
    }

    private void OkButton_Click(object sender, RoutedEventArgs e)
    {
        // Surrounding spaces are trimmed, and a null Text becomes an empty string.
        var email = _emailBox.Text?.Trim() ?? "";
        var password = _passwordBox.Password;

        // A blank password box means "keep the current one": the stored password is reloaded so
        // that Save below does not overwrite it with an empty value.
        if (string.IsNullOrEmpty(password))
        {
            password = CredentialsService.Load().Password ?? "";
        }

        // An empty email skips the credentials save entirely, so clearing the box does not erase
        // the stored email or password.
        if (!string.IsNullOrEmpty(email))
        {
            CredentialsService.Save(email, password);
        }

        AppSettings.Opacity = _opacitySlider.Value;

        // Each selection is checked by type before it is assigned. An empty or unexpected
        // selection leaves the existing AppSettings value as it was.
        if (_schemeComboBox.SelectedItem is ColorScheme scheme)
        {
            AppSettings.SchemeId = scheme.Id;
        }

        AppSettings.SoundsEnabled = _soundsEnabledBox.IsChecked == true;

        if (_soonSoundCombo.SelectedItem is SoundPreset soon)
            AppSettings.SoonSoundId = soon.Id;
        if (_organizerSoundCombo.SelectedItem is SoundPreset organizer)
            AppSettings.OrganizerSoundId = organizer.Id;
        if (_participantSoundCombo.SelectedItem is SoundPreset participant)
            AppSettings.ParticipantSoundId = participant.Id;

        if (_weatherRefreshCombo.SelectedItem is int refreshMinutes)
            AppSettings.WeatherRefreshMinutes = refreshMinutes;
        // A blank city is stored as an empty string, not as null.
        AppSettings.WeatherCity = _weatherCityBox.Text?.Trim() ?? "";

        AppSettings.AlwaysOnTop = _alwaysOnTopBox.IsChecked == true;
        AppSettings.UseDarkTheme = _darkThemeBox.IsChecked == true;
        if (_fontSizeCombo.SelectedItem is ComboBoxItem fontItem && fontItem.Tag is int fontSize)
            AppSettings.ListFontSize = fontSize;
        if (_densityCombo.SelectedItem is ComboBoxItem densityItem && densityItem.Tag is int density)
            AppSettings.ListDensity = density;

        // Save runs after every property has been assigned, and the window closes only after
        // saving. Closing the window any other way discards the edits, apart from any import
        // already written into AppSettings.
        AppSettings.Save();
        Close();
    }

    /// <summary>
    /// Adds a caption and a grid row to the given panel and returns the combo so the caller can
    /// keep it. The Test button is wired only to this combo.
    /// </summary>
    private ComboBox CreateSoundRow(string label, Panel panel)
    {
        panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 0, 0, 6) });

        var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
        // The star column stretches the combo to fill the row, and the auto column is sized to fit
        // the Test button.
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Auto) });

        var combo = new ComboBox
        {
            ItemsSource = SoundPreset.All.ToList(),
            DisplayMemberPath = "Name",
            MinWidth = 180,
            Margin = new Thickness(0, 0, 8, 0)
        };
        var testButton = new Button { Content = "Тест", MinWidth = 64 };
        // The handler reads _soundTestStatus when it is clicked. The rows are built before that
        // field is assigned, but the constructor has finished by the time any click happens.
        testButton.Click += (_, _) =>
        {
            if (combo.SelectedItem is SoundPreset preset)
            {
                // The playback task is not awaited, so the status text updates straight away
                // rather than after the sound finishes.
                SoundService.PlayPresetAsync(preset.Id);
                _soundTestStatus.Text = $"Проигрывается: {preset.Name}";
            }
            else
            {
                _soundTestStatus.Text = "Выберите звуковой пресет.";
            }
        };

        Grid.SetColumn(combo, 0);
        Grid.SetColumn(testButton, 1);
        row.Children.Add(combo);
        row.Children.Add(testButton);
        panel.Children.Add(row);

        return combo;
    }
}
