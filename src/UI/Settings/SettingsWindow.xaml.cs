/*
 * A settings dialog that loads the persisted client settings, shows them across three switchable
 * panels, and writes the edited values back when the user saves. The constructor runs in a fixed
 * order: it loads the settings, builds the controls, fills the font and voice lists, copies the
 * stored values into the fields, then shows the first panel. Terminal colors are edited in a
 * 16-slot working array of "#RRGGBB" overrides, where null means the slot uses the output view's
 * default palette color. The swatches read that array through CurrentColor, and the color picker
 * writes to it. Save_Click copies every field back, stores the settings, and applies the theme;
 * Cancel_Click closes without changing anything.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Controls;

namespace brimeVel.Client.UI.Settings;

public partial class SettingsWindow : ThemedWindow
{
    private readonly ClientSettings _settings; // existing persisted settings object
    private StackPanel[] _panels;
    private readonly string?[] _ansiColors = new string?[16];

    public SettingsWindow()
    {
        _settings = SettingsService.Load();
        InitializeComponent();
        _panels = [PanelBehavior, PanelAppearance, PanelAccessibility];
        // The lists are filled before PopulateFields because that method picks the saved voice
        // from TtsVoiceSelector's items and sets the font text.
        PopulateFontList();
        PopulateVoiceList();
        PopulateFields();
        ShowPanel(0);
    }

    private void CategoryList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => ShowPanel(CategoryList.SelectedIndex);

    private void ShowPanel(int index)
    {
        // This guard covers selection events raised before the constructor assigns _panels, since
        // InitializeComponent runs first.
        if (_panels == null) return;
        for (int i = 0; i < _panels.Length; i++)
            _panels[i].Visibility = i == index ? Visibility.Visible : Visibility.Collapsed;
    }

    private void PopulateFontList()
    {
        var fonts = Fonts.SystemFontFamilies
            .Select(f => f.Source)
            .OrderBy(s => s, StringComparer.OrdinalIgnoreCase)
            .ToList();
        foreach (var name in fonts)
            FontFamilySelector.Items.Add(name);
    }

    private void PopulateVoiceList()
    {
        // This entry is added first so it is always index 0, which both voice selection and
        // Save_Click treat as "no specific voice". If creating the synthesizer or listing voices
        // throws, the list keeps only this entry.
        TtsVoiceSelector.Items.Add("(System default)");
        try
        {
            using var synth = new System.Speech.Synthesis.SpeechSynthesizer();
            foreach (var v in synth.GetInstalledVoices())
                if (v.Enabled)
                    TtsVoiceSelector.Items.Add(v.VoiceInfo.Name);
        }
        catch { /* SAPI not available */ }
    }

    // Canonical ANSI labels shared by both swatch grids.
    // Indices 0–7 are normal; 8–15 are the bright variants the game emits.
    private static readonly string[] AnsiLabels =
    [
        "Black", "D.Blue",  "D.Green",  "D.Cyan",    "D.Red",    "D.Mag",     "D.Yellow", "Gray",
        "D.Gray","Blue",    "Green",    "Cyan",      "Red",      "Magenta",   "Yellow",   "White",
    ];

    private void PopulateFields()
    {
        SpeedwalkBox.IsChecked         = _settings.SpeedwalkEnabled;
        RepeatEnterBox.IsChecked       = _settings.RepeatEnterCommand;
        VerboseModeBox.IsChecked       = _settings.VerboseMode;
        HistorySizeBox.Text            = _settings.HistorySize.ToString();

        // Stored theme keys map to combo labels, and unknown values pass through unchanged.
        // Save_Click stores the label itself, so a saved "Ledger (Light)" matches through the
        // default arm. If nothing matches, the selection falls back to index 0.
        string themeLabel = _settings.Theme switch
        {
            "Dark"        => "Cartographer (Dark)",
            "Light"       => "Ledger (Light)",
            "Pastel Mode" => "Bubblegum (Light)",
            "Boring"      => "Retro MUD (Grey)",
            _             => _settings.Theme,
        };
        foreach (ComboBoxItem item in ThemeSelector.Items)
        {
            if ((string)item.Content == themeLabel)
            {
                ThemeSelector.SelectedItem = item;
                break;
            }
        }
        if (ThemeSelector.SelectedItem is null)
            ThemeSelector.SelectedIndex = 0;

        // The flag makes FontSelector_Changed skip previews while both selectors are assigned, so
        // one explicit UpdateFontPreview runs afterwards with both values in place.
        _fontPreviewSuspended = true;
        FontFamilySelector.Text  = _settings.OutputFont;
        FontSizeSelector.Text    = _settings.OutputFontSize.ToString("0.##");
        _fontPreviewSuspended    = false;
        UpdateFontPreview();

        // Load ANSI palette into the working array and refresh both swatch grids.
        var saved = _settings.AnsiColors;
        // At most 16 saved entries are used. Slots beyond a shorter or null saved array stay null,
        // meaning factory default, and extra entries are ignored.
        for (int i = 0; i < 16; i++)
            _ansiColors[i] = saved is not null && i < saved.Length ? saved[i] : null;

        // Slots 0–7 go in the dim grid and 8–15 in the bright grid, matching the index split that
        // RefreshSwatch relies on.
        BuildSwatchRow(DimSwatchGrid,    0, 8);
        BuildSwatchRow(BrightSwatchGrid, 8, 16);

        TtsEnabledBox.IsChecked    = _settings.TtsEnabled;
        TtsRateSlider.Value        = _settings.TtsRate;
        TtsVolumeSlider.Value      = _settings.TtsVolume;
        TtsSkipPromptsBox.IsChecked = _settings.TtsSkipPrompts;

        // Default shows "(System default)" at index 0 when no specific voice is saved.
        TtsVoiceSelector.SelectedItem = !string.IsNullOrEmpty(_settings.TtsVoice)
            ? TtsVoiceSelector.Items.Cast<string>().FirstOrDefault(v => v == _settings.TtsVoice)
                ?? TtsVoiceSelector.Items[0]  // fall back to System default
            : TtsVoiceSelector.Items[0];

        SoundVolumeSlider.Value = _settings.SoundVolume;
    }

    // ── Swatch grids ───────────────────────────────────────────────────────

    private void BuildSwatchRow(System.Windows.Controls.Primitives.UniformGrid grid, int from, int to)
    {
        grid.Children.Clear();
        for (int i = from; i < to; i++)
        {
            int idx = i; // capture
            grid.Children.Add(MakeSwatch(idx));
        }
    }

    private Border MakeSwatch(int idx)
    {
        var color = CurrentColor(idx);
        var border = new Border
        {
            Height          = 40,
            Margin          = new Thickness(2),
            CornerRadius    = new CornerRadius(3),
            BorderThickness = new Thickness(1),
            BorderBrush     = Brushes.Transparent,
            Background      = new SolidColorBrush(color),
            Cursor          = System.Windows.Input.Cursors.Hand,
            ToolTip         = $"{idx}: {AnsiLabels[idx]}",
        };

        var label = new TextBlock
        {
            Text                = idx.ToString(),
            FontSize            = 9,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment   = System.Windows.VerticalAlignment.Bottom,
            Margin              = new Thickness(0, 0, 0, 2),
            Foreground          = ContrastBrush(color),
        };
        border.Child = label;

        // The handler captures this swatch's slot, so a click edits only that entry of
        // _ansiColors.
        border.MouseLeftButtonUp += (_, _) => OpenColorPicker(idx);

        return border;
    }

    private void RefreshSwatch(int idx)
    {
        // A slot is mapped to its grid child. For example, idx 11 goes to BrightSwatchGrid child
        // 3. If the grid has not been built yet, nothing is refreshed.
        var grid   = idx < 8 ? DimSwatchGrid : BrightSwatchGrid;
        var offset = idx < 8 ? idx : idx - 8;
        if (offset >= grid.Children.Count) return;

        var border = (Border)grid.Children[offset];
        var color  = CurrentColor(idx);
        border.Background = new SolidColorBrush(color);
        ((TextBlock)border.Child).Foreground = ContrastBrush(color);
    }

    private void OpenColorPicker(int idx)
    {
        var current = CurrentColor(idx);
        var factoryDefault = OutputView.GetDefaultPaletteColor(idx);
        var label   = $"{idx}: {AnsiLabels[idx]}";

        var dlg = new ColorPickerDialog(label, current, factoryDefault) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // If the user picked the factory default, null the override so we revert cleanly.
            var c = dlg.SelectedColor;
            // A color is stored as uppercase hex, so R=255, G=128, B=0 becomes "#FF8000". Picking
            // exactly the factory color stores null instead, so the slot follows the default.
            _ansiColors[idx] = c == factoryDefault ? null : $"#{c.R:X2}{c.G:X2}{c.B:X2}";
            RefreshSwatch(idx);
        }
    }

    /// <summary>Returns the current color for slot <paramref name="idx"/> (override or factory default).</summary>
    private Color CurrentColor(int idx)
    {
        var hex = _ansiColors[idx];
        // Only 7-character strings with three valid hex pairs are used. The first character is not
        // checked. "#FF8000" gives (255,128,0), and null, short, or malformed values fall back to
        // the default palette color.
        return hex is { Length: 7 }
            && byte.TryParse(hex[1..3], System.Globalization.NumberStyles.HexNumber, null, out byte r)
            && byte.TryParse(hex[3..5], System.Globalization.NumberStyles.HexNumber, null, out byte g)
            && byte.TryParse(hex[5..7], System.Globalization.NumberStyles.HexNumber, null, out byte b)
            ? Color.FromRgb(r, g, b)
            : OutputView.GetDefaultPaletteColor(idx);
    }

    /// <summary>Returns white or black depending on perceived background lightness.</summary>
    private static System.Windows.Media.Brush ContrastBrush(Color c)
    {
        // This is a weighted brightness on a 0–255 scale. Yellow (255,255,0) gives about 226,
        // which is above 140, so the label is black. Blue (0,0,255) gives about 29, so the label
        // is white.
        double luminance = 0.299 * c.R + 0.587 * c.G + 0.114 * c.B;
        return luminance > 140 ? Brushes.Black : Brushes.White;
    }

    private bool _fontPreviewSuspended;

    private void FontSelector_Changed(object sender, RoutedEventArgs e)
    {
        if (_fontPreviewSuspended) return;
        UpdateFontPreview();
    }

    private void UpdateFontPreview()
    {
        // If the FontFamily constructor rejects the typed name, Consolas is used. A size that does
        // not parse or falls outside 6–72 leaves the preview size as it was.
        try { FontPreview.FontFamily = new FontFamily(FontFamilySelector.Text); }
        catch { FontPreview.FontFamily = new FontFamily("Consolas"); }

        if (double.TryParse(FontSizeSelector.Text, out double size) && size >= 6 && size <= 72)
            FontPreview.FontSize = size;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Behavior
        _settings.SpeedwalkEnabled  = SpeedwalkBox.IsChecked == true;
        _settings.RepeatEnterCommand = RepeatEnterBox.IsChecked == true;
        _settings.VerboseMode        = VerboseModeBox.IsChecked == true;
        // A history size that does not parse or is negative keeps the previous value.
        if (int.TryParse(HistorySizeBox.Text, out int size) && size >= 0)
            _settings.HistorySize = size;

        // Appearance
        _settings.Theme = (ThemeSelector.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "Boring";

        // Typography
        var fontFace = FontFamilySelector.Text.Trim();
        // A blank font name or an out-of-range size keeps the stored value, using the same 6–72
        // bounds as the preview.
        if (!string.IsNullOrEmpty(fontFace))
            _settings.OutputFont = fontFace;
        if (double.TryParse(FontSizeSelector.Text, out double fontSize) && fontSize >= 6 && fontSize <= 72)
            _settings.OutputFontSize = fontSize;

        // Terminal colors: persist override array and push into OutputView static.
        _settings.AnsiColors = (string?[])_ansiColors.Clone();
        OutputView.ApplyCustomColors(_ansiColors);

        // Accessibility / TTS
        _settings.TtsEnabled      = TtsEnabledBox.IsChecked == true;
        _settings.TtsRate         = (int)TtsRateSlider.Value;
        _settings.TtsVolume       = (int)TtsVolumeSlider.Value;
        _settings.TtsSkipPrompts  = TtsSkipPromptsBox.IsChecked == true;
        // Index 0, "(System default)", is stored as an empty string, which PopulateFields maps
        // back to index 0.
        _settings.TtsVoice        = TtsVoiceSelector.SelectedIndex > 0
                                    ? (string)TtsVoiceSelector.SelectedItem : string.Empty;
        _settings.SoundVolume     = (int)SoundVolumeSlider.Value;

        // The theme is applied after saving. Setting DialogResult to true lets the caller of
        // ShowDialog tell a save from a cancel.
        SettingsService.Save(_settings);
        App.ApplyTheme(_settings.Theme);
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closing without setting DialogResult makes ShowDialog return false. _settings is left
    /// unsaved, and all edits, including color overrides, are discarded.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
