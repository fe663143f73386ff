/*
 * Shows equipment rows from the database in a grid whose columns are built from the stat
 * definitions, and lets the user add, edit, delete, bulk-save inline edits, import and choose
 * visible columns. Initialize must be called before any handler, since every path goes through
 * _db. ReloadAll re-reads the stats and rebuilds the columns, while Refresh only re-queries rows
 * using the two search boxes as filters. Dialog and inline changes are written through the
 * database manager and then re-queried, so the grid shows stored state.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.Core.Database;
using brimeVel.Client.UI.Database.Dialogs;

namespace brimeVel.Client.UI.Database.Tabs
{
    public partial class EquipmentTab : UserControl
    {
        /// <summary>
        /// Assigned only in Initialize; a handler that runs before then dereferences null.
        /// </summary>
        private DatabaseManager _db = null!;
        /// <summary>
        /// Drives the grid's stat columns, the edit dialog and the row fields RowToEquipmentItem
        /// reads, so each ColumnName must exist in the table returned by GetEquipmentTable or the
        /// DataRow indexer throws.
        /// </summary>
        private List<StatDefinition> _stats = new();
        /// <summary>
        /// Backing table for the grid; OnSave scans the RowState of its rows to find inline edits.
        /// </summary>
        private DataTable _table = new();

        public EquipmentTab()
        {
            InitializeComponent();
        }

        public void Initialize(DatabaseManager db)
        {
            _db = db;
            ReloadAll();
        }

        private void ReloadAll()
        {
            // Stats are loaded first because BuildColumns reads them.
            _stats = _db.GetStatDefinitions();
            BuildColumns();
            Refresh();
        }

        private void BuildColumns()
        {
            // Clearing lets ReloadAll run again after the stats change without duplicating
            // columns; new columns start visible, so earlier choices made in the Columns popup are
            // reset.
            EquipmentGrid.Columns.Clear();

            AddTextColumn("Item Name",         "item_name",     180);
            AddTextColumn("Mob Source",        "mob_source",    140);

            // One narrow column per stat, in definition order, placed between the fixed name and
            // source columns and the trailing affects column.
            foreach (var stat in _stats)
                AddTextColumn(stat.DisplayName, stat.ColumnName, 70);

            AddTextColumn("Secondary Affects", "secondary_affects", 200);
        }

        private void AddTextColumn(string header, string field, int width)
        {
            // The indexer path "[field]" binds by column name on each DataRowView, e.g.
            // "[item_name]", so field must match a column in the returned table.
            EquipmentGrid.Columns.Add(new DataGridTextColumn
            {
                Header  = header,
                Binding = new System.Windows.Data.Binding($"[{field}]"),
                Width   = new DataGridLength(width),
            });
        }

        private void Refresh()
        {
            // A blank or whitespace-only box is passed as null, not as an empty string; replacing
            // _table drops any inline edits not yet saved through OnSave.
            _table = _db.GetEquipmentTable(SearchBox.Text.Trim().NullIfEmpty(), ZoneSearchBox.Text.Trim().NullIfEmpty());
            EquipmentGrid.ItemsSource = _table.DefaultView;
        }

        /// <summary>
        /// Runs on every text change, so each keystroke re-queries the table.
        /// </summary>
        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

        private void OnAdd(object sender, RoutedEventArgs e)
        {
            var dlg = new EditEquipmentDialog(new EquipmentItem(), _stats) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            _db.SaveEquipment(dlg.Result);
            Refresh();
        }

        private void OnEdit(object sender, RoutedEventArgs e)
        {
            var id = GetSelectedId();
            if (id is null) return;
            // The item is read from the database, so the dialog shows stored values rather than
            // unsaved grid edits.
            var item = _db.GetEquipmentById(id.Value);
            var dlg  = new EditEquipmentDialog(item, _stats) { Owner = Window.GetWindow(this) };
            if (dlg.ShowDialog() != true) return;
            // Sets the selected row's id on the result, whatever the dialog returned, before it is
            // saved.
            dlg.Result.Id = id.Value;
            _db.SaveEquipment(dlg.Result);
            Refresh();
        }

        private void OnDelete(object sender, RoutedEventArgs e)
        {
            var id = GetSelectedId();
            if (id is null) return;
            if (MessageBox.Show("Delete this equipment entry?", "Confirm",
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            _db.DeleteEquipment(id.Value);
            Refresh();
        }

        private void OnSave(object sender, RoutedEventArgs e)
        {
            // Commits the row being edited so its values reach the DataTable and update its
            // RowState before the scan.
            EquipmentGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

            foreach (DataRow row in _table.Rows)
            {
                // Unchanged and deleted rows are skipped; only Added and Modified rows are saved.
                if (row.RowState != DataRowState.Added && row.RowState != DataRowState.Modified)
                    continue;

                var item = RowToEquipmentItem(row);
                // A new row with no name is dropped, e.g. a row that was added and left blank.
                if (item.Id == 0 && string.IsNullOrWhiteSpace(item.ItemName)) continue;
                _db.SaveEquipment(item);
            }

            // The re-query builds a fresh table, so the same rows are not saved again on the next
            // click.
            Refresh();
        }

        private EquipmentItem RowToEquipmentItem(DataRow row)
        {
            // A DBNull id becomes 0, marking the item as new; for the text fields
            // DBNull.ToString() yields "", so a null name ends up as "".
            var item = new EquipmentItem
            {
                Id                = row["id"] == DBNull.Value ? 0L : Convert.ToInt64(row["id"]),
                ItemName          = row["item_name"]?.ToString() ?? "",
                MobSource         = row["mob_source"]?.ToString() ?? "",
                Zone              = row["zone"]?.ToString() ?? "",
                SecondaryAffects  = row["secondary_affects"]?.ToString() ?? "",
            };
            // Stat values keep DBNull as null rather than "", so an unset stat stays distinct from
            // an empty string.
            foreach (var stat in _stats)
                item.Stats[stat.ColumnName] = row[stat.ColumnName] == DBNull.Value ? null : row[stat.ColumnName]?.ToString();
            return item;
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

            if (MessageBox.Show(
                    "This will import all items from legendhub.org into the Equipment tab.\n" +
                    "Existing items imported from LegendHUB will be updated; manually added items are not affected.\n\n" +
                    "Continue?",
                    "Import from LegendHUB", MessageBoxButton.YesNo, MessageBoxImage.Question)
                != MessageBoxResult.Yes) return;

            var win = Window.GetWindow(this);
            var db  = _db;
            // The dialog is given a factory that takes a progress sink and a cancellation token;
            // ShowDialog blocks until it closes.
            new ImportProgressDialog(
                (p, ct) => new LegendHubImporter().ImportEquipmentAsync(db, p, ct),
                "Import Equipment from LegendHUB")
            { Owner = win }.ShowDialog();

            // A full reload re-reads stats and columns as well as rows, and runs whatever the
            // import dialog returned.
            ReloadAll();
        }

        private void OnManageStats(object sender, RoutedEventArgs e)
        {
            var dlg = new ManageStatsDialog(_db) { Owner = Window.GetWindow(this) };
            dlg.ShowDialog();
            // Columns are rebuilt only when the dialog reports a change.
            if (dlg.Changed) ReloadAll();
        }

        private void OnColumns(object sender, RoutedEventArgs e)
        {
            ColumnsPopup.PlacementTarget = ColumnsBtn;
            RebuildColumnsPopup();
            ColumnsPopup.IsOpen = true;
        }

        private void RebuildColumnsPopup()
        {
            // Rebuilt on every open so the list matches the columns as they are after any
            // ReloadAll.
            ColumnsPanel.Children.Clear();
            var fg   = TryFindResource("TextForeground") as Brush;
            var font = TryFindResource("UIFont") as FontFamily;
            foreach (var col in EquipmentGrid.Columns)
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

        /// <summary>
        /// Null when nothing is selected, when the selection is not a DataRowView, or when its id
        /// is not a boxed long.
        /// </summary>
        private long? GetSelectedId()
            => (EquipmentGrid.SelectedItem as DataRowView)?["id"] as long?;
    }

    internal static class DbStringExtensions
    {
        /// <summary>
        /// Whitespace-only input counts as empty; other text is returned unchanged, not trimmed,
        /// e.g. " a " stays " a ".
        /// </summary>
        public static string? NullIfEmpty(this string? s) => string.IsNullOrWhiteSpace(s) ? null : s;
    }
}
