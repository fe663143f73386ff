/*
 * Lists mobs filtered by the name and zone search boxes in a grid bound to a collection of Mob
 * objects, with add, edit, delete, bulk save, import and column visibility toggles. Initialize
 * must run before any handler. Each change is written through the database manager, and then
 * Refresh replaces the collection with a fresh query.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.Core.Database;
using brimeVel.Client.UI.Database.Dialogs;

namespace brimeVel.Client.UI.Database.Tabs
{
    public partial class MobsTab : UserControl
    {
        /// <summary>
        /// Assigned only in Initialize; handlers used before then dereference null.
        /// </summary>
        private DatabaseManager _db = null!;
        /// <summary>
        /// The grid is bound to these objects, so inline edits change the Mob instances that OnSave
        /// later reads.
        /// </summary>
        private ObservableCollection<Mob> _mobs = new();

        public MobsTab()
        {
            InitializeComponent();
        }

        public void Initialize(DatabaseManager db)
        {
            _db = db;
            Refresh();
        }

        private void Refresh()
        {
            // A new collection is built each time, so inline edits not yet saved are dropped;
            // blank boxes are passed as null.
            _mobs = new ObservableCollection<Mob>(_db.GetMobs(SearchBox.Text.Trim().NullIfEmpty(), ZoneSearchBox.Text.Trim().NullIfEmpty()));
            MobsGrid.ItemsSource = _mobs;
        }

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            var dlg = new EditMobDialog(new Mob()) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _db.SaveMob(dlg.Result);
            Refresh();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            if (MobsGrid.SelectedItem is not Mob m) return;
            // The selected Mob instance itself is handed to the dialog, not a fresh copy from the
            // database.
            var dlg = new EditMobDialog(m) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _db.SaveMob(dlg.Result);
            Refresh();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            MobsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
            // Every named mob is saved whether edited or not, since there is no change tracking;
            // the loop runs over a snapshot copy of the collection.
            foreach (var m in _mobs.ToList())
            {
                // Mobs with no name are skipped, e.g. a row left blank.
                if (string.IsNullOrWhiteSpace(m.Name)) continue;
                _db.SaveMob(m);
            }
            Refresh();
        }

        private void OnImport(object sender, RoutedEventArgs e)
        {
            // Import is only offered for one MudType value; any other shows a message and changes
            // nothing.
            if (_db.MudType != "LegendMUD")
            {
                MessageBox.Show("Import from LegendHUB is only available for LegendMUD databases.",
                                "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (MessageBox.Show("Import all mobs from legendhub.org? Existing imported mobs will be updated.",
                                "Import Mobs", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

            var win = Window.GetWindow(this);
            var db  = _db;
            // ShowDialog blocks while the dialog runs the importer factory with a progress sink
            // and a cancellation token.
            new ImportProgressDialog(
                (p, ct) => new LegendHubImporter().ImportMobsAsync(db, p, ct),
                "Import Mobs from LegendHUB")
            { Owner = win }.ShowDialog();

            // Re-queries after the dialog closes, whatever its result.
            Refresh();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            if (MobsGrid.SelectedItem is not Mob m) return;
            if (MessageBox.Show($"Delete \"{m.Name}\"?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Deletion goes by the selected object's Id.
            _db.DeleteMob(m.Id);
            Refresh();
        }

        private void OnColumns(object sender, RoutedEventArgs e)
        {
            ColumnsPopup.PlacementTarget = ColumnsBtn;
            RebuildColumnsPopup();
            ColumnsPopup.IsOpen = true;
        }

        private void RebuildColumnsPopup()
        {
            // Rebuilt on every open so the checkboxes reflect the current column visibility.
            ColumnsPanel.Children.Clear();
            var fg   = TryFindResource("TextForeground") as Brush;
            var font = TryFindResource("UIFont") as FontFamily;
            foreach (var col in MobsGrid.Columns)
            {
                var header = col.Header?.ToString() ?? "";
                var cb = new CheckBox
                {
                    Content    = header,
                    IsChecked  = col.Visibility == Visibility.Visible,
                    Foreground = fg,
                    FontFamily = font,
                    FontSize   = 12,
                    Margin     = new Thickness(0, 3, 0, 3),
                };
                // Each checkbox's handlers toggle only the column it was created for.
                var captured = col;
                cb.Checked   += (_, _) => captured.Visibility = Visibility.Visible;
                cb.Unchecked += (_, _) => captured.Visibility = Visibility.Hidden;
                ColumnsPanel.Children.Add(cb);
            }
        }
    }
}
