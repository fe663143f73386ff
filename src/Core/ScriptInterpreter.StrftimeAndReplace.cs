/*
 * Expands strftime-style codes against the local clock and implements #replace, which rewrites a
 * stored variable. FormatStrftime copies literal characters and maps each %-code to a .NET date
 * format. ExecReplace passes search and replacement through SubstituteAll, then picks a regex,
 * first-match or all-match replacement and stores the result under the current class.
 */
using System.Text.RegularExpressions;
using NLua;

namespace brimeVel.Client.Core;

/// <summary>
/// Native TinTin++ script language interpreter.
/// </summary>
public sealed partial class ScriptInterpreter
{
    private static string FormatStrftime(string strftimeFmt)
    {
        // The clock is read once, so every code in one call shows the same instant.
        var now = DateTime.Now;
        var sb = new System.Text.StringBuilder();

        int i = 0;
        while (i < strftimeFmt.Length)
        {
            if (strftimeFmt[i] != '%')
            {
                sb.Append(strftimeFmt[i++]);
                continue;
            }
            i++; // skip '%'
            if (i >= strftimeFmt.Length) break;

            char c = strftimeFmt[i++];
            // %D, %T and %R use the invariant culture so their separators stay literal; the other
            // codes follow the current culture. Unknown codes are echoed, so %Q stays %Q.
            string part = c switch
            {
                'Y' => now.Year.ToString("D4"),
                'y' => now.ToString("yy"),
                'm' => now.ToString("MM"),
                'd' => now.ToString("dd"),
                'H' => now.ToString("HH"),
                'M' => now.ToString("mm"),
                'S' => now.ToString("ss"),
                'F' => now.ToString("yyyy-MM-dd"),
                'T' => now.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture),
                'R' => now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture),
                'D' => now.ToString("MM/dd/yy", System.Globalization.CultureInfo.InvariantCulture),
                'j' => now.DayOfYear.ToString("D3"),
                'A' => now.ToString("dddd"),
                'a' => now.ToString("ddd"),
                'B' => now.ToString("MMMM"),
                'b' => now.ToString("MMM"),
                'p' => now.ToString("tt"),
                '%' => "%",
                _   => "%" + c
            };
            sb.Append(part);
        }
        return sb.ToString();
    }

    private void ExecReplace(ScriptCommand cmd)
    {
        // #replace <variable> <old> <new>
        if (cmd.Args.Count < 3)
        {
            Warn(cmd, "requires {variable} {search} {replacement}");
            return;
        }

        string varName  = cmd.Args[0];
        string search   = SubstituteAll(cmd.Args[1]);
        string replace  = SubstituteAll(cmd.Args[2]);

        // A missing variable counts as empty, so the result is still stored.
        string current = Variables.Get(varName) ?? string.Empty;

        // A leading \A limits the replacement to the first occurrence.
        bool anchored = search.StartsWith(@"\A", StringComparison.OrdinalIgnoreCase);
        // The prefix check ignores case, so \a also anchors. For example, \Aa with x on "a-b-a"
        // gives "x-b-a".
        if (anchored) search = search[2..];

        // If the search pattern looks like a TT++ template (contains %),
        // convert it to a regex so %* matches any substring.
        if (search.Contains('%'))
        {
            Regex pattern = TtPatternToRegex(search);
            // Regex.Replace reads $ sequences in the replacement as substitution tokens.
            current = anchored
                ? pattern.Replace(current, replace, 1)
                : pattern.Replace(current, replace);
        }
        else if (anchored)
        {
            // An empty search after stripping \A matches at index 0, which prepends the
            // replacement.
            int idx = current.IndexOf(search, StringComparison.OrdinalIgnoreCase);
            if (idx >= 0)
                current = string.Concat(current[..idx], replace,
                                        current[(idx + search.Length)..]);
        }
        else if (search.Length > 0)
        {
            // An empty search is skipped because string.Replace throws on an empty old value.
            current = current.Replace(search, replace, StringComparison.OrdinalIgnoreCase);
        }

        Variables.Set(varName, current, _currentClass);
    }
}
