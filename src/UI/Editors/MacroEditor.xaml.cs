/*
 * Lets the user browse, filter, create, edit and delete key macros held by a ScriptInterpreter.
 * Refresh pulls the macros from the interpreter, filters them and rebinds the tree. Selecting an
 * item node fills the form, and the key box turns a captured key press into a macro name. Save and
 * Delete write back to the interpreter, persist through ProfileDataService only when a profile was
 * given, then refresh the tree and clear the form, so the form is empty after every change.
 */
using brimeVel.Client.Core;
using System.Collections.Frozen;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace brimeVel.Client.UI.Editors;

public partial class MacroEditor : ThemedWindow
{
    private readonly ScriptInterpreter _interpreter;
    private readonly ConnectionProfile? _profile;
    private readonly string _brimevelLabel;

    /// <summary>
    /// Each Refresh replaces this collection and rebinds the tree rather than editing it in place.
    /// </summary>
    private System.Collections.ObjectModel.ObservableCollection<EditorNode> _roots = new();
    /// <summary>
    /// The node whose macro is shown in the form; it is null while the form is empty or holds a new
    /// macro, and Delete acts only when it is set.
    /// </summary>
    private EditorNode? _selectedItem;

    public MacroEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
    {
        _interpreter = interpreter;
        _profile = profile;
        // Title prefix passed to the tree builder; falls back to bare "brimeVel" when there is no
        // profile or its name is empty.
        _brimevelLabel = profile?.Name is { Length: > 0 } n ? "brimeVel — " + n : "brimeVel";
        InitializeComponent();
        Refresh();
    }

    private void Refresh(string filter = "")
    {
        // An empty filter keeps every macro; otherwise the text is matched case-insensitively
        // against both key and body, so "north" finds a macro whose key is "F5" and whose body is
        // "go north".
        var macros = _interpreter.GetMacros()
            .Where(m => string.IsNullOrEmpty(filter)
                     || m.Key.Contains(filter, StringComparison.OrdinalIgnoreCase)
                     || m.Body.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .ToList();

        // Rebuilding the tree drops the current selection, which is why Save and Delete clear the
        // form right after refreshing.
        _roots = EditorTreeBuilder.Build(macros, _ => null, m => m.Key, _brimevelLabel);
        MacroTree.ItemsSource = _roots;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh(SearchBox.Text);

    private void MacroTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Selecting a group node rather than a macro item empties the form and disables both
        // buttons.
        if (e.NewValue is not EditorNode { Kind: EditorNodeKind.Item } node)
        {
            ClearForm();
            return;
        }

        _selectedItem = node;
        // Item nodes are expected to carry their MacroDefinition in Tag; the direct cast throws if
        // one does not.
        var macro = (MacroDefinition)node.Tag;

        FormTitle.Text = macro.Key;
        KeyBox.Text = macro.Key;
        ScriptBox.Text = macro.Body;
        SetEngineSelection(macro.Engine);
        SaveButton.IsEnabled = true;
        DeleteButton.IsEnabled = true;
    }

    /// <summary>
    /// Selects the ComboBoxItem whose content matches <paramref name="engine"/>
    /// (case-insensitive), or defaults to TinTin when not found.
    /// </summary>
    private void SetEngineSelection(string engine)
    {
        foreach (ComboBoxItem item in EngineBox.Items)
        {
            if (string.Equals(item.Content as string, engine, StringComparison.OrdinalIgnoreCase))
            {
                EngineBox.SelectedItem = item;
                return;
            }
        }
        // Fallback: select the first item (TinTin)
        EngineBox.SelectedIndex = 0;
    }

    /// <summary>Returns the engine tag of the currently selected ComboBoxItem, defaulting to "TinTin".</summary>
    private string SelectedEngine =>
        (EngineBox.SelectedItem as ComboBoxItem)?.Content as string ?? "TinTin";

    /// <summary>
    /// Intercepts any key press while the Key capture box is focused and stores
    /// the TinTin++ macro name, including modifier prefixes.
    /// </summary>
    private void KeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Bare modifier and Windows keys are ignored; the macro name is built
        // once a non-modifier key arrives.
        if (e.Key is Key.LWin or Key.RWin
            or Key.LeftShift or Key.RightShift
            or Key.LeftCtrl or Key.RightCtrl
            or Key.LeftAlt or Key.RightAlt)
        {
            return;
        }

        // While Alt is held, WPF reports Key.System and puts the real key in SystemKey, so Alt+F
        // is mapped from F. When no name comes back, the press is left unhandled and reaches the
        // text box normally.
        var macroKeyName = MacroKeys.ToMacroName(e.Key == Key.System ? e.SystemKey : e.Key, e.KeyboardDevice.Modifiers);
        if (macroKeyName is null)
            return;

        KeyBox.Text = macroKeyName;

        // Marking the event handled stops the text box from also inserting the typed character.
        e.Handled = true;
    }

    private void NewMacro_Click(object sender, RoutedEventArgs e)
    {
        _selectedItem = null;
        FormTitle.Text = "New Macro";
        KeyBox.Clear();
        ScriptBox.Clear();
        SetEngineSelection("TinTin");
        SaveButton.IsEnabled = true;
        DeleteButton.IsEnabled = false;
        KeyBox.Focus();
    }

    private void SaveMacro_Click(object sender, RoutedEventArgs e)
    {
        var key = KeyBox.Text.Trim();
        // Only the key is required; an empty script body is accepted and saved.
        var body = ScriptBox.Text.Trim();

        if (string.IsNullOrEmpty(key))
        {
            MessageBox.Show("Please enter a key binding.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        _interpreter.SetMacro(key, body, SelectedEngine);
        // Without a profile, the change lives only in the interpreter and is not written to
        // storage.
        if (_profile != null)
        {
            ProfileDataService.Save(_profile.Id, _interpreter);
        }
        // Passing the current search text keeps the user's filter in place.
        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void DeleteMacro_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem?.Tag is not MacroDefinition macro) return;

        var result = MessageBox.Show($"Delete macro \"{macro.Key}\"?",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (result != MessageBoxResult.Yes) return;

        _interpreter.RemoveMacro(macro.Key);
        if (_profile != null)
        {
            ProfileDataService.Save(_profile.Id, _interpreter);
        }
        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void ClearForm_Click(object sender, RoutedEventArgs e) => ClearForm();

    private void ClearForm()
    {
        _selectedItem = null;
        FormTitle.Text = "Select a macro";
        KeyBox.Clear();
        ScriptBox.Clear();
        SetEngineSelection("TinTin");
        SaveButton.IsEnabled = false;
        DeleteButton.IsEnabled = false;
    }
}
