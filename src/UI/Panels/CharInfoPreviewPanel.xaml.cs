using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core;
using brimeVel.Client.UI.Session;

namespace brimeVel.Client.UI.Panels;

/// <summary>
/// Live preview for the CharInfo layout editor.
/// Wraps the same CharInfoPanelViewModel used at runtime and
/// populates every widget with plausible fake data so the layout
/// can be seen without a live connection.
/// </summary>
public partial class CharInfoPreviewPanel : UserControl
{
    private readonly CharInfoPanelViewModel _vm = new();

    public CharInfoPreviewPanel()
    {
        InitializeComponent();
        DataContext = _vm;
    }

    /// <summary>
    /// Rebuild the preview widget list and populate every widget
    /// with a sample value appropriate for its type.
    /// </summary>
    public void Refresh(IEnumerable<CharInfoWidget> widgets)
    {
        // The sample data goes onto the viewmodels that exist after LoadWidgets. Header and
        // Separator viewmodels match no case below and keep their constructed state.
        _vm.LoadWidgets(widgets);
        foreach (var vm in _vm.Widgets)
            PopulateWithFakeData(vm);
    }

    private static void PopulateWithFakeData(CharInfoWidgetViewModelBase vm)
    {
        switch (vm)
        {
            case CharIdentityWidgetViewModel cv:
                cv.CharacterName = "Adventurer";
                cv.Level         = "Lv 25";
                break;

            // Max is set before Value, so the last Text notification already reads "75/100".
            case StatBarWidgetViewModel sv:
                sv.Max   = 100;
                sv.Value = 75;
                break;

            case TextFieldWidgetViewModel tv:
                tv.Value = "Sample";
                break;

            case BadgeListWidgetViewModel bv:
                bv.Items.Add("armor");
                bv.Items.Add("haste");
                bv.Items.Add("sanctuary");
                break;

            case TimerListWidgetViewModel tv:
                tv.Entries.Add(new TimerEntry("faerie fire", "12"));
                tv.Entries.Add(new TimerEntry("armor",        "8"));
                tv.Entries.Add(new TimerEntry("haste",        "3"));
                break;

            case FightBoxWidgetViewModel fb:
                // Only the fighting half of the box is shown, so the layout previews a single
                // active combat row.
                fb.FightingVisibility   = Visibility.Visible;
                fb.FightingName         = "Orc Warrior";
                fb.FightingHealth       = "wounded";
                fb.WatchingVisibility   = Visibility.Collapsed;
                break;
        }
    }
}
