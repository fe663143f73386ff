/*
 * Keeps the alias list behind a lock and expands typed input through it. Define turns a name
 * holding a wildcard into an anchored, case-insensitive regex via
 * ScriptInterpreter.TtPatternToRegexString; other names stay plain. TryExpand walks a snapshot in
 * definition order and stops at the first alias that fits. A pattern alias fills its body through
 * TriggerEngine.SubstituteCaptures, and a plain one through SubstituteWords or by appending the
 * rest. Names are compared ignoring case everywhere.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace brimeVel.Client.Core;

/// <summary>An alias: typed input that starts with Name (or matches it as a pattern) runs Body.</summary>
public sealed class AliasDefinition
{
    public required string Name { get; init; }
    public required string Body { get; init; }
    public string? Class { get; init; }
    public string? SourceFile { get; init; }
    public string Engine { get; init; } = "TinTin";

    /// <summary>Set for a name holding %1, %*, %d… wildcards: the anchored pattern it compiles to.</summary>
    internal Regex? Pattern { get; init; }
}

/// <summary>
/// Holds the aliases. A plain alias matches its name as the first word of the input: %0 is the
/// rest, %1…%9 its words, and a body with no % gets the rest appended. A name holding wildcards is
/// a pattern matched against the whole input, and its Match is handed back.
/// </summary>
public sealed class AliasManager
{
    private readonly List<AliasDefinition> _aliases = new();
    private readonly object _lock = new();
    /// <summary>
    /// Any of %0–%9, %*, %d, %a, %s or %w in a name makes it a pattern alias: "kill %1" compiles to
    /// a regex, while "look" stays a first-word match.
    /// </summary>
    private static readonly Regex WildcardRx = new(@"%[0-9*dasw]", RegexOptions.Compiled);

    public void Define(string name, string body, string? className = null, string? sourceFile = null, string sourceEngine = "TinTin")
    {
        var alias = new AliasDefinition
        {
            Name = name, Body = body, Class = className, SourceFile = sourceFile, Engine = sourceEngine,
            Pattern = WildcardRx.IsMatch(name)
                ? new Regex("^" + ScriptInterpreter.TtPatternToRegexString(name) + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline)
                : null,
        };
        lock (_lock)
        {
            // Redefining a name, in any case, replaces the entry in its old place, so its priority
            // in TryExpand's first-match order does not change.
            int index = _aliases.FindIndex(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) _aliases[index] = alias;
            else _aliases.Add(alias);
        }
    }

    public bool Remove(string name)
    {
        lock (_lock) return _aliases.RemoveAll(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase)) > 0;
    }

    public void Clear()
    {
        lock (_lock) _aliases.Clear();
    }

    public int RemoveByClass(string className)
    {
        lock (_lock) return _aliases.RemoveAll(a => string.Equals(a.Class, className, StringComparison.OrdinalIgnoreCase));
    }

    public IReadOnlyList<AliasDefinition> GetAll()
    {
        // Hands out a copy, so TryExpand and other callers iterate without holding the lock while
        // Define or Remove change the list.
        lock (_lock) return _aliases.ToList();
    }

    public bool TryExpand(string input, out string expanded) => TryExpand(input, out expanded, out _, out _);

    public bool TryExpand(string input, out string expanded, out AliasDefinition? matched, out Match? regexMatch)
    {
        // Input is trimmed first, so "  k orc " is tested as "k orc".
        input = input.Trim();
        foreach (var alias in GetAll())
        {
            if (alias.Pattern is not null)
            {
                var m = alias.Pattern.Match(input);
                if (!m.Success) continue;
                expanded = TriggerEngine.SubstituteCaptures(alias.Body, input, m);
                matched = alias;
                regexMatch = m;
                return true;
            }

            // Only the first space splits the word, and a tab is not a separator: "k orc guard"
            // gives first "k" and rest "orc guard".
            int space = input.IndexOf(' ');
            string first = space < 0 ? input : input[..space];
            if (!string.Equals(first, alias.Name, StringComparison.OrdinalIgnoreCase)) continue;

            string rest = space < 0 ? string.Empty : input[(space + 1)..].Trim();
            // A body without % gets the rest appended: alias "k" with body "kill" turns "k orc"
            // into "kill orc", and a bare "k" into "kill".
            expanded = alias.Body.Contains('%') ? SubstituteWords(alias.Body, rest)
                     : rest.Length > 0 ? alias.Body + " " + rest
                     : alias.Body;
            matched = alias;
            regexMatch = null;
            return true;
        }
        // With no match, expanded is the trimmed input.
        expanded = input;
        matched = null;
        regexMatch = null;
        return false;
    }

    private static string SubstituteWords(string body, string rest)
    {
        // Runs of spaces give no empty words, so "orc  guard" has two words.
        var words = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var sb = new StringBuilder(body.Length + rest.Length);
        for (int i = 0; i < body.Length; i++)
        {
            if (body[i] == '%' && i + 1 < body.Length)
            {
                char next = body[i + 1];
                // "%%" writes one literal %; a % followed by any other character, or a trailing %,
                // is copied unchanged.
                if (next == '%') { sb.Append('%'); i++; continue; }
                if (next is '0' or '*') { sb.Append(rest); i++; continue; }
                if (next is >= '1' and <= '9')
                {
                    int n = next - '0';
                    // A missing word writes nothing: body "kill %2" with rest "orc" gives "kill ".
                    if (n <= words.Length) sb.Append(words[n - 1]);
                    i++;
                    continue;
                }
            }
            sb.Append(body[i]);
        }
        return sb.ToString();
    }
}
