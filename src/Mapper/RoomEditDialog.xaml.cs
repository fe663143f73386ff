/*
 * Edits one room in a modal dialog. The constructor copies the room's text fields into the boxes
 * and into the result properties, then builds the flag checkboxes and one row per exit in code.
 * Save reads every control back, merging checked known flags with comma-separated free-text flags,
 * and builds ExitEdits in row order. Cancel leaves the text properties at the room's values, while
 * Flags and ExitEdits stay empty. The room and model are only read here.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.UI;
using brimeVel.Client.UI.Settings;

namespace brimeVel.Client.Mapper;

/// <summary>Edit a room's name, area, colour, description, flags, and exits.
/// Results are read off the public properties after ShowDialog returns.</summary>
public partial class RoomEditDialog : ThemedWindow
{
    // Common MUD room flags — (flag string, human label).
    private static readonly (string Flag, string Label)[] KnownFlags =
    {
        ("dark",       "Dark"),
        ("deathtrap",  "Deathtrap"),
        ("water",      "Water"),
        ("safe",       "Safe (no combat)"),
        ("indoor",     "Indoor"),
        ("shop",       "Shop"),
        ("inn",        "Inn"),
    };

    /// <summary>
    /// Seeded from the room in the constructor and overwritten only by Save.
    /// </summary>
    public string RoomName    { get; private set; }
    public string Area        { get; private set; }
    public string Vnum        { get; private set; }
    public string Color       { get; private set; }
    public string Description { get; private set; }
    /// <summary>
    /// Unlike the text properties, Flags and ExitEdits stay empty until Save runs.
    /// </summary>
    public List<string> Flags { get; private set; } = new();
    public List<(string Direction, DoorState Door, bool NoGo)> ExitEdits { get; private set; } = new();

    // controls built in code
    private readonly List<CheckBox> _flagCheckboxes = new();
    /// <summary>
    /// One entry per exit row, in display order; Save reads the current door selection and NoGo
    /// state from these controls.
    /// </summary>
    private readonly List<(string Direction, ComboBox DoorCombo, CheckBox NoGoCheck)> _exitRows = new();

    // Short order for sorting exits: compass first, then vertical.
    private static readonly string[] DirOrder = { "n", "ne", "e", "se", "s", "sw", "w", "nw", "u", "d" };

    public RoomEditDialog(MapRoom room, MapModel model)
    {
        InitializeComponent();
        Title = "Edit Room — " + room.Name;

        NameBox.Text = room.Name;
        AreaBox.Text = room.Area;
        VnumBox.Text = room.Vnum;
        ColorHexBox.Text = room.Color;
        DescriptionBox.Text = room.Description;
        RoomName = room.Name;
        Area = room.Area;
        Vnum = room.Vnum;
        Color = room.Color;
        Description = room.Description;
        UpdateSwatch();

        BuildFlags(room);
        BuildExits(room, model);
    }

    // ── Flags ────────────────────────────────────────────────────────────────

    private void BuildFlags(MapRoom room)
    {
        // Case-insensitive, so a stored "Dark" flag matches the known "dark" checkbox and is not
        // also copied into the free-text box.
        var known = new HashSet<string>(KnownFlags.Select(f => f.Flag), System.StringComparer.OrdinalIgnoreCase);

        foreach (var (flag, label) in KnownFlags)
        {
            // Tag holds the lowercase flag string, which Save emits in place of the room's
            // original casing.
            var cb = new CheckBox
            {
                Content  = label,
                Margin   = new Thickness(0, 0, 14, 8),
                IsChecked = room.Flags.Contains(flag, System.StringComparer.OrdinalIgnoreCase),
                Tag      = flag,
            };
            _flagCheckboxes.Add(cb);
            FlagsPanel.Children.Add(cb);
        }

        // Leftover flags (not in the known set) go into the free-text box.
        OtherFlagsBox.Text = string.Join(", ", room.Flags.Where(f => !known.Contains(f)));
    }

    // ── Exits ────────────────────────────────────────────────────────────────

    private void BuildExits(MapRoom room, MapModel model)
    {
        // Sorts by position in DirOrder, ignoring case; unknown directions get 99 and land last,
        // keeping their relative order because OrderBy is stable. Example: keys "u", "N", "portal"
        // sort to N, u, portal.
        var sorted = room.Exits.Keys
            .OrderBy(d => { var i = System.Array.IndexOf(DirOrder, d.ToLowerInvariant()); return i < 0 ? 99 : i; })
            .ToList();

        // With no exits, the placeholder label is shown and no rows are built, so ExitEdits is
        // empty after Save.
        if (sorted.Count == 0)
        {
            NoExitsLabel.Visibility = Visibility.Visible;
            return;
        }

        foreach (var dir in sorted)
        {
            // The target name falls back to the raw TargetId when the model has no room with that
            // id.
            var exit = room.Exits[dir];

            // Resolve target name now (model may not change while dialog is open).
            string targetName = model.Rooms.TryGetValue(exit.TargetId, out var r) ? r.Name : exit.TargetId;

            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });   // dir
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) }); // target
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });    // door
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(60) });   // nogo

            var dirLabel = new TextBlock
            {
                Text = dir.ToUpperInvariant(),
                FontWeight = FontWeights.SemiBold,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
            };
            // A resource reference rather than a fixed brush, so the label follows theme changes.
            dirLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextForeground");
            Grid.SetColumn(dirLabel, 0);

            var targetLabel = new TextBlock
            {
                Text = targetName,
                FontSize = 11,
                TextTrimming = TextTrimming.CharacterEllipsis,
                VerticalAlignment = VerticalAlignment.Center,
            };
            targetLabel.SetResourceReference(TextBlock.ForegroundProperty, "TextMuted");
            Grid.SetColumn(targetLabel, 1);

            var doorCombo = new ComboBox { VerticalAlignment = VerticalAlignment.Center, FontSize = 11 };
            // Item order must match DoorState's numeric values, because the selected index is cast
            // to and from the enum both here and in Save.
            doorCombo.Items.Add("None");
            doorCombo.Items.Add("Open");
            doorCombo.Items.Add("Closed");
            doorCombo.Items.Add("Locked");
            doorCombo.Items.Add("Hidden");
            doorCombo.SelectedIndex = (int)exit.Door;
            Grid.SetColumn(doorCombo, 2);

            var nogoCheck = new CheckBox
            {
                Content = "NoGo",
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                IsChecked = exit.NoGo,
            };
            Grid.SetColumn(nogoCheck, 3);

            row.Children.Add(dirLabel);
            row.Children.Add(targetLabel);
            row.Children.Add(doorCombo);
            row.Children.Add(nogoCheck);

            ExitsList.Items.Add(row);
            _exitRows.Add((dir, doorCombo, nogoCheck));
        }
    }

    // ── Colour helpers ────────────────────────────────────────────────────────

    private void ColorHexBox_TextChanged(object sender, TextChangedEventArgs e) => UpdateSwatch();

    /// <summary>
    /// Blank or unparsable text shows a transparent swatch instead of raising an error.
    /// </summary>
    private void UpdateSwatch()
    {
        var text = ColorHexBox.Text.Trim();
        ColorSwatch.Background = TryParseColor(text, out var c)
            ? new SolidColorBrush(c)
            : Brushes.Transparent;
    }

    /// <summary>
    /// ColorConverter accepts named colours and hex forms and throws on bad input, which is turned
    /// into false here.
    /// </summary>
    private static bool TryParseColor(string text, out Color color)
    {
        color = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try { color = (Color)ColorConverter.ConvertFromString(text); return true; }
        catch { return false; }
    }

    private void PickColor_Click(object sender, RoutedEventArgs e)
    {
        // The picker starts from the current valid colour, or from white if the box cannot be
        // parsed.
        var initial = TryParseColor(ColorHexBox.Text.Trim(), out var c) ? c : Colors.White;
        var dlg = new ColorPickerDialog("Room Color", initial, Colors.White) { Owner = this };
        // Writes back as #RRGGBB and drops alpha; e.g. R=255, G=128, B=0 gives "#FF8000".
        if (dlg.ShowDialog() == true)
            ColorHexBox.Text = $"#{dlg.SelectedColor.R:X2}{dlg.SelectedColor.G:X2}{dlg.SelectedColor.B:X2}";
    }

    // ── Save / Cancel ────────────────────────────────────────────────────────

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        RoomName    = NameBox.Text;
        Area        = AreaBox.Text;
        Vnum        = VnumBox.Text;
        Color       = ColorHexBox.Text.Trim();
        Description = DescriptionBox.Text;

        // Example: Dark and Shop checked plus free text "windy, , cold " gives [dark, shop, windy,
        // cold]; empty pieces are dropped, and duplicates between the checkboxes and the text are
        // kept.
        Flags = _flagCheckboxes
            .Where(cb => cb.IsChecked == true)
            .Select(cb => (string)cb.Tag)
            .Concat(OtherFlagsBox.Text.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0))
            .ToList();

        // Every row is emitted whether changed or not, with the combo index cast back to
        // DoorState.
        ExitEdits = _exitRows
            .Select(r => (r.Direction, (DoorState)r.DoorCombo.SelectedIndex, r.NoGoCheck.IsChecked == true))
            .ToList();

        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
