/*
 * Presents the interpreter's aliases as a searchable tree, with a form for the selected alias.
 * Refresh filters the aliases and rebuilds the tree through EditorTreeBuilder. Selecting an item
 * node fills the form, and selecting any other node clears it. Save, delete and copy each change
 * the interpreter's alias set, save it through ProfileDataService when a profile was given,
 * rebuild the tree with the current search text and clear the form. _selectedItem links the tree
 * selection to these actions; when it is null, the form describes a new alias.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Editors;

public partial class AliasEditor : ThemedWindow
{
    /// <summary>
    /// Every alias change goes to this interpreter, and the same instance is what
    /// ProfileDataService.Save receives.
    /// </summary>
    private readonly ScriptInterpreter _interpreter;
    /// <summary>
    /// When null, changes stay in the interpreter and are not saved to any profile.
    /// </summary>
    private readonly ConnectionProfile? _profile;
    private readonly string _brimevelLabel;
    /// <summary>
    /// Replaced on each Refresh, so node objects and their expanded or selected state do not carry
    /// over between rebuilds.
    /// </summary>
    private ObservableCollection<EditorNode> _roots = new();
    /// <summary>
    /// Tree node whose Tag holds the AliasDefinition in the form; null while the form is empty or
    /// holds a new alias.
    /// </summary>
    private EditorNode? _selectedItem;

    public AliasEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
    {
        _interpreter = interpreter;
        _profile     = profile;
        // Labels the root for items not from a script file, e.g. profile "Main" gives "brimeVel —
        // Main"; an empty or null name gives "brimeVel".
        _brimevelLabel   = profile?.Name is { Length: > 0 } n ? $"brimeVel — {n}" : "brimeVel";
        // Must run before Refresh, which assigns AliasTree.ItemsSource.
        InitializeComponent();
        Refresh();
    }

    private void Refresh(string filter = "")
    {
        var aliases = _interpreter.Aliases.GetAll();
        // An empty filter shows every alias. Otherwise the match is a case-insensitive substring
        // of the name or body, e.g. "heal" keeps alias "hl" with body "cast heal".
        if (!string.IsNullOrEmpty(filter))
            aliases = aliases.Where(a =>
                a.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                a.Body.Contains(filter,  StringComparison.OrdinalIgnoreCase)).ToList();

        // Aliases with no SourceFile go under the profile root; the rest are grouped under Script
        // Files by path.
        _roots = EditorTreeBuilder.Build(aliases, a => a.SourceFile, a => a.Name, _brimevelLabel);
        AliasTree.ItemsSource = _roots;
    }

    /// <summary>
    /// Rebuilds the tree on every change to the search text.
    /// </summary>
    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh(SearchBox.Text);

    private void AliasTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Root, folder and file nodes hold no alias, so selecting one resets the form. A null
        // NewValue, as after a rebuild, does the same.
        if (e.NewValue is not EditorNode node || node.Kind != EditorNodeKind.Item)
        {
            ClearForm();
            return;
        }

        _selectedItem = node;
        // Tag is set for every Item node by EditorTreeBuilder.Build, so it is not null here.
        var alias = (AliasDefinition)node.Tag!;
        FormTitle.Text       = alias.Name;
        NameBox.Text         = alias.Name;
        BodyBox.Text         = alias.Body;
        SetEngineSelection(alias.Engine);

        // Items from script files are read-only here; they can only be copied into the profile
        // with "Copy to brimeVel".
        var editable = !node.IsScript;
        NameBox.IsReadOnly   = !editable;
        BodyBox.IsReadOnly   = !editable;
        EngineBox.IsEnabled  = editable;
        SaveButton.IsEnabled = editable;
        DeleteButton.IsEnabled = editable;

        ScriptBadge.Visibility       = editable ? Visibility.Collapsed : Visibility.Visible;
        CopyToBrimevelButton.Visibility  = node.IsScript ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Compares against each entry's text, ignoring case. An engine name with no matching entry
    /// falls back to the first entry. The foreach casts every entry to ComboBoxItem.
    /// </summary>
    private void SetEngineSelection(string engine)
    {
        foreach (ComboBoxItem item in EngineBox.Items)
            if (string.Equals(item.Content?.ToString(), engine, StringComparison.OrdinalIgnoreCase))
            {
                EngineBox.SelectedItem = item;
                return;
            }
        EngineBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Falls back to "TinTin" when nothing is selected.
    /// </summary>
    private string SelectedEngine =>
        (EngineBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? "TinTin";

    private void NewAlias_Click(object sender, RoutedEventArgs e)
    {
        // With no selection, Save defines the alias with no class or source file.
        _selectedItem        = null;
        FormTitle.Text       = "New Alias";
        NameBox.Clear();
        BodyBox.Clear();
        SetEngineSelection("TinTin");

        NameBox.IsReadOnly      = false;
        BodyBox.IsReadOnly      = false;
        EngineBox.IsEnabled     = true;
        SaveButton.IsEnabled    = true;
        DeleteButton.IsEnabled  = false;
        ScriptBadge.Visibility  = Visibility.Collapsed;
        NameBox.Focus();
    }

    private void SaveAlias_Click(object sender, RoutedEventArgs e)
    {
        // Both fields are trimmed. Only an empty name stops the save; an empty body is accepted.
        var name   = NameBox.Text.Trim();
        var body   = BodyBox.Text.Trim();
        var engine = SelectedEngine;
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show("Please enter an alias name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        // Editing keeps the original class and source file; a new alias has none, so it lands
        // under the brimeVel root.
        var src = _selectedItem?.Tag as AliasDefinition;
        // The engine comes from the combo box, so a change of engine is saved along with the name
        // and body.
        _interpreter.Aliases.Define(name, body, src?.Class, src?.SourceFile, engine);

        if (_profile != null)
            ProfileDataService.Save(_profile.Id, _interpreter);

        // Passing the current search text keeps the filter applied after the rebuild.
        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void DeleteAlias_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing when the form is empty or holds a new alias.
        if (_selectedItem?.Tag is not AliasDefinition alias) return;
        if (MessageBox.Show($"Delete alias \"{alias.Name}\"?", Title, MessageBoxButton.YesNo, MessageBoxImage.Question)
            != MessageBoxResult.Yes) return;

        // Removal is by name.
        _interpreter.Aliases.Remove(alias.Name);

        if (_profile != null)
            ProfileDataService.Save(_profile.Id, _interpreter);

        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void CopyToBrimevel_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem?.Tag is not AliasDefinition src) return;
        // A null source file makes the copy a profile alias, shown under the brimeVel root and
        // editable.
        _interpreter.Aliases.Define(src.Name, src.Body, src.Class, null, src.Engine);

        if (_profile != null)
            ProfileDataService.Save(_profile.Id, _interpreter);

        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void ClearForm_Click(object sender, RoutedEventArgs e) => ClearForm();

    /// <summary>
    /// Leaves the fields editable but Save disabled until an item is selected or New is clicked.
    /// </summary>
    private void ClearForm()
    {
        _selectedItem          = null;
        FormTitle.Text         = "Select an alias";
        NameBox.Clear();
        BodyBox.Clear();
        SetEngineSelection("TinTin");
        NameBox.IsReadOnly      = false;
        BodyBox.IsReadOnly      = false;
        EngineBox.IsEnabled     = true;
        SaveButton.IsEnabled    = false;
        DeleteButton.IsEnabled  = false;
        ScriptBadge.Visibility  = Visibility.Collapsed;
        CopyToBrimevelButton.Visibility = Visibility.Collapsed;
    }
}
