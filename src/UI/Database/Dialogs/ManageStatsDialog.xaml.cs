/*
 * Lists the stat column definitions held by the DatabaseManager and lets the user add or delete
 * them. After each change that succeeds, Reload rebuilds the list from the database, and Changed
 * is set so the caller can decide whether to reload its grid.
 */
using System;
using System.Linq;
using System.Windows;

using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Database.Dialogs
{
    /// <summary>
    /// Dialog for viewing, adding, and deleting configurable stat columns
    /// on the Database window stats grid.
    /// </summary>
    public partial class ManageStatsDialog : ThemedWindow
    {
        /// <summary>
        /// Source of stat definitions and target of add and delete calls.
        /// </summary>
        private readonly DatabaseManager _db;

        /// <summary>True if any changes were made that require a grid reload.</summary>
        public bool Changed { get; private set; } = false;

        /// <summary>Constructor.</summary>
        /// <param name="db">Database manager instance.</param>
        public ManageStatsDialog(DatabaseManager db)
        {
            InitializeComponent();
            _db = db;
            // The list is always refilled from the database, never edited in place.
            Reload();
        }

        private void Reload()
        {
            StatsList.Items.Clear();
            var stats = _db.GetStatDefinitions();
            foreach (var stat in stats)
                StatsList.Items.Add(stat);
        }

        private void OnAddStat(object sender, RoutedEventArgs e)
        {
            var displayName = NewStatBox.Text.Trim();
            if (string.IsNullOrEmpty(displayName))
                return;

            var existing = _db.GetStatDefinitions();
            // Duplicates are checked on the derived column name, not the display name, so two
            // display names that map to the same column are rejected.
            var colName  = MudPresets.ToColumnName(displayName);

            // Check for duplicate
            if (existing.Any(s => s.ColumnName == colName))
            {
                MessageBox.Show(
                    "A stat with that name already exists.",
                    "Duplicate",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            var stat = new StatDefinition
            {
                ColumnName  = colName,
                DisplayName = displayName,
                SortOrder   = existing.Count,
                DataType    = "INTEGER",
            };

            try
            {
                _db.AddStatDefinition(stat);
                // Changed is set only after the database call succeeds; if it throws, the typed
                // name stays in the box.
                Changed = true;
                NewStatBox.Clear();
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to add stat: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnDeleteStat(object sender, RoutedEventArgs e)
        {
            // Without a selected stat the button does nothing.
            if (StatsList.SelectedItem is not StatDefinition stat)
                return;

            var confirm = MessageBox.Show(
                $"Delete \"{stat.DisplayName}\"? All values stored in this column will be permanently lost.",
                "Confirm Delete",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            // Any answer other than Yes, including closing the message box, cancels the delete.
            if (confirm != MessageBoxResult.Yes)
                return;

            try
            {
                _db.DeleteStatDefinition(stat);
                Changed = true;
                Reload();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Failed to delete stat: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void OnDone(object sender, RoutedEventArgs e)
        {
            // No DialogResult is set, so the caller reads Changed instead.
            Close();
        }
    }
}
