/*
 * Turns a stored CharInfoWidget record into the matching view-model, chosen by its Type string.
 * The record's fields are passed into that view-model's constructor, and its Visible flag is
 * copied over. Every kind except StatBar and Separator also gets an AccentBrush parsed from
 * BarColor.
 */
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Panels;

/// <summary>
/// Constructs the correct viewmodel subclass from a persisted
/// CharInfoWidget data record.  Unknown types fall back to a
/// hidden Header stub so the layout loads without crashing.
/// </summary>
public static class CharInfoWidgetViewModelFactory
{
    /// <summary>
    /// CharIdentity reuses ValueField/MaxField as its name and level keys, and ValueVar/MaxVar as
    /// its name and level variables. An unknown Type such as "Gauge" becomes a hidden Header
    /// labelled "[Gauge?]".
    /// </summary>
    public static CharInfoWidgetViewModelBase Create(CharInfoWidget w) => w.Type switch
    {
        "CharIdentity" => new CharIdentityWidgetViewModel(
            w.GmcpPackage, w.ValueField, w.MaxField, w.ValueVar, w.MaxVar)
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        "StatBar" => new StatBarWidgetViewModel(
            w.Label, w.GmcpPackage, w.ValueField, w.MaxField, w.BarColor,
            w.ValueVar, w.MaxVar)
        { Visible = w.Visible },

        "TextField" => new TextFieldWidgetViewModel(
            w.Label, w.GmcpPackage, w.ValueField, w.ValueVar)
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        "BadgeList" => new BadgeListWidgetViewModel(
            w.Label, w.GmcpPackage, w.ValueVar)
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        "TimerList" => new TimerListWidgetViewModel(
            w.Label, w.GmcpPackage, w.ValueVar)
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        "Header" => new HeaderWidgetViewModel(w.Label)
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        "Separator" => new SeparatorWidgetViewModel() { Visible = w.Visible },

        "FightBox" => new FightBoxWidgetViewModel()
        { Visible = w.Visible, AccentBrush = CharInfoJsonHelpers.ParseBrush(w.BarColor) },

        _ => new HeaderWidgetViewModel($"[{w.Type}?]") { Visible = false }
    };
}
