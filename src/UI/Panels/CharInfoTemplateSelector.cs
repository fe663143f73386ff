/*
 * Picks the WPF data template for each CharInfo widget view-model from its runtime type, so one
 * items control can draw a mixed widget list. Each widget kind is paired with one settable
 * template property.
 */
using System.Windows;
using System.Windows.Controls;

namespace brimeVel.Client.UI.Panels;

public class CharInfoTemplateSelector : DataTemplateSelector
{
    /// <summary>
    /// Any of these properties may be left unset, and SelectTemplate then returns null for that
    /// widget kind.
    /// </summary>
    public DataTemplate? CharIdentityTemplate { get; set; }
    public DataTemplate? StatBarTemplate    { get; set; }
    public DataTemplate? TextFieldTemplate   { get; set; }
    public DataTemplate? BadgeListTemplate   { get; set; }
    public DataTemplate? TimerListTemplate   { get; set; }
    public DataTemplate? HeaderTemplate      { get; set; }
    public DataTemplate? SeparatorTemplate   { get; set; }
    public DataTemplate? FightBoxTemplate    { get; set; }

    /// <summary>
    /// Arms are tested in order by type pattern, so a subclass matches its base type's arm. Items
    /// of other types go to the base selector.
    /// </summary>
    public override DataTemplate? SelectTemplate(object item, DependencyObject container) => item switch
    {
        CharIdentityWidgetViewModel => CharIdentityTemplate,
        StatBarWidgetViewModel      => StatBarTemplate,
        TextFieldWidgetViewModel    => TextFieldTemplate,
        BadgeListWidgetViewModel    => BadgeListTemplate,
        TimerListWidgetViewModel    => TimerListTemplate,
        HeaderWidgetViewModel       => HeaderTemplate,
        SeparatorWidgetViewModel    => SeparatorTemplate,
        FightBoxWidgetViewModel     => FightBoxTemplate,
        _                           => base.SelectTemplate(item, container)
    };
}
