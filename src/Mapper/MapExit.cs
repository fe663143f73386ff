namespace brimeVel.Client.Mapper;

/// <summary>
/// A single exit from a room in the mapper model.
/// </summary>
public class MapExit
{
    /// <summary>Canonical room id this exit leads to.</summary>
    public string TargetId { get; set; } = "";

    /// <summary>Direction command (n, s, e, w, or custom command).</summary>
    public string Command { get; set; } = "";

    /// <summary>Exit flags (no-summon, no-recall, etc.).</summary>
    public HashSet<string> Flags { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>If true, this is a NO_GO exit that cannot be traversed.</summary>
    public bool NoGo { get; set; }

    /// <summary>Weight/cost for pathfinding (defaults to 1).</summary>
    public int Weight { get; set; } = 1;
    /// <summary>
    /// Left unset, this holds DoorState's zero value. Flags above ignores case by default, so
    /// "NoRecall" and "norecall" count once.
    /// </summary>
    public DoorState Door { get; set; }
}
