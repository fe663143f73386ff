/*
 * Collects a new database's name, MUD type, notes and stat list in a modal dialog, exposing them
 * through properties that keep their empty defaults unless Create passes validation. The
 * constructor fills the type combo from MudPresets.Names. Choosing "Custom" reveals a panel where
 * stats are typed one per line. Any other type takes its stats from MudPresets.GetStats.
 */
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core.Database;

namespace brimeVel.Client.UI.Database;

public partial class DatabaseSetupDialog : ThemedWindow
{
    public string DbName  { get; private set; } = "";
    public string MudType { get; private set; } = "";
    public string Notes   { get; private set; } = "";
    public List<StatDefinition> Stats { get; private set; } = [];

    public DatabaseSetupDialog()
    {
        InitializeComponent();

        foreach (var name in MudPresets.Names)
            MudTypeCombo.Items.Add(name);
        MudTypeCombo.SelectedIndex = 0;
    }

    private void MudTypeCombo_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        CustomPanel.Visibility = MudTypeCombo.SelectedItem as string == "Custom"
            ? Visibility.Visible
            : Visibility.Collapsed;
    }

    private void OnCreate(object sender, RoutedEventArgs e)
    {
        // Whitespace-only names are rejected and the dialog stays open with no property set.
        if (string.IsNullOrWhiteSpace(NameBox.Text))
        {
            MessageBox.Show("Please enter a database name.", "Missing Name",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        DbName  = NameBox.Text.Trim();
        MudType = MudTypeCombo.SelectedItem as string ?? "";
        Notes   = NotesBox.Text.Trim();

        // For "Custom", each non-blank line becomes an INTEGER stat numbered by its position among
        // kept lines; e.g. "Str\n\n Dex \r\n" gives Str at 0 and Dex at 1, because Trim strips the
        // stray carriage return and blank lines are dropped before indexing.
        Stats = MudType == "Custom"
            ? CustomStatsBox.Text
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .Select((name, i) => new StatDefinition
                {
                    ColumnName  = MudPresets.ToColumnName(name),
                    DisplayName = name,
                    SortOrder   = i,
                    DataType    = "INTEGER",
                })
                .ToList()
            : MudPresets.GetStats(MudType);

        // Setting DialogResult closes the modal dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void OnCancel(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }
}
