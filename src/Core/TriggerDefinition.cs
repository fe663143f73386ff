using System.IO;
using System.Text.RegularExpressions;

namespace brimeVel.Client.Core;

/// <summary>
/// A client-side trigger: when server output matches the <see cref="Pattern"/>,
/// the <see cref="Action"/> text is executed as if the player had typed it.
/// If <see cref="IsGag"/> is true, the matched line is hidden from output.
/// </summary>
public class TriggerDefinition
{
    public string Id { get; }

    /// <summary>
    /// Raw pattern source as given when the trigger was created.
    /// </summary>
    public string PatternSource { get; }

    public Regex Pattern { get; }
    public string Action { get; set; }
    public bool IsGag { get; set; }
    public bool IsEnabled { get; set; } = true;
    /// <summary>
    /// Defaults to 5 in both constructors.
    /// </summary>
    public double Priority { get; set; }
    public string? Class { get; set; }

    /// <summary>
    /// Script file this trigger was defined in, or <c>null</c> if it was
    /// defined at the interactive prompt.
    /// </summary>
    public string? SourceFile { get; set; }

    /// <summary>
    /// Display form of <see cref="SourceFile"/> for the Triggers panel:
    /// file name only, or "(session)" when the trigger wasn't loaded from
    /// a file.
    /// </summary>
    public string SourceFileLabel => SourceFile is null
        ? "(session)"
        : Path.GetFileName(SourceFile);

    /// <summary>
    /// Name of the scripting engine that created this trigger. Defaults to
    /// "TinTin".
    /// </summary>
    public string Engine { get; set; } = "TinTin";

    public TriggerDefinition(string id, string pattern, string action,
                              bool isGag = false, double priority = 5, string? className = null)
    {
        Id = id;
        PatternSource = pattern;
        // Matching here always ignores case. An invalid pattern makes this constructor throw.
        Pattern = new Regex(pattern, RegexOptions.IgnoreCase | RegexOptions.Compiled);
        Action = action;
        IsGag = isGag;
        Priority = priority;
        Class = className;
    }

    /// <summary>
    /// Variant of the string-based constructor that takes an already-compiled
    /// <see cref="Regex"/> and the original pattern source separately.
    /// </summary>
    public TriggerDefinition(string id, string patternSource, Regex compiledPattern, string action,
                              bool isGag = false, double priority = 5, string? className = null)
    {
        Id = id;
        PatternSource = patternSource;
        // The regex is used exactly as given, with no options added. PatternSource is not checked
        // against it.
        Pattern = compiledPattern;
        Action = action;
        IsGag = isGag;
        Priority = priority;
        Class = className;
    }
}

/// <summary>
/// Keeps the trigger together with its match, so capture groups stay available when the action
/// runs.
/// </summary>
public record TriggerMatch(TriggerDefinition Trigger, Match RegexMatch);
