/*
 * Shows a modal WPF form that creates or edits a CharInfoWidget. The constructor fills the form
 * from an existing widget, or from StatBar defaults, and the type combo then decides which
 * sections are shown and how their labels read. The chosen color lives in _colorHex and is kept in
 * step with the hex text box and the swatch, with _suppressColorText stopping the dialog's own
 * text writes from feeding back through the change handler. OK builds Result from the trimmed
 * fields and sets DialogResult, while Cancel closes with Result left null.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Settings;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace brimeVel.Client.UI.Profiles;

public partial class CharInfoWidgetDialog : ThemedWindow
{
    /// <summary>
    /// The working color string, which may hold unparsable typed text; ParseColor falls back only
    /// for the swatch, and OK saves this string as it is.
    /// </summary>
    private string _colorHex = "#4A7A4A";
    /// <summary>
    /// Set only while code writes ColorHexBox, so ColorHexBox_Changed ignores those writes instead
    /// of looping.
    /// </summary>
    private bool _suppressColorText;

    public CharInfoWidget? Result { get; private set; }

    public CharInfoWidgetDialog(CharInfoWidget? existing = null)
    {
        InitializeComponent();

        if (existing == null)
        {
            SelectType("StatBar");
            _colorHex = DefaultColor("StatBar");
            VisibleBox.IsChecked = true;
        }
        else
        {
            SelectType(existing.Type);
            LabelBox.Text = existing.Label;
            PackageBox.Text = existing.GmcpPackage;
            ValueFieldBox.Text = existing.ValueField;
            MaxFieldBox.Text = existing.MaxField;
            ValueVarBox.Text = existing.ValueVar;
            MaxVarBox.Text = existing.MaxVar;
            // Stored unchecked here; RefreshColorSwatch below copies it into ColorHexBox.
            _colorHex = existing.BarColor;
            VisibleBox.IsChecked = existing.Visible;
        }

        // Both run here because TypeCombo_SelectionChanged returns early before the window is
        // loaded, so the constructor's SelectType does not refresh the sections.
        RefreshColorSwatch();
        UpdateSectionVisibility();
        Title = existing == null ? "Add Widget" : "Edit Widget";
    }

    // ── Type selection ────────────────────────────────────────────────────────

    private void SelectType(string type)
    {
        // Matches on each item's Tag; an unknown type, such as a stored value with no matching
        // item, falls back to the first item.
        foreach (ComboBoxItem item in TypeCombo.Items)
        {
            if ((string?)item.Tag == type)
            {
                TypeCombo.SelectedItem = item;
                return;
            }
        }
        TypeCombo.SelectedIndex = 0;
    }

    /// <summary>
    /// With no selection, or a Tag that is not a string, the type counts as StatBar.
    /// </summary>
    private string SelectedType => (TypeCombo.SelectedItem as ComboBoxItem)?.Tag as string ?? "StatBar";

    private void TypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!IsLoaded) return;
        UpdateSectionVisibility();
        // Fill in the newly-selected type's default color when no color is set.
        if (string.IsNullOrWhiteSpace(ColorHexBox.Text))
            SetColor(DefaultColor(SelectedType));
    }

    private void UpdateSectionVisibility()
    {
        // Guard: SelectionChanged can fire during XAML init before controls are connected.
        if (GmcpSection == null) return;

        string type = SelectedType;

        LabelSection.Visibility = type == "CharIdentity" ? Visibility.Collapsed : Visibility.Visible;
        // For example, TimerList gives needsSource true but needsNumeric, needsMax and needsMaxVar
        // false, while Header shows only the label and color sections.
        bool needsSource = type is not "Header" and not "Separator" and not "FightBox";
        bool needsNumeric = needsSource && type is not ("BadgeList" or "TimerList");
        bool needsMax = needsNumeric && type is ("StatBar" or "CharIdentity");
        bool needsMaxVar = needsSource && type is ("StatBar" or "CharIdentity");
        bool needsColor = type is not "Separator";

        GmcpSection.Visibility = needsSource ? Visibility.Visible : Visibility.Collapsed;
        ValueSection.Visibility = needsNumeric ? Visibility.Visible : Visibility.Collapsed;
        MaxSection.Visibility = needsMax ? Visibility.Visible : Visibility.Collapsed;
        MaxVarSection.Visibility = needsMaxVar ? Visibility.Visible : Visibility.Collapsed;
        ColorSection.Visibility = needsColor ? Visibility.Visible : Visibility.Collapsed;

        // Hints and labels depend on widget type.
        if (type == "CharIdentity")
        {
            // CharIdentity reuses the value and max fields for the name and level.
            PackageHint.Text = "Package that sends character name and level (e.g. char.vitals)";
            ValueFieldLabel.Text = "Name Field";
            ValueFieldHint.Text = "JSON field for the character name (e.g. name)";
            MaxFieldLabel.Text   = "Level Field";
            MaxFieldHint.Text    = "JSON field for the level (e.g. level)";
            ValueVarLabel.Text   = "Name Variable";
            ValueVarHint.Text    = "Script variable for the character name";
            MaxVarLabel.Text     = "Level Variable";
            ColorLabel.Text      = "Accent Color";
        }
        else if (type is "BadgeList" or "TimerList")
        {
            // Value and max field labels are left unchanged here because their sections are hidden
            // for list types.
            PackageHint.Text = "e.g.  char.status.affectedby";
            ValueVarLabel.Text  = "Variable";
            ValueVarHint.Text   = "Script variable containing the JSON list, e.g.  gmcp[char][status][affectedby]";
            ColorLabel.Text     = "Accent Color";
        }
        else
        {
            PackageHint.Text    = "e.g.  char.vitals  or  char.prompt";
            ValueFieldLabel.Text = "Value Field";
            ValueFieldHint.Text  = "Use  |  to list fallback aliases, e.g.  hit_points|hp";
            MaxFieldLabel.Text  = "Max Field";
            MaxFieldHint.Text   = "e.g.  max_hit_points|maxhp";
            ValueVarLabel.Text  = "Value Variable";
            ValueVarHint.Text   = "Script variable for the value, e.g.  gmcp[char][prompt][hp]";
            MaxVarLabel.Text    = "Max Variable";
            ColorLabel.Text     = type == "StatBar" ? "Bar Color" : "Accent Color";
        }
    }

    // ── Color swatch ──────────────────────────────────────────────────────────

    private void ColorSwatch_Click(object sender, MouseButtonEventArgs e)
    {
        var current = ParseColor(_colorHex);
        var defaultColor = ParseColor(DefaultColor(SelectedType));
        var dialog = new ColorPickerDialog("Accent Color", current, defaultColor) { Owner = this };
        if (dialog.ShowDialog() == true)
        {
            var c = dialog.SelectedColor;
            // Writes #RRGGBB and drops alpha; R=42, G=122, B=42 becomes "#2A7A2A".
            SetColor($"#{c.R:X2}{c.G:X2}{c.B:X2}");
        }
    }

    private void ColorHexBox_Changed(object sender, TextChangedEventArgs e)
    {
        if (_suppressColorText) return;
        // Text is kept as typed even if invalid; the swatch then shows the fallback color.
        _colorHex = ColorHexBox.Text;
        RefreshColorSwatch();
    }

    /// <summary>
    /// Routes picker and default colors through the suppressed write, so _colorHex is not
    /// overwritten by the text handler.
    /// </summary>
    private void SetColor(string hex)
    {
        _colorHex = hex;
        _suppressColorText = true;
        ColorHexBox.Text = hex;
        _suppressColorText = false;
        RefreshColorSwatch();
    }

    /// <summary>
    /// Also rewrites the box under suppression, so a load or an external change leaves box and
    /// swatch matching _colorHex.
    /// </summary>
    private void RefreshColorSwatch()
    {
        ColorSwatch.Background = new SolidColorBrush(ParseColor(_colorHex));
        _suppressColorText = true;
        ColorHexBox.Text = _colorHex;
        _suppressColorText = false;
    }

    private static System.Windows.Media.Color ParseColor(string hex)
    {
        // Any conversion failure, such as malformed hex, yields #4A7A4A, the same as the initial
        // _colorHex.
        try { return (System.Windows.Media.Color)ColorConverter.ConvertFromString(hex); }
        catch { return System.Windows.Media.Color.FromRgb(0x4A, 0x7A, 0x4A); }
    }

    /// <summary>
    /// TimerList, Header and Separator use the gray default.
    /// </summary>
    private static string DefaultColor(string type) => type switch
    {
        "StatBar"      => "#2A7A2A",
        "TextField"    => "#1A5A9A",
        "BadgeList"    => "#7A4A9A",
        "FightBox"     => "#9A2A2A",
        "CharIdentity" => "#888888",
        _              => "#888888",
    };

    // ── OK / Cancel ───────────────────────────────────────────────────────────

    private void OK_Click(object sender, RoutedEventArgs e)
    {
        string type = SelectedType;
        // A label is required except for Header, Separator and CharIdentity.
        if (string.IsNullOrWhiteSpace(LabelBox.Text) && type is not ("Header" or "Separator" or "CharIdentity"))
        {
            System.Windows.MessageBox.Show("Please enter a label.", "Widget",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            LabelBox.Focus();
            return;
        }

        // Hidden sections still save their text, and the package name is lowercased.
        Result = new CharInfoWidget
        {
            Type         = type,
            Label        = LabelBox.Text.Trim(),
            GmcpPackage  = PackageBox.Text.Trim().ToLowerInvariant(),
            ValueField   = ValueFieldBox.Text.Trim(),
            MaxField     = MaxFieldBox.Text.Trim(),
            ValueVar     = ValueVarBox.Text.Trim(),
            MaxVar       = MaxVarBox.Text.Trim(),
            BarColor     = _colorHex,
            Visible      = VisibleBox.IsChecked == true,
        };

        // Setting DialogResult to true makes ShowDialog return true to the caller.
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Closing without DialogResult makes ShowDialog return false, and Result stays null.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
