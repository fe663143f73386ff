/*
 * Supplies named, ready-built widget lists for the character-info panel. Each entry of All is a
 * factory method, so every use builds new CharInfoWidget objects with fresh Ids, and two profiles
 * never share one instance.
 */
namespace brimeVel.Client.Core;

/// <summary>
/// Ready-made character-info layouts, by name. Each works on the GMCP packages the client asks for
/// at login (Char, Char.Vitals, Char.Status, Char.Status.AffectedBy, Char.Status.Timers); a field
/// may list aliases separated by '|'.
/// </summary>
public static class CharInfoPresets
{
    /// <summary>
    /// The dictionary uses the default case-sensitive comparer, so a lookup must spell "LegendMUD"
    /// exactly.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, Func<IEnumerable<CharInfoWidget>>> All =
        new Dictionary<string, Func<IEnumerable<CharInfoWidget>>>
        {
            ["LegendMUD"] = LegendMud,
        };

    /// <summary>
    /// The identity widget keeps the level in MaxField, and FightBox, Separator and Header name no
    /// package, so a widget's kind decides how its fields are read.
    /// </summary>
    public static List<CharInfoWidget> LegendMud() =>
    [
        new() { Type = "CharIdentity", GmcpPackage = "Char.Status", ValueField = "name|character_name", MaxField = "level", BarColor = "#888888" },
        new() { Type = "StatBar", Label = "HP", GmcpPackage = "Char.Vitals", ValueField = "hp", MaxField = "maxhp|max_hp", BarColor = "#B03A3A" },
        new() { Type = "StatBar", Label = "Mana", GmcpPackage = "Char.Vitals", ValueField = "mana|ma|sp", MaxField = "maxmana|maxma|max_mana", BarColor = "#3A5FB0" },
        new() { Type = "StatBar", Label = "Move", GmcpPackage = "Char.Vitals", ValueField = "moves|mv", MaxField = "maxmoves|maxmv|max_moves", BarColor = "#4A7A4A" },
        new() { Type = "FightBox", BarColor = "#9A2A2A" },
        new() { Type = "Separator" },
        new() { Type = "TextField", Label = "Position", GmcpPackage = "Char.Status", ValueField = "position|pos", BarColor = "#1A5A9A" },
        new() { Type = "Header", Label = "Affects", BarColor = "#888888" },
        new() { Type = "BadgeList", Label = "Affected by", GmcpPackage = "Char.Status.AffectedBy", BarColor = "#7A4A9A" },
        new() { Type = "TimerList", Label = "Timers", GmcpPackage = "Char.Status.Timers", BarColor = "#888888" },
    ];
}
