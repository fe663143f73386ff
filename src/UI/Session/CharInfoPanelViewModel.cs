using System.Collections.Generic;
using System.Collections.ObjectModel;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Panels;

namespace brimeVel.Client.UI.Session;

// CharInfoPanelViewModel.cs — data pack board widget runtime.
//
// Owns the live widget collection built from a pack's widget definitions.

public class CharInfoPanelViewModel
{
    /// <summary>
    /// Widget view models built from the loaded definitions. Populated by
    /// <see cref="LoadWidgets"/>; ObservableCollection so bound views update.
    /// </summary>
    public ObservableCollection<CharInfoWidgetViewModelBase> Widgets { get; } = [];

    /// <summary>
    /// Creates a view model for each of <paramref name="widgets"/> and replaces
    /// the current widget collection.
    /// </summary>
    public void LoadWidgets(IEnumerable<CharInfoWidget> widgets)
    {
        // Rebuilds from scratch, so calling again with new definitions replaces rather than
        // appends.
        Widgets.Clear();
        foreach (var w in widgets)
            Widgets.Add(CharInfoWidgetViewModelFactory.Create(w));
    }

    /// <summary>
    /// Blanks every widget's displayed value without tearing the layout down.
    /// </summary>
    public void ClearValues()
    {
        // Values are blanked while the view models stay in place, so bound views keep their
        // layout; reloading definitions needs LoadWidgets.
        foreach (var w in Widgets)
            w.Clear();
    }
}
