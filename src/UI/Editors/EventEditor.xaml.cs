/*
 * Lists the interpreter's event handlers in the same tree-and-form layout as the alias editor,
 * flat under the profile root and without engine or script state. Refresh filters events by name
 * or body. Saving with the selected handler's name unchanged replaces that handler's body;
 * otherwise the form runs an #event command through the interpreter. Each change is saved to the
 * profile when one was given, and the tree is then rebuilt and the form cleared.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Editors;

public partial class EventEditor : ThemedWindow
{
    private readonly ScriptInterpreter _interpreter;
    private readonly ConnectionProfile? _profile;
    private readonly string _brimevelLabel;
    private ObservableCollection<EditorNode> _roots = new();
    /// <summary>
    /// Node whose Tag holds the EventDefinition in the form; null for a new event or an empty form.
    /// </summary>
    private EditorNode? _selectedItem;

    public EventEditor(ScriptInterpreter interpreter, ConnectionProfile? profile = null)
    {
        _interpreter = interpreter;
        _profile     = profile;
        _brimevelLabel   = profile?.Name is { Length: > 0 } n ? $"brimeVel — {n}" : "brimeVel";
        InitializeComponent();
        Refresh();
    }

    private void Refresh(string filter = "")
    {
        // Matches the filter the same way as the alias editor: a case-insensitive substring of the
        // name or body.
        var events = _interpreter.GetEvents();
        if (!string.IsNullOrEmpty(filter))
            events = events.Where(ev =>
                ev.Name.Contains(filter, StringComparison.OrdinalIgnoreCase) ||
                ev.Body.Contains(filter,  StringComparison.OrdinalIgnoreCase)).ToList();

        // Events carry no source file, so every event sits under the brimeVel root.
        _roots = EditorTreeBuilder.Build(events, ev => null, ev => ev.Name, _brimevelLabel);
        EventTree.ItemsSource = _roots;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => Refresh(SearchBox.Text);

    private void EventTree_SelectedItemChanged(object sender, RoutedPropertyChangedEventArgs<object> e)
    {
        // Non-item nodes and a null NewValue both reset the form.
        if (e.NewValue is not EditorNode node || node.Kind != EditorNodeKind.Item)
        {
            ClearForm();
            return;
        }

        _selectedItem    = node;
        // Every Item node built in Refresh is tagged with an EventDefinition.
        var ev           = (EventDefinition)node.Tag!;
        FormTitle.Text   = ev.Name;
        NameBox.Text     = ev.Name;
        BodyBox.Text     = ev.Body;
        SaveButton.IsEnabled   = true;
        DeleteButton.IsEnabled = true;
    }

    private void NewEvent_Click(object sender, RoutedEventArgs e)
    {
        _selectedItem        = null;
        FormTitle.Text       = "New Event";
        NameBox.Clear();
        BodyBox.Clear();
        SaveButton.IsEnabled = true;
        DeleteButton.IsEnabled = false;
        NameBox.Focus();
    }

    private void SaveEvent_Click(object sender, RoutedEventArgs e)
    {
        var name = NameBox.Text.Trim();
        var body = BodyBox.Text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            MessageBox.Show("Please enter an event name.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        var src = _selectedItem?.Tag as EventDefinition;
        // With an unchanged name, the handler's body is replaced by HandlerId. Otherwise the
        // command text is built; for example, name "connected" and body "say hi" give "#event
        // {connected} {say hi}".
        if (src != null && src.Name == name)
            _interpreter.ReplaceEventHandler(src.HandlerId, body);
        else
            _interpreter.Execute($"#event {{{name}}} {{{body}}}");

        if (_profile != null)
            ProfileDataService.Save(_profile.Id, _interpreter);

        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void DeleteEvent_Click(object sender, RoutedEventArgs e)
    {
        if (_selectedItem?.Tag is not EventDefinition ev) return;
        if (MessageBox.Show($"Delete this handler for \"{ev.Name}\"?", Title,
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        // Removal is by HandlerId, so other handlers with the same name remain.
        _interpreter.RemoveEventHandler(ev.HandlerId);

        if (_profile != null)
            ProfileDataService.Save(_profile.Id, _interpreter);

        Refresh(SearchBox.Text);
        ClearForm();
    }

    private void ClearForm_Click(object sender, RoutedEventArgs e) => ClearForm();

    /// <summary>
    /// Has no read-only or badge state to reset, unlike the alias editor.
    /// </summary>
    private void ClearForm()
    {
        _selectedItem          = null;
        FormTitle.Text         = "Select an event";
        NameBox.Clear();
        BodyBox.Clear();
        SaveButton.IsEnabled   = false;
        DeleteButton.IsEnabled = false;
    }
}
