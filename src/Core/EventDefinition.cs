namespace brimeVel.Client.Core
{
    /// <summary>
    /// Positional record, so equality compares all four strings by value, not reference.
    /// </summary>
    public record EventDefinition(string Name, string Body, string Class, string HandlerId);
}

namespace brimeVel.Client.Core
{
    /// <summary>A macro key and what it runs, as ScriptInterpreter.GetMacros lists them.</summary>
    public record MacroDefinition(string Key, string Body, string Engine, bool Enabled);

    /// <summary>A ticker, as ScriptInterpreter.GetTickers lists them.</summary>
    public record TickerDefinition(string Name, string Body, double Seconds, string? Class, string Engine, bool Enabled);

    /// <summary>A pending delay, as ScriptInterpreter.GetDelays lists them.</summary>
    public record DelayDefinition(string Id, string Body, double SecondsRemaining, string? Class, string Engine);
}
