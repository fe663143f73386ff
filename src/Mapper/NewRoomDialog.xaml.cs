/*
 * Collects a direction and a name for a new room. The ten toggle buttons behave as a single-choice
 * group, and each click enables or disables Dig according to whether a button is left checked. The
 * direction code is stored on every click, the name only when Dig is pressed, and DialogResult
 * tells the caller which button closed the dialog.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using brimeVel.Client.UI;

namespace brimeVel.Client.Mapper;

/// <summary>Name a new room and choose the compass/vertical direction from the room it's
/// dug from. Result is read off the public <c>Direction</c> / <c>NewRoomName</c>.</summary>
public partial class NewRoomDialog : ThemedWindow
{
    /// <summary>
    /// Null until a button is checked, and back to null if the checked button is clicked again.
    /// </summary>
    public string Direction { get; private set; }
    public string NewRoomName { get; private set; } = "";

    private readonly ToggleButton[] _compassButtons;

    public NewRoomDialog()
    {
        InitializeComponent();
        _compassButtons = new[] { NwButton, NButton, NeButton, WButton, EButton, SwButton, SButton, SeButton, UpButton, DownButton };
        NameBox.Focus();
    }

    private void Direction_Click(object sender, RoutedEventArgs e)
    {
        var btn = (ToggleButton)sender;
        foreach (var b in _compassButtons)
            if (b != btn) b.IsChecked = false;
        // Clicking the already-checked button unchecks it, so Direction returns to null and Dig is
        // disabled.
        Direction = btn.IsChecked == true ? DirectionFor(btn) : null;
        DigButton.IsEnabled = Direction != null;
    }

    private string DirectionFor(ToggleButton btn)
    {
        if (btn == NwButton) return "nw";
        if (btn == NButton)  return "n";
        if (btn == NeButton) return "ne";
        if (btn == WButton)  return "w";
        if (btn == EButton)  return "e";
        if (btn == SwButton) return "sw";
        if (btn == SButton)  return "s";
        if (btn == SeButton) return "se";
        if (btn == UpButton) return "u";
        // Of the ten buttons in the array, only DownButton reaches this fallback.
        return "d";
    }

    private void Dig_Click(object sender, RoutedEventArgs e)
    {
        NewRoomName = NameBox.Text;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
}
