using System;
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using brimeVel.Client.Mapper;
using NLua;


namespace brimeVel.Client.Core;

public sealed partial class ScriptInterpreter
{
    // ─── END OF RUN ──────────────────────────────────────────────────────────
    // Fires the built-in events END OF RUN and END OF PATH when #path run finishes all steps.
    private void FireEndOfRunEvents()
    {
        FireEvent("END OF RUN");
        FireEvent("END OF PATH");
    }
    /// <summary>
    /// Steps with identical Forward and Backward strings compare equal, being a value-type record.
    /// </summary>
    private readonly record struct PathStep(string Forward, string Backward);

    /// <summary>
    /// Record equality compares Re by reference, so two entries compiled separately from the same
    /// Src are not equal.
    /// </summary>
    private record HighlightEntry(string Src, Regex Re, string Ansi, string ClassName);
    private record SubstEntry(string Src, Regex Re, string Replacement, string ClassName);

    private enum FlowSignal { None, Break, Continue, Return }
}

public record LoadedScript(string FilePath, DateTime LoadedAt);
