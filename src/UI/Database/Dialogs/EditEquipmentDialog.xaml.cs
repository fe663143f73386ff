/*
 * Builds an equipment edit form at run time and reads it back on save. The form has fixed text
 * fields, one text box per stat definition, and a multiline secondary-affects box. BuildForm
 * registers every box in _fields under a key, and OnSave reads the same keys back into Result.
 * Result is a fresh object that takes only the Id from the item passed in. The caller's item is
 * therefore untouched, and the caller gets a separate object when the dialog returns true.
 */
namespace brimeVel.Client.UI.Database.Dialogs;

using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core.Database;

public partial class EditEquipmentDialog : ThemedWindow
{
    /// <summary>
    /// Starts as a new object, with only Id copied in the constructor, so cancelling or saving
    /// never changes the caller's item.
    /// </summary>
    public EquipmentItem Result { get; private set; } = new();

    private readonly List<StatDefinition> _stats;
    /// <summary>
    /// Fixed keys such as "item_name" and stat ColumnNames share this one map, so a later
    /// registration under the same key replaces the earlier box. OnSave indexes it directly, so
    /// every key it reads must be registered here first.
    /// </summary>
    private readonly Dictionary<string, TextBox> _fields = [];

    public EditEquipmentDialog(EquipmentItem item, List<StatDefinition> stats)
    {
        InitializeComponent();
        _stats = stats;
        // Id 0 marks an item not yet stored, so the title reads "Add Equipment" instead of "Edit
        // Equipment".
        Title  = item.Id == 0 ? "Add Equipment" : "Edit Equipment";
        Result.Id = item.Id;
        BuildForm(item);
    }

    private void BuildForm(EquipmentItem item)
    {
        AddField("Item Name *", "item_name", item.ItemName);
        AddField("Mob Source",  "mob_source", item.MobSource);
        AddField("Zone",        "zone",       item.Zone);

        // With no stat definitions, neither the header nor the grid is built, and OnSave's stat
        // loop has nothing to read.
        if (_stats.Count > 0)
        {
            FormPanel.Children.Add(MakeSectionHeader("Stats"));

            var grid = new System.Windows.Controls.Primitives.UniformGrid { Columns = 2 };
            foreach (var stat in _stats)
            {
                // A missing stat key and a stored null both show as an empty box.
                var val  = item.Stats.TryGetValue(stat.ColumnName, out var v) ? v ?? "" : "";
                var wrap = new StackPanel { Margin = new Thickness(0, 0, 8, 6) };
                wrap.Children.Add(MakeLabel(stat.DisplayName));
                var tb = MakeTextBox(val);
                // Keyed by ColumnName so that OnSave can write the text back into Stats under the
                // same column.
                _fields[stat.ColumnName] = tb;
                wrap.Children.Add(tb);
                grid.Children.Add(wrap);
            }
            FormPanel.Children.Add(grid);
        }

        // Always added, so the "secondary_affects" lookup in OnSave always finds a box.
        FormPanel.Children.Add(MakeSectionHeader("Secondary Affects"));
        AddMultilineField("secondary_affects", item.SecondaryAffects);
    }

    private void AddField(string label, string key, string value)
    {
        var wrap = new StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        wrap.Children.Add(MakeLabel(label));
        var tb = MakeTextBox(value);
        _fields[key] = tb;
        wrap.Children.Add(tb);
        FormPanel.Children.Add(wrap);
    }

    private void AddMultilineField(string key, string value)
    {
        var tb = MakeTextBox(value);
        // Taller than the 30-pixel single-line boxes, and accepts Enter so the text can span
        // several lines.
        tb.Height = 72;
        tb.AcceptsReturn = true;
        tb.VerticalScrollBarVisibility = ScrollBarVisibility.Auto;
        _fields[key] = tb;
        FormPanel.Children.Add(tb);
    }

    /// <summary>
    /// FindResource throws when a key is missing, so these theme resources must be reachable from
    /// the window.
    /// </summary>
    private TextBlock MakeSectionHeader(string text) => new()
    {
        Text       = text,
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UIFont"),
        FontSize   = 12,
        FontWeight = FontWeights.SemiBold,
        Foreground = (System.Windows.Media.Brush)FindResource("TextMuted"),
        Margin     = new Thickness(0, 14, 0, 6),
    };

    private TextBlock MakeLabel(string text) => new()
    {
        Text       = text,
        FontFamily = (System.Windows.Media.FontFamily)FindResource("UIFont"),
        FontSize   = 12,
        Foreground = (System.Windows.Media.Brush)FindResource("TextForeground"),
        Margin     = new Thickness(0, 0, 0, 3),
    };

    private TextBox MakeTextBox(string value) => new()
    {
        Text            = value,
        Height          = 30,
        Padding         = new Thickness(6, 4, 6, 4),
        Background      = (System.Windows.Media.Brush)FindResource("InputBackground"),
        Foreground      = (System.Windows.Media.Brush)FindResource("TextForeground"),
        BorderBrush     = (System.Windows.Media.Brush)FindResource("PanelBorder"),
        FontFamily      = (System.Windows.Media.FontFamily)FindResource("UIFont"),
        FontSize        = 13,
    };

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Validation runs before any Result field is written, so a rejected save leaves Result
        // unchanged and the dialog open.
        if (string.IsNullOrWhiteSpace(_fields["item_name"].Text))
        {
            MessageBox.Show("Item Name is required.", "Missing Field",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result.ItemName       = _fields["item_name"].Text.Trim();
        Result.MobSource      = _fields["mob_source"].Text.Trim();
        Result.Zone           = _fields["zone"].Text.Trim();
        Result.SecondaryAffects = _fields["secondary_affects"].Text.Trim();

        foreach (var stat in _stats)
        {
            var text = _fields[stat.ColumnName].Text.Trim();
            // Text that is empty after trimming is stored as null. For example, "  " becomes null
            // and " 12 " becomes "12".
            Result.Stats[stat.ColumnName] = text.Length == 0 ? null : text;
        }

        // Setting DialogResult closes the window and makes ShowDialog return this value.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
