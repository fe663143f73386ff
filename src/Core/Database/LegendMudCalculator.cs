/*
 * Derives the game's character figures from the six primary stats: hit points, mana, move, HP
 * regen, hitroll and damroll candidates, spell damage, spell crit and armor class. Every method is
 * pure and static with no shared state, so calls can come in any order. Results are whole numbers
 * produced by floored division, and several are clamped to the caps declared at the top. Two
 * read-only tables sit alongside the formulas: longhouse bonuses stored in PrimaryStats order, and
 * charms whose Stats keys use the "stat_" column names built by MudPresets.ToColumnName.
 */
namespace brimeVel.Client.Core.Database;

/// <summary>Stat formulas for LegendMUD.</summary>
public static class LegendMudCalculator
{
    public const int ItemHitrollCap = 27;
    public const int ItemDamrollCap = 27;
    /// <summary>
    /// SpellDamCap and SpellCritCap are the upper bounds applied in CalcSpellDam and CalcSpellCrit.
    /// </summary>
    public const int SpellDamCap    = 40;
    public const int SpellCritCap   = 40;
    public const int ManaReductionCap = 50;
    /// <summary>
    /// Lower bound for CalcAc: it never returns less than this.
    /// </summary>
    public const int AcMin          = -250;

    // ── Base stat formulas ────────────────────────────────────────────────────
    public static int CalcHp(int con)
    {
        // Each point of con adds 5 from a base of 381 at con 30, and each point above 88 adds 10.
        // For example, con 100 gives 381 + 70*5 + 12*5 = 791.
        int hp = 381 + (con - 30) * 5;
        if (con > 88) hp += (con - 88) * 5;
        return hp;
    }
    /// <summary>
    /// Mind 50 gives 446 + 20*5 = 546.
    /// </summary>
    public static int CalcMana(int mind) => 446 + (mind - 30) * 5;
    /// <summary>
    /// Only the higher of con and dex counts, so con 60 and dex 70 give 496 + 40*5 = 696.
    /// </summary>
    public static int CalcMove(int con, int dex) => 496 + (Math.Max(con, dex) - 30) * 5;

    // ── Passive regen from stats ──────────────────────────────────────────────
    public static int CalcHprFromStats(int con)
    {
        // Three tiers stack: a fifth of a point per con above 75, another fifth per con above 79
        // (each floored separately), and a full point per con above 100. Con 90 gives 3 + 2 = 5,
        // and con 105 gives 6 + 5 + 5 = 16.
        int v = 0;
        if (con > 75)  v += (int)Math.Floor((con - 75)  * 0.2);
        if (con > 79)  v += (int)Math.Floor((con - 79)  * 0.2);
        if (con > 100) v += con - 100;
        return v;
    }

    // ── Hitroll paths ─────────────────────────────────────────────────────────
    public static (int p1, int p2, int p3) CalcHitrollPaths(int str, int dex, int con) => (
        (int)Math.Floor(Math.Max(dex - 4, 0) / 3.0) + 1,
        (int)Math.Floor(Math.Min(Math.Max(str / 4.0, 0), 25)),
        (int)Math.Floor(Math.Min(Math.Max(con / 4.0, 0), 25))
    );

    /// <summary>
    /// Mirrors CalcHitrollPaths with str and dex swapped. The first path grows by one per three
    /// points above 4 and is never below 1, and the other two are a quarter of the stat capped at
    /// 25. Str 70, dex 60 and con 110 give (23, 15, 25).
    /// </summary>
    public static (int p1, int p2, int p3) CalcDamrollPaths(int str, int dex, int con) => (
        (int)Math.Floor(Math.Max(str - 4, 0) / 3.0) + 1,
        (int)Math.Floor(Math.Min(Math.Max(dex / 4.0, 0), 25)),
        (int)Math.Floor(Math.Min(Math.Max(con / 4.0, 0), 25))
    );

    /// <summary>
    /// Half of mind above 52, floored and capped at SpellDamCap. Only the top end is clamped, so
    /// mind 40 gives -6 and mind 140 stops at 40.
    /// </summary>
    public static int CalcSpellDam(int mind) =>
        Math.Min((int)Math.Floor((mind - 52) / 2.0), SpellDamCap);

    /// <summary>
    /// Adds a quarter of mind above 60 (not clamped at zero, so low mind subtracts), an eighth each
    /// of per and spi above 60, and a base of 5, then caps the total. Mind 80, per 76 and spi 60
    /// give 5 + 2 + 0 + 5 = 12.
    /// </summary>
    public static int CalcSpellCrit(int mind, int per, int spi) => Math.Min(
        (int)Math.Floor((mind - 60) / 4.0) +
        (int)Math.Floor(Math.Max(per - 60, 0) / 8.0) +
        (int)Math.Floor(Math.Max(spi - 60, 0) / 8.0) + 5,
        SpellCritCap);

    public static int CalcAc(int str, int dex, int con, int per)
    {
        // Every adjustment lowers the value. Math.Floor rounds the negative dex and per terms away
        // from zero, so dex 45 takes off 3 rather than 2. Str 50, dex 80, con 50 and per 60 give
        // 83 - 20 - 5 - 5 - 5 = 48.
        int ac = 83;
        if (dex > 40) ac += (int)Math.Floor((dex - 40) * -0.5);
        if (per > 30) ac += (int)Math.Floor((per - 30) / -6.0);
        if (str >= 20 && dex >= 20 && con >= 20) ac -= 5;
        if (str >= 40 && dex >= 40 && con >= 40) ac -= 5;
        return Math.Max(ac, AcMin);
    }

    // ── Longhouse bonuses ─────────────────────────────────────────────────────
    // Each entry: (Label, [Str, Min, Dex, Con, Per, Spi])
    public static readonly (string Label, int[] Bonus)[] Longhouses =
    [
        ("Bear   — +5 Spi / +3 Min",          [0,3, 0,0, 0,5]),
        ("Beaver — +5 Min / +3 Dex",           [0,5, 3,0, 0,0]),
        ("Eagle  — +5 Per / +3 Str",           [3,0, 0,0, 5,0]),
        ("Moose  — +5 Str / +3 Con",           [5,0, 0,3, 0,0]),
        ("Snake  — +5 Dex / +3 Per",           [0,0, 5,0, 3,0]),
        ("Turtle — +5 Con / +3 Spi",           [0,0, 0,5, 0,3]),
        ("Dragon — +5 Dex / +3 Con",           [0,0, 5,3, 0,0]),
        ("Hydra  — +5 Per / +3 Dex",           [0,0, 3,0, 5,0]),
        ("Wyvern — +5 Min / +3 Spi",           [0,5, 0,0, 0,3]),
        ("Beetle — +8 Spi",                    [0,0, 0,0, 0,8]),
        ("Falcon — +8 Dex",                    [0,0, 8,0, 0,0]),
        ("Sphinx — +8 Per",                    [0,0, 0,0, 8,0]),
        ("Merlin — +10 Min / −2 Dex",          [0,10,-2,0, 0,0]),
    ];

    // ── Charm definitions ─────────────────────────────────────────────────────
    public record Charm(string Id, string Name, string Label,
                        Dictionary<string, int> Stats, int Rent);

    /// <summary>
    /// Index i of each Longhouses bonus array applies to PrimaryStats[i], since both use the Str,
    /// Min, Dex, Con, Per, Spi order.
    /// </summary>
    public static readonly string[] PrimaryStats =
        ["Strength","Mind","Dexterity","Constitution","Perception","Spirit"];

    /// <summary>
    /// Stats keys must equal the names ToColumnName builds from the preset display names; for
    /// example, "Hit Point Regen" becomes stat_hit_point_regen. Charms V to Y have an empty Stats,
    /// so they add no numeric stat and differ only by label and Rent.
    /// </summary>
    public static readonly Charm[] Charms =
    [
        new("B", "Uruz",    "B — +1 Str",                        new() { ["stat_strength"]          = 1 }, 203),
        new("C", "Isa",     "C — +1 Min",                        new() { ["stat_mind"]              = 1 }, 203),
        new("D", "Algiz",   "D — +1 Dex",                        new() { ["stat_dexterity"]         = 1 }, 203),
        new("E", "Ansuz",   "E — +1 Con",                        new() { ["stat_constitution"]      = 1 }, 203),
        new("F", "Mannaz",  "F — +1 Per",                        new() { ["stat_perception"]        = 1 }, 203),
        new("G", "Tiwaz",   "G — +1 Spi",                        new() { ["stat_spirit"]            = 1 }, 203),
        new("H", "Eihwaz",  "H — +2 Hit",                        new() { ["stat_hitroll"]           = 2 }, 675),
        new("I", "Ehwaz",   "I — +2 Dam",                        new() { ["stat_damroll"]           = 2 }, 675),
        new("J", "Laguz",   "J — +1 Hit, +1 Dam",               new() { ["stat_hitroll"]=1,  ["stat_damroll"]=1 }, 675),
        new("K", "Gebo",    "K — +10 HP",                        new() { ["stat_hp"]                = 10 }, 450),
        new("L", "Berkano", "L — +10 Mana",                      new() { ["stat_mana"]              = 10 }, 225),
        new("M", "Raidho",  "M — +10 Move",                      new() { ["stat_move"]              = 10 }, 450),
        new("N", "Fehu",    "N — +5 Move Regen",                 new() { ["stat_move_regen"]        = 5 }, 450),
        new("O", "Wunjo",   "O — +2 Mana Regen, +1 MvRgn",      new() { ["stat_mana_regen"]=2, ["stat_move_regen"]=1 }, 450),
        new("P", "Kenaz",   "P — +2 HP Regen, +1 MvRgn",        new() { ["stat_hit_point_regen"]=2, ["stat_move_regen"]=1 }, 450),
        new("Q", "Perthro", "Q — +2 Bonus Accuracy",             new() { ["stat_bonus_accuracy"]    = 2 }, 360),
        new("R", "Thurisaz","R — −3 AC",                         new() { ["stat_armor_class"]       = -3 }, 95),
        new("S", "Hagalaz", "S — +2 Spell Crit",                 new() { ["stat_spell_critical"]    = 2 }, 103),
        new("T", "Nauthiz", "T — +2 Spell Dam",                  new() { ["stat_spell_damroll"]     = 2 }, 675),
        new("U", "Sowilo",  "U — +2 Mana Reduction",             new() { ["stat_mana_reduction"]    = 2 }, 292),
        new("V", "Jera",    "V — Detect Invis",                  new(),                               900),
        new("W", "Dagaz",   "W — See Dark",                      new(),                               900),
        new("X", "Othala",  "X — Detect Illusion",               new(),                               675),
        new("Y", "Ingwaz",  "Y — Sneak",                         new(),                               0),
    ];
}
