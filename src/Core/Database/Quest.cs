/*
 * Holds a quest and its ordered steps. Steps starts as an empty list, and each QuestStep carries
 * its owning QuestId and its position in StepOrder.
 */
namespace brimeVel.Client.Core.Database;

public class Quest
{
    public long Id { get; set; }
    public long? LegendHubId { get; set; }
    public string Name { get; set; } = "";
    public string Zone { get; set; } = "";
    public string Era { get; set; } = "";
    public string Whoises { get; set; } = "";
    public bool GivesStat { get; set; }
    public string Notes { get; set; } = "";
    public List<QuestStep> Steps { get; set; } = [];
}

public class QuestStep
{
    public long Id { get; set; }
    public long QuestId { get; set; }
    public int StepOrder { get; set; }
    public string Instruction { get; set; } = "";
}
