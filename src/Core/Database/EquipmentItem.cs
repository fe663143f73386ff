/*
 * Plain data holder for one equipment record, with no behavior.
 */
namespace brimeVel.Client.Core.Database;

public class EquipmentItem
{
    public long Id { get; set; }
    public string ItemName { get; set; } = "";
    public string MobSource { get; set; } = "";
    public string Zone { get; set; } = "";
    public string SecondaryAffects { get; set; } = "";
    /// <summary>
    /// Starts as an empty map, not null.
    /// </summary>
    public Dictionary<string, string> Stats { get; set; } = [];
}
