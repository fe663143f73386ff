/*
 * Shows the interpreter's variables in a tree and edits them through a name and value form. The
 * tree is filtered by a search string and sorted by name. Selecting an item node loads its name
 * and value into the form, while any other selection clears the form. Save, rename and delete
 * change the interpreter's variable store, save the profile when one was given, rebuild the tree
 * and then reset the form. The filter is kept in a field, so every rebuild, including the one
 * after a save, shows the same subset.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Editors;

/// <summary>
/// A full-featured variable editor window. Lists all interpreter variables (name + value)
/// and lets the user create, edit, rename, or delete them.
/// </summary>
public partial class VariableEditor : ThemedWindow
{
    /// <summary>
    /// A snapshot built at each refresh and attached to its tree node as Tag, so a save compares
    /// the typed name against the name the variable had when the tree was built.
    /// </summary>
    private sealed record VarEntry(string Name, string Value);

    private readonly ScriptInterpreter _interpreter;
    private readonly ConnectionProfile? _profile;
    /// <summary>
    /// Empty means every variable is shown. Otherwise a variable is kept when its name or its value
    /// contains this text, ignoring case.
    /// </summary>
    private string _filter = string.Empty;

    // Variables have no source file, so they are not grouped into collections.
    private readonly string _brimevelLabel;
    private System.Collections.ObjectModel.ObservableCollection<EditorNode> _roots = new();

    /// <summary>
    /// Null while creating a new variable, so a save then sets the variable without unsetting any
    /// old name.
    /// </summary>
    private EditorNode? _selectedItem;

    public VariableEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
    {
        _interpreter = interpreter;
        _profile = profile;
        // Same root label rule as the trigger editor: "brimeVel — name", or "brimeVel" when the profile
        // name is missing or empty.
        _brimevelLabel = profile?.Name is { Length: > 0 } p ? $"brimeVel — {p}" : "brimeVel";
        InitializeComponent();
        Refresh();
    }

    private void Refresh()
    {
        // With filter "hp", this keeps both a variable named "maxHP" and any variable whose value
        // contains "hp".
        var entries = _interpreter.Variables.GetAll()
            .Where(kv => string.IsNullOrEmpty(_filter) ||
                         kv.Key.Contains(_filter, System.StringComparison.OrdinalIgnoreCase) ||
                         kv.Value.Contains(_filter, System.StringComparison.OrdinalIgnoreCase))
            .Select(kv => new VarEntry(kv.Key, kv.Value))
            .OrderBy(v => v.Name)
            .ToList();

        // Grouping returns null for every entry, so all variables sit directly under the single
        // brimeVel node.
        _roots = EditorTreeBuilder.Build(
            entries,
            sourceFile: _ => null,
            label: v => v.Name,
            brimevelLabel: _brimevelLabel);

        VarTree.ItemsSource = _roots;
    }

    // ── List interaction ──────────────────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        _filter = SearchBox.Text;
        Refresh();
    }

    private void Refresh_Click(object sender, System.Windows.RoutedEventArgs e) => Refresh();

    private void VarTree_SelectedItemChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<object?> e)
    {
        // Root nodes are not variables, so selecting one resets the form instead of loading it.
        if (e.NewValue is not EditorNode { Kind: EditorNodeKind.Item } node)
        {
            ClearForm();
            return;
        }

        _selectedItem = node;
        var v = (VarEntry)node.Tag!;
        FormTitle.Text = v.Name;
        NameBox.Text   = v.Name;
        ValueBox.Text  = v.Value;

        SaveButton.IsEnabled   = true;
        DeleteButton.IsEnabled = true;
    }

    // ── Form actions ─────────────────────────────────────────────────

    private void NewVar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _selectedItem = null;
        FormTitle.Text = "New Variable";
        NameBox.Clear();
        ValueBox.Clear();
        SaveButton.IsEnabled   = true;
        DeleteButton.IsEnabled = false;
        NameBox.Focus();
    }

    private void SaveVar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string name  = NameBox.Text.Trim();
        // Only the name is trimmed, so leading and trailing spaces in the value are stored as
        // typed.
        string value = ValueBox.Text;

        if (string.IsNullOrEmpty(name))
        {
            System.Windows.MessageBox.Show("Please enter a variable name.", Title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // If renaming, remove the old entry first.
        if (_selectedItem?.Tag is VarEntry existing && existing.Name != name)
            _interpreter.Variables.Unset(existing.Name);

        _interpreter.Variables.Set(name, value);

        // Auto-save the variables to the profile.
        if (_profile != null) ProfileDataService.Save(_profile.Id, _interpreter);
        // The rebuild replaces every node, so the form is cleared afterwards to drop the reference
        // to the old selected node.
        Refresh();
        ClearForm();
    }

    private void DeleteVar_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedItem?.Tag is not VarEntry v) return;

        if (System.Windows.MessageBox.Show($"Delete variable \"{v.Name}\"?", Title,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;

        _interpreter.Variables.Unset(v.Name);
        if (_profile != null) ProfileDataService.Save(_profile.Id, _interpreter);
        Refresh();
        ClearForm();
    }

    private void ClearForm_Click(object sender, System.Windows.RoutedEventArgs e) => ClearForm();

    private void CopyName_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Nothing is copied for an empty name, while an empty value is still copied by the handler
        // below.
        if (_selectedItem?.Tag is not VarEntry v || v.Name.Length == 0) return;
        ClipboardHelper.SetText(v.Name);
    }

    private void CopyValue_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_selectedItem?.Tag is not VarEntry v) return;
        ClipboardHelper.SetText(v.Value);
    }

    private void ClearForm()
    {
        _selectedItem = null;
        FormTitle.Text  = "Select a variable";
        NameBox.Clear();
        ValueBox.Clear();
        // Save stays disabled until a variable is selected or New is pressed.
        SaveButton.IsEnabled   = false;
        DeleteButton.IsEnabled = false;
    }
}
