/*
 * Lists quests from the database with a search filter and shows the selected quest's title, whois
 * line, numbered steps and rendered notes. Add and Edit open a dialog and save its result. Save
 * persists edits made directly in the grid, and Delete removes the selected quest after
 * confirmation. Each change ends in Refresh, which reloads the list and clears the detail panel.
 * Import pulls quests from LegendHUB for LegendMUD databases only. A popup of check boxes toggles
 * grid column visibility.
 */
namespace brimeVel.Client.UI.Database.Tabs;

using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using brimeVel.Client.Core.Database;

public partial class QuestsTab : UserControl
{
    /// <summary>
    /// Null until Initialize runs; the handlers dereference it with !, so Initialize must be called
    /// first.
    /// </summary>
    private DatabaseManager? _db;
    /// <summary>
    /// Bound to the grid, so inline edits land on these Quest objects, and OnSave persists them
    /// from here.
    /// </summary>
    private ObservableCollection<Quest> _quests = [];

    public QuestsTab() => InitializeComponent();

    public void Initialize(DatabaseManager db)
    {
        _db = db;
        Refresh();
    }

    private void Refresh()
    {
        // Builds a new collection on each reload, which drops the grid selection, so the detail
        // panel is cleared to match.
        _quests = new ObservableCollection<Quest>(_db!.GetQuests(SearchBox.Text.Trim().NullIfEmpty()));
        QuestsGrid.ItemsSource = _quests;
        ClearDetail();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh();

    private void QuestsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (QuestsGrid.SelectedItem is Quest q) ShowDetail(q);
        else ClearDetail();
    }

    private void ShowDetail(Quest quest)
    {
        // For example, name "Gate", era "Old" and GivesStat give "Gate  ·  Old  ·  [Stat Quest]".
        // An empty era adds nothing.
        QuestTitleBlock.Text = quest.Name
            + (quest.Era.Length > 0 ? $"  ·  {quest.Era}" : "")
            + (quest.GivesStat ? "  ·  [Stat Quest]" : "");

        WhoiseBlock.Text = quest.Whoises.Length > 0 ? $"Whois: {quest.Whoises}" : "";

        if (quest.Steps.Count > 0)
        {
            StepsListView.Visibility = Visibility.Visible;
            // Steps are renumbered by list position as 1..n into new objects, so the display
            // ignores stored StepOrder values and never touches the quest's own steps.
            StepsListView.ItemsSource = quest.Steps
                .Select((s, i) => new QuestStep { StepOrder = i + 1, Instruction = s.Instruction })
                .ToList();
        }
        else
        {
            StepsListView.Visibility = Visibility.Collapsed;
            StepsListView.ItemsSource = null;
        }

        // TryFindResource returns null instead of throwing when a key is missing.
        var fg   = TryFindResource("TextForeground") as System.Windows.Media.Brush;
        var font = TryFindResource("UIFont")         as System.Windows.Media.FontFamily;
        NotesViewer.Document = MarkdownRenderer.Render(quest.Notes, fg, font, 12);
    }

    private void ClearDetail()
    {
        QuestTitleBlock.Text = "";
        WhoiseBlock.Text = "";
        StepsListView.Visibility = Visibility.Collapsed;
        StepsListView.ItemsSource = null;
        NotesViewer.Document = null;
    }

    private void OnAdd(object sender, RoutedEventArgs e)
    {
        var dlg = new Dialogs.EditQuestDialog(new Quest())
            { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) { _db!.SaveQuest(dlg.Result); Refresh(); }
    }

    private void OnEdit(object sender, RoutedEventArgs e)
    {
        if (QuestsGrid.SelectedItem is not Quest q) return;
        var dlg = new Dialogs.EditQuestDialog(q) { Owner = Window.GetWindow(this) };
        if (dlg.ShowDialog() == true) { _db!.SaveQuest(dlg.Result); Refresh(); }
    }

    private void OnSave(object sender, RoutedEventArgs e)
    {
        // Commits a cell still being typed, so its value reaches the bound Quest before the loop
        // saves it.
        QuestsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
        // Rows whose name is empty or whitespace are skipped, so a blank new grid row is not
        // stored.
        foreach (var quest in _quests.ToList())
            if (!string.IsNullOrWhiteSpace(quest.Name)) _db!.SaveQuest(quest);
        Refresh();
    }

    private void OnImport(object sender, RoutedEventArgs e)
    {
        // MudType must equal "LegendMUD" exactly, or the import is refused.
        if (_db!.MudType != "LegendMUD")
        {
            MessageBox.Show("Import from LegendHUB is only available for LegendMUD databases.",
                "Not Available", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        var confirm = MessageBox.Show(
            "Import all quests from legendhub.org? Existing imported quests will be updated.",
            "Import Quests", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (confirm != MessageBoxResult.Yes) return;

        var owner = Window.GetWindow(this)!;
        // Copies the owner and database into locals for the import delegate, which receives a
        // progress reporter and a cancellation token.
        var db    = _db!;
        new Dialogs.ImportProgressDialog(
            (progress, ct) => new LegendHubImporter().ImportQuestsAsync(db, progress, ct),
            "Import Quests from LegendHUB") { Owner = owner }.ShowDialog();

        // Reloads after the progress dialog closes, whatever the import's outcome.
        Refresh();
    }

    private void OnDelete(object sender, RoutedEventArgs e)
    {
        if (QuestsGrid.SelectedItem is not Quest q) return;
        if (MessageBox.Show($"Delete \"{q.Name}\"?", "Confirm",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _db!.DeleteQuest(q.Id);
        Refresh();
    }

    private void OnColumns(object sender, RoutedEventArgs e)
    {
        ColumnsPopup.PlacementTarget = ColumnsBtn;
        // Rebuilt on every open, so the check boxes reflect column visibility as it is now.
        RebuildColumnsPopup();
        ColumnsPopup.IsOpen = true;
    }

    private void RebuildColumnsPopup()
    {
        ColumnsPanel.Children.Clear();
        var fg   = TryFindResource("TextForeground") as System.Windows.Media.Brush;
        var font = TryFindResource("UIFont")         as System.Windows.Media.FontFamily;

        foreach (var col in QuestsGrid.Columns)
        {
            var header   = col.Header?.ToString() ?? "";
            // Each check box's handlers act on the column it was built for.
            var captured = col;

            var chk = new CheckBox
            {
                Content    = header,
                IsChecked  = captured.Visibility == Visibility.Visible,
                Foreground = fg,
                FontFamily = font,
                FontSize   = 12,
                Margin     = new Thickness(0, 3, 0, 3),
            };
            chk.Checked   += (_, _) => captured.Visibility = Visibility.Visible;
            chk.Unchecked += (_, _) => captured.Visibility = Visibility.Collapsed;

            ColumnsPanel.Children.Add(chk);
        }
    }
}
