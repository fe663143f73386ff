using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Editors;

/// <summary>
/// A full-featured trigger editor window. Lists triggers on the left and lets the user
/// create new triggers or modify existing ones by pattern, action, and flags.
/// </summary>
public partial class TriggerEditor : ThemedWindow
{
    /// <summary>
    /// Shared with the rest of the client; every add, remove and save here acts on its live trigger
    /// set.
    /// </summary>
    private readonly ScriptInterpreter _interpreter;

    // Triggers are grouped by collection (SourceFile) in a TreeView; a trigger with no
    // collection appears as a plain node under "brimeVel".
    private readonly ConnectionProfile? _profile;
    private readonly string _brimevelLabel;

    private System.Collections.ObjectModel.ObservableCollection<EditorNode> _roots = new();

    // The node being edited — null when creating a new trigger.
    private EditorNode? _selectedItem;

    public TriggerEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
    {
        _interpreter = interpreter;
        _profile = profile;
        // With profile name "Tavern" the root reads "brimeVel — Tavern"; a null or empty name leaves
        // plain "brimeVel".
        _brimevelLabel = profile?.Name is { Length: > 0 } p ? $"brimeVel — {p}" : "brimeVel";
        InitializeComponent();
        Refresh();
    }

    private void Refresh(string filter = "")
    {
        // The filtered list is rebuilt from scratch on every call, so the tree never holds stale
        // nodes after an add or delete.
        IReadOnlyList<TriggerDefinition> triggers = _interpreter.Triggers.GetAll();

        // An empty filter shows everything; otherwise a case-insensitive match on either the
        // pattern or the action keeps the trigger.
        if (!string.IsNullOrEmpty(filter))
            triggers = triggers.Where(t =>
                t.PatternSource.Contains(filter, System.StringComparison.OrdinalIgnoreCase) ||
                t.Action.Contains(filter, System.StringComparison.OrdinalIgnoreCase)).ToList();

        // Tree labels cut patterns at 50 characters plus an ellipsis, so a 70-character pattern
        // shows its first 50.
        _roots = EditorTreeBuilder.Build(
            triggers,
            sourceFile: t => t.SourceFile,
            label: t => t.PatternSource.Length > 50 ? t.PatternSource[..50] + "…" : t.PatternSource,
            brimevelLabel: _brimevelLabel);

        TriggerTree.ItemsSource = _roots;
    }

    // ── List interaction ──────────────────────────────────────────────

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        Refresh(SearchBox.Text);
    }

    private void TriggerTree_SelectedItemChanged(object sender,
        System.Windows.RoutedPropertyChangedEventArgs<object?> e)
    {
        // Group and root nodes carry no trigger, so selecting one resets the form rather than
        // casting Tag.
        if (e.NewValue is not EditorNode { Kind: EditorNodeKind.Item } node)
        {
            ClearForm();
            return;
        }

        _selectedItem = node;
        var t = (TriggerDefinition)node.Tag!;

        // The form title allows 60 characters, ten more than the tree label.
        FormTitle.Text = t.PatternSource.Length > 60
            ? t.PatternSource[..60] + "…"
            : t.PatternSource;
        PatternBox.Text = t.PatternSource;
        ActionBox.Text  = t.Action;
        GagCheck.IsChecked = t.IsGag;
        SetEngineSelection(t.Engine);

        // Editable only in brimeVel; collection triggers are previews (read-only form).
        bool editable = !node.IsScript;
        PatternBox.IsReadOnly = !editable;
        ActionBox.IsReadOnly  = !editable;
        GagCheck.IsEnabled    = editable;
        EngineBox.IsEnabled   = editable;
        SaveButton.IsEnabled  = editable;
        DeleteButton.IsEnabled = editable;
        ScriptBadge.Visibility = editable ? System.Windows.Visibility.Collapsed
                                          : System.Windows.Visibility.Visible;
        // The copy button is the only action offered on a collection trigger, since Save and
        // Delete are disabled for it.
        CopyToBrimevelButton.Visibility = node.IsScript ? System.Windows.Visibility.Visible
                                                    : System.Windows.Visibility.Collapsed;
    }

    /// <summary>Selects the engine combo item matching the given name (TinTin/JS/Lua).</summary>
    private void SetEngineSelection(string? engine)
    {
        foreach (ComboBoxItem item in EngineBox.Items)
        {
            // The match ignores case, so a stored "js" selects the "JS" item.
            if (string.Equals(item.Content as string, engine, System.StringComparison.OrdinalIgnoreCase))
            { EngineBox.SelectedItem = item; return; }
        }
        // An unknown or null engine falls back to the first item.
        EngineBox.SelectedIndex = 0; // TinTin
    }

    /// <summary>
    /// Falls back to "TinTin" when nothing is selected.
    /// </summary>
    private string SelectedEngine =>
        (EngineBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TinTin";

    // ── Form actions ─────────────────────────────────────────────────

    private void NewTrigger_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        _selectedItem = null;
        FormTitle.Text  = "New Trigger";
        PatternBox.Clear();
        ActionBox.Clear();
        GagCheck.IsChecked = false;
        SetEngineSelection("TinTin");
        PatternBox.IsReadOnly = false; ActionBox.IsReadOnly = false;
        GagCheck.IsEnabled = true; EngineBox.IsEnabled = true;
        SaveButton.IsEnabled = true; DeleteButton.IsEnabled = false;
        ScriptBadge.Visibility = System.Windows.Visibility.Collapsed;
        PatternBox.Focus();
    }

    private void SaveTrigger_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Both fields are trimmed, so a pattern of only spaces counts as empty and is refused.
        string pattern = PatternBox.Text.Trim();
        string action  = ActionBox.Text.Trim();
        bool isGag     = GagCheck.IsChecked == true;

        if (string.IsNullOrEmpty(pattern))
        {
            System.Windows.MessageBox.Show("Please enter a pattern.", Title,
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Preserve the source file (collection) when editing an existing trigger.
        var existingTrig = _selectedItem?.Tag as TriggerDefinition;
        // Editing is remove-then-add, so the saved trigger gets whatever Id Add assigns, and the
        // old Id is no longer valid.
        if (existingTrig != null)
            _interpreter.Triggers.Remove(existingTrig.Id);

        // A new trigger gets priority 5.0. An edited one keeps its priority and class, and its
        // compiled pattern while the text is unchanged (a TinTin pattern compiled as a raw regex
        // would no longer match).
        if (existingTrig != null && existingTrig.PatternSource == pattern)
            _interpreter.Triggers.Add(pattern, existingTrig.Pattern, action, isGag, existingTrig.Priority, existingTrig.Class,
                existingTrig.SourceFile, SelectedEngine);
        else
            _interpreter.Triggers.Add(pattern, action, isGag, existingTrig?.Priority ?? 5.0, existingTrig?.Class, existingTrig?.SourceFile,
                SelectedEngine);

        // Auto-save the brimeVel triggers.
        if (_profile != null) ProfileDataService.Save(_profile.Id, _interpreter);

        // The current search text is reapplied so the user's filter survives the save.
        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void DeleteTrigger_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Needs a selected trigger; with none, nothing is deleted.
        if (_selectedItem?.Tag is not TriggerDefinition t) return;

        if (System.Windows.MessageBox.Show("Delete this trigger?", Title,
                System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question)
            != System.Windows.MessageBoxResult.Yes) return;

        _interpreter.Triggers.Remove(t.Id);
        if (_profile != null) ProfileDataService.Save(_profile.Id, _interpreter);
        Refresh(SearchBox.Text);
        ClearForm();
    }

    /// <summary>Adds a copy of a collection (preview) trigger to brimeVel as an editable trigger.</summary>
    private void CopyToBrimevel_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copies keep the source trigger's priority and engine and pass its Class; no source file
        // is given here.
        if (_selectedItem?.Tag is not TriggerDefinition t) return;

        _interpreter.Triggers.Add(t.PatternSource, t.Pattern, t.Action, t.IsGag, t.Priority, t.Class, engine: t.Engine);
        if (_profile != null) ProfileDataService.Save(_profile.Id, _interpreter);

        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void ClearForm_Click(object sender, System.Windows.RoutedEventArgs e) => ClearForm();

    /// <summary>
    /// Leaves Save disabled until a trigger is selected or New is pressed.
    /// </summary>
    private void ClearForm()
    {
        _selectedItem = null;
        FormTitle.Text     = "Select a trigger";
        PatternBox.Clear();
        ActionBox.Clear();
        GagCheck.IsChecked = false;
        SetEngineSelection("TinTin");
        PatternBox.IsReadOnly = false; ActionBox.IsReadOnly = false;
        GagCheck.IsEnabled = true; EngineBox.IsEnabled = true;
        SaveButton.IsEnabled   = false;
        DeleteButton.IsEnabled = false;
        ScriptBadge.Visibility = System.Windows.Visibility.Collapsed;
        CopyToBrimevelButton.Visibility = System.Windows.Visibility.Collapsed;
    }
}
