/*
 * Builds a two-root EditorNode tree for any item type, using caller-supplied functions for each
 * item's source file and label. Items without a source file go directly under the profile root.
 * Items with a source file go under "Script Files", placed by their path relative to
 * AppPaths.ScriptsDir, with one Folder node per directory and one File node per file; FindOrCreate
 * reuses these nodes. A root with no children is left out, so the result has zero, one or two
 * roots.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Editors;

/// <summary>
/// Kind separates roots, folders, files and items. Only Item nodes carry the edited object in Tag.
/// </summary>
public class EditorNode : INotifyPropertyChanged
{
    public EditorNodeKind         Kind       { get; init; }
    public string                 Label      { get; init; } = "";
    public object?                Tag        { get; init; }
    public ObservableCollection<EditorNode> Children { get; } = new();
    /// <summary>
    /// True when the item had a source file; AliasEditor makes such items read-only.
    /// </summary>
    public bool                   IsScript   { get; init; }

    /// <summary>
    /// Nodes start expanded.
    /// </summary>
    private bool _isExpanded = true;
    public bool IsExpanded
    {
        get => _isExpanded;
        set { _isExpanded = value; OnPropertyChanged(); }
    }

    private bool _isSelected;
    public bool IsSelected
    {
        get => _isSelected;
        set { _isSelected = value; OnPropertyChanged(); }
    }

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, e.g. "IsSelected".
    /// </summary>
    private void OnPropertyChanged([CallerMemberName] string? n = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
}

internal static class EditorTreeBuilder
{
    public static ObservableCollection<EditorNode> Build<T>(
        IEnumerable<T> items,
        Func<T, string?> sourceFile,
        Func<T, string> label,
        string brimevelLabel = "brimeVel")
    {
        var brimevelRoot   = new EditorNode { Label = brimevelLabel, Kind = EditorNodeKind.BrimevelRoot, IsExpanded = true };
        var scriptRoot = new EditorNode { Label = "Script Files",       Kind = EditorNodeKind.ScriptRoot, IsExpanded = true };
        // Read once and used for every item.
        var scriptsDir = AppPaths.ScriptsDir;

        foreach (var item in items)
        {
            var src  = sourceFile(item);
            var node = new EditorNode { Label = label(item), Kind = EditorNodeKind.Item, Tag = item, IsScript = src is not null };

            if (src is null)
            {
                brimevelRoot.Children.Add(node);
                continue;
            }

            string rel;
            // When GetRelativePath throws, only the file name is kept, so the file sits directly
            // under Script Files. A file outside ScriptsDir yields ".." segments, and these become
            // folder nodes.
            try { rel = Path.GetRelativePath(scriptsDir, src); }
            catch { rel = Path.GetFileName(src); }

            // Accepts both separators. For example, "combat/heal.tin" gives folder "combat" and
            // file "heal.tin".
            var parts  = rel.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            var col    = scriptRoot;
            // Every segment except the last is a folder.
            for (int i = 0; i < parts.Length - 1; i++)
                col = FindOrCreate(col.Children, parts[i], EditorNodeKind.Folder);

            var fileNode = FindOrCreate(col.Children, parts[^1], EditorNodeKind.File);
            fileNode.Children.Add(node);
        }

        var roots = new ObservableCollection<EditorNode>();
        // Omits empty roots.
        if (brimevelRoot.Children.Count   > 0) roots.Add(brimevelRoot);
        if (scriptRoot.Children.Count > 0) roots.Add(scriptRoot);
        return roots;
    }

    /// <summary>
    /// Matches on both label and kind, so a folder and a file with the same name stay separate
    /// nodes.
    /// </summary>
    private static EditorNode FindOrCreate(ObservableCollection<EditorNode> col, string label, EditorNodeKind kind)
    {
        foreach (var n in col) if (n.Label == label && n.Kind == kind) return n;
        var node = new EditorNode { Label = label, Kind = kind, IsExpanded = true };
        col.Add(node);
        return node;
    }
}
