/*
 * Shows the scripts a ScriptInterpreter reports as loaded and lets the user load, reload or
 * untrack .tin files. Each action calls the interpreter first, then Refresh copies LoadedScripts
 * into the bound collection, so the list mirrors the interpreter and keeps no state of its own.
 */
using brimeVel.Client.Core;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;

namespace brimeVel.Client.UI.Editors;

public partial class ScriptEditor : ThemedWindow
{
    private readonly ScriptInterpreter _interpreter;
    /// <summary>
    /// This collection is bound once in the constructor, so Refresh clears and refills it in place
    /// instead of replacing it.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<LoadedScript> _items = new();

    public ScriptEditor(ScriptInterpreter interpreter)
    {
        _interpreter = interpreter;
        InitializeComponent();
        ScriptList.ItemsSource = _items;
        Refresh();
    }

    private void Refresh()
    {
        _items.Clear();
        foreach (var s in _interpreter.LoadedScripts)
            _items.Add(s);
    }

    private void LoadFile_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new OpenFileDialog
        {
            Title = "Open TinTin++ Script",
            Filter = "TinTin++ scripts (*.tin)|*.tin|All files (*.*)|*.*",
            Multiselect = true
        };
        // ShowDialog returns a nullable bool, and anything other than true counts as a cancel.
        if (dlg.ShowDialog(this) != true) return;

        foreach (var path in dlg.FileNames)
            _interpreter.LoadScript(path);

        Refresh();
    }

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptList.SelectedItem is not LoadedScript script) return;
        _interpreter.LoadScript(script.FilePath);
        Refresh();
    }

    private void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (ScriptList.SelectedItem is not LoadedScript script) return;
        var result = MessageBox.Show(
            $"Remove \"{script.FilePath}\" from the loaded list?\n\nAliases and triggers it defined will remain active until removed manually.",
            Title, MessageBoxButton.YesNo, MessageBoxImage.Warning);
        if (result != MessageBoxResult.Yes) return;
        // This only drops the file from the loaded list; as the prompt warns, what it defined
        // stays active.
        _interpreter.UntrackScript(script.FilePath);
        Refresh();
    }
}
