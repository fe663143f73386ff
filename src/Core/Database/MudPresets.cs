/*
 * Supplies the built-in preset data: a map from equipment slot numbers to names, and the ordered
 * stat columns that preset defines. GetStats builds a fresh list of StatDefinition objects on each
 * call. Each column name comes from its display name through ToColumnName, the same scheme the
 * calculator's charm Stats keys follow. Any other preset name, "Custom" included, yields an empty
 * list.
 */
namespace brimeVel.Client.Core.Database;

public static class MudPresets
{
    public static readonly string[] Names = ["LegendMUD", "Custom"];

    /// <summary>
    /// Slot 20 has no entry, so GetSlotName reports it as "20"; any unknown id, negatives included,
    /// falls back to its number the same way.
    /// </summary>
    public static readonly Dictionary<int, string> SlotNames = new()
    {
        [0]  = "Light",    [1]  = "Finger",   [2]  = "Neck",     [3]  = "Body",
        [4]  = "Head",     [5]  = "Eyes",     [6]  = "Legs",     [7]  = "Feet",
        [8]  = "Hands",    [9]  = "Arms",     [10] = "Shield",   [11] = "About",
        [12] = "Waist",    [13] = "Wrist",    [14] = "Wield",    [15] = "Ranged",
        [16] = "Ear",      [17] = "Secondary",[18] = "Hold",     [19] = "Float",
        [21] = "Face",
    };

    public static string GetSlotName(int slotId) =>
        SlotNames.TryGetValue(slotId, out var n) ? n : slotId.ToString();

    /// <summary>
    /// Matching is exact and case-sensitive, so "legendmud" or "Custom" gets an empty list rather
    /// than the built-in columns.
    /// </summary>
    public static List<StatDefinition> GetStats(string presetName) =>
        presetName == "LegendMUD" ? LegendMudStats() : [];

    private static List<StatDefinition> LegendMudStats()
    {
        // Array order matters: each entry's index becomes its SortOrder, so inserting a row shifts
        // every later one. The second value is the type name stored in DataType, which is TEXT,
        // INTEGER or REAL.
        var cols = new (string Name, string Type)[]
        {
            ("Slot",           "TEXT"),
            ("Light",          "INTEGER"),
            ("Heroic",         "INTEGER"),
            ("Alignment",      "TEXT"),
            ("Level Req",      "INTEGER"),
            ("Weight",         "INTEGER"),
            ("Rent",           "INTEGER"),
            ("Sell Price",     "INTEGER"),
            ("Unique",         "INTEGER"),
            ("Limited",        "INTEGER"),
            ("Bonded",         "INTEGER"),
            ("Soulbound",      "INTEGER"),
            ("Casts",          "TEXT"),
            ("Net Stat",       "REAL"),
            ("Strength",           "INTEGER"),
            ("Mind",               "INTEGER"),
            ("Dexterity",          "INTEGER"),
            ("Constitution",       "INTEGER"),
            ("Perception",         "INTEGER"),
            ("Spirit",             "INTEGER"),
            ("Armor Class",        "INTEGER"),
            ("HP",                 "INTEGER"),
            ("Mana",               "INTEGER"),
            ("Move",               "INTEGER"),
            ("Hit Point Regen",    "INTEGER"),
            ("Mana Regen",         "INTEGER"),
            ("Move Regen",         "INTEGER"),
            ("Hitroll",            "INTEGER"),
            ("Damroll",            "INTEGER"),
            ("Melee Crit Chance",  "INTEGER"),
            ("Melee Crit Bonus",   "INTEGER"),
            ("Damage Cap",         "INTEGER"),
            ("Melee Damage Mod",   "INTEGER"),
            ("Dodge",              "INTEGER"),
            ("Block",              "INTEGER"),
            ("Spell Critical",     "INTEGER"),
            ("Spell Damroll",      "INTEGER"),
            ("Mana Reduction",     "INTEGER"),
            ("Concentration",      "INTEGER"),
            ("Mitigation Cap",     "INTEGER"),
            ("Mitigation",         "INTEGER"),
            ("Parry Bonus",        "INTEGER"),
            ("Damage Shield",      "INTEGER"),
            ("Ranged Accuracy",    "INTEGER"),
            ("Ammo Limit",         "INTEGER"),
            ("Bonus Accuracy",     "INTEGER"),
            ("Two Handed",         "INTEGER"),
            ("Quality",            "INTEGER"),
            ("Weapon Speed",       "INTEGER"),
            ("Max Dam",            "INTEGER"),
            ("Avg Dam",            "INTEGER"),
            ("Min Dam",            "INTEGER"),
            ("Holdable",           "INTEGER"),
            ("Weapon Type",        "INTEGER"),
            ("Weapon Stat",        "INTEGER"),
            ("Strength Cap",       "INTEGER"),
            ("Mind Cap",           "INTEGER"),
            ("Dexterity Cap",      "INTEGER"),
            ("Constitution Cap",   "INTEGER"),
            ("Perception Cap",     "INTEGER"),
            ("Spirit Cap",         "INTEGER"),
        };
        // Id stays 0 on these new definitions. ColumnName is derived, so "Level Req" becomes
        // stat_level_req and "Sell Price" becomes stat_sell_price.
        return cols.Select((s, i) => new StatDefinition { ColumnName = ToColumnName(s.Name), DisplayName = s.Name, SortOrder = i, DataType = s.Type })
                   .ToList();
    }

    /// <summary>
    /// Lower-cases the name and swaps spaces and hyphens for underscores, keeping every other
    /// character. Renaming a display name therefore renames its column and stops it matching Charms
    /// keys that spell the old one.
    /// </summary>
    public static string ToColumnName(string displayName) =>
        "stat_" + displayName.ToLower().Replace(' ', '_').Replace('-', '_');
}
