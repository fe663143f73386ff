/*
 * Edits a Mob in place by showing its fields in named boxes and writing them back on save. Result
 * is the very object passed in, so a successful save changes the caller's instance directly.
 * Numeric fields are nullable: an empty or unparsable box saves as null rather than failing.
 */
namespace brimeVel.Client.UI.Database.Dialogs;

using System.Windows;
using brimeVel.Client.Core.Database;

public partial class EditMobDialog : ThemedWindow
{
    public Mob Result { get; private set; }

    public EditMobDialog(Mob mob)
    {
        InitializeComponent();
        // Same reference as the argument, not a copy, so OnSave's assignments mutate the caller's
        // Mob.
        Result = mob;
        Title  = mob.Id == 0 ? "Add Mob" : "Edit Mob";

        NameBox.Text   = mob.Name;
        // A null number shows as an empty box, which OnSave turns back into null.
        LevelBox.Text  = mob.Level?.ToString() ?? "";
        ZoneBox.Text   = mob.Zone;
        EraBox.Text    = mob.Era;
        XpBox.Text     = mob.Xp?.ToString() ?? "";
        GoldBox.Text   = mob.Gold?.ToString() ?? "";
        AggroBox.IsChecked = mob.Aggro;
        HpBox.Text     = mob.Hp?.ToString() ?? "";
        ManaBox.Text   = mob.Mana?.ToString() ?? "";
        MvBox.Text     = mob.Movement?.ToString() ?? "";
        DescBox.Text   = mob.Description;
        ItemsBox.Text  = mob.Items;
        NotesBox.Text  = mob.Notes;
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Name is required.", "Missing Field", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        Result.Name        = NameBox.Text.Trim();
        // TryParse with default integer styles allows surrounding spaces, so " 12 " saves as 12,
        // while "abc" or "12.5" saves as null.
        Result.Level       = int.TryParse(LevelBox.Text, out var lvl)  ? lvl  : null;
        Result.Zone        = ZoneBox.Text.Trim();
        Result.Era         = EraBox.Text.Trim();
        // Xp is parsed as long and the other counts as int, so a value above int range still
        // parses here.
        Result.Xp          = long.TryParse(XpBox.Text, out var xp)     ? xp   : null;
        Result.Gold        = int.TryParse(GoldBox.Text, out var gl)     ? gl   : null;
        // IsChecked is nullable, and only an explicit true counts as aggressive.
        Result.Aggro       = AggroBox.IsChecked == true;
        Result.Hp          = int.TryParse(HpBox.Text, out var hp)      ? hp   : null;
        Result.Mana        = int.TryParse(ManaBox.Text, out var mn)     ? mn   : null;
        Result.Movement    = int.TryParse(MvBox.Text, out var mv)      ? mv   : null;
        Result.Description = DescBox.Text.Trim();
        Result.Items       = ItemsBox.Text.Trim();
        Result.Notes       = NotesBox.Text.Trim();

        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e) => DialogResult = false;
}
