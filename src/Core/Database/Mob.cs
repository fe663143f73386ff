/*
 * Plain settable record of one mob. Nullable numbers such as Level, Xp and Hp can hold no value,
 * while strings default to empty rather than null.
 */
namespace brimeVel.Client.Core.Database;

public class Mob
{
    public long Id { get; set; }
    public long? LegendHubId { get; set; }
    public string Name { get; set; } = "";
    public string Zone { get; set; } = "";
    public string Era { get; set; } = "";
    public int? Level { get; set; }
    public bool Aggro { get; set; }
    public long? Xp { get; set; }
    public int? Gold { get; set; }
    public int? Hp { get; set; }
    public int? Mana { get; set; }
    public int? Movement { get; set; }
    public string Description { get; set; } = "";
    public string Items { get; set; } = "";
    public string Notes { get; set; } = "";
}
