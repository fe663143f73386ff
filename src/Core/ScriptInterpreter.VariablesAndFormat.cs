using System.Collections.Concurrent;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;

namespace brimeVel.Client.Core;

/// <summary>
/// TinTin++ scripting engine: color conversion, variable commands and
/// the #format command.
/// </summary>
public sealed partial class ScriptInterpreter
{
    /// <summary>Convert a TinTin++ color name/code to an ANSI SGR sequence.
    /// Foreground defaults; a "red" word right after "on" becomes background.</summary>
    private static string AnsiForColor(string color)
    {
        // Inline <RGB> tags go through the colorizer first.
        if (color.Contains('<'))
        {
            // Tag conversion wins only if it actually changed the text; otherwise the string is
            // still read as color names.
            var fromTags = ConvertTinTinColors(color);
            if (fromTags != color)
            {
                return fromTags;
            }
        }

        // TinTin++ light* color shorthands → xterm-256 foreground per
        // the TinTin++ color table (dev.tintin.io).
        var light = color.Trim().ToLowerInvariant() switch
        {
            "light azure" => "\x1b[38;5;33m",
            "light jade" => "\x1b[38;5;48m",
            "light lime" => "\x1b[38;5;118m",
            "light orange" => "\x1b[38;5;208m",
            "light pink" => "\x1b[38;5;198m",
            "light silver" => "\x1b[38;5;188m",
            "light tan" => "\x1b[38;5;178m",
            "light violet" => "\x1b[38;5;93m",
            "light ebony" => "\x1b[38;5;59m",
            "light black" => "\x1b[90m",
            "light red" => "\x1b[91m",
            "light green" => "\x1b[92m",
            "light yellow" => "\x1b[93m",
            "light blue" => "\x1b[94m",
            "light magenta" => "\x1b[95m",
            "light cyan" => "\x1b[96m",
            "light white" => "\x1b[97m",
            _ => null,
        };
        if (light != null)
        {
            return light;
        }

        var codes = new List<string>();
        // Set by "on" and cleared by the next color word, so "on" only affects the one color that
        // follows it. Style words in between do not clear it.
        var isBackground = false;
        // Only reached when the whole string is not one of the "light X" names above. That table
        // runs first so "light red" gives 91 rather than bold plus 31 from the word-by-word path
        // below.
        foreach (var part in color.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            // Unknown words are skipped without error, so a string with no known words produces no
            // codes.
            switch (part)
            {
                case "reset": codes.Add("0"); break;
                case "bold":
                case "bright":
                case "light":
                    codes.Add("1");
                    break;
                case "dim":
                case "dark":
                    codes.Add("2");
                    break;
                case "italic":
                    codes.Add("3");
                    break;
                case "underline":
                    codes.Add("4");
                    break;
                case "blink":
                    codes.Add("5");
                    break;
                case "reverse":
                case "invert":
                    codes.Add("7");
                    break;
                case "on":
                    // TinTin++ ON_BIT: the next color keyword names the BACKGROUND.
                    isBackground = true;
                    break;
                case "black": codes.Add(isBackground ? "40" : "30"); isBackground = false; break;
                case "red": codes.Add(isBackground ? "41" : "31"); isBackground = false; break;
                case "green": codes.Add(isBackground ? "42" : "32"); isBackground = false; break;
                case "yellow": codes.Add(isBackground ? "43" : "33"); isBackground = false; break;
                case "blue": codes.Add(isBackground ? "44" : "34"); isBackground = false; break;
                case "magenta":
                case "purple":
                case "pink":
                    codes.Add(isBackground ? "45" : "35");
                    isBackground = false;
                    break;
                case "cyan": codes.Add(isBackground ? "46" : "36"); isBackground = false; break;
                case "white": codes.Add(isBackground ? "47" : "37"); isBackground = false; break;
                // TinTin++ color256 entries (dev.tintin.io). As a foreground
                // these map to the direct 256-index SGR; in the background they
                // use the xterm 48;5;N group. (azure=#38;5;25, jade=#38;5;35,
                // lime=#38;5;70, orange=#38;5;130, silver/gray=
                // #38;5;102, tan=#38;5;94, violet=#38;5;55, ebony=#38;5;16.)
                case "azure":
                    codes.Add(isBackground ? "48;5;25" : "38;5;25");
                    isBackground = false;
                    break;
                case "jade":
                    codes.Add(isBackground ? "48;5;35" : "38;5;35");
                    isBackground = false;
                    break;
                case "lime":
                    codes.Add(isBackground ? "48;5;70" : "38;5;70");
                    isBackground = false;
                    break;
                case "orange":
                    codes.Add(isBackground ? "48;5;130" : "38;5;130");
                    isBackground = false;
                    break;
                case "silver":
                case "gray":
                case "grey":
                    codes.Add(isBackground ? "48;5;102" : "38;5;102");
                    isBackground = false;
                    break;
                case "tan":
                    codes.Add(isBackground ? "48;5;94" : "38;5;94");
                    isBackground = false;
                    break;
                case "violet":
                    codes.Add(isBackground ? "48;5;55" : "38;5;55");
                    isBackground = false;
                    break;
                case "ebony":
                    codes.Add(isBackground ? "48;5;16" : "38;5;16");
                    isBackground = false;
                    break;
            }
        }

        // An empty result means "no color", not a reset sequence. For example, "bold on red"
        // becomes ESC[1;41m.
        return codes.Count == 0 ? string.Empty : "\x1b[" + string.Join(";", codes) + "m";
    }

    /// <summary>Convert ANSI SGR back into TinTin++ color names.</summary>
    private static string AnsiColorName(string ansi)
    {
        if (string.IsNullOrEmpty(ansi))
        {
            return string.Empty;
        }

        // Only the first SGR sequence in the input is decoded. Input with no SGR sequence is
        // returned unchanged.
        var match = Regex.Match(ansi, @"\x1b\[([0-9;]+)m");
        if (!match.Success)
        {
            return ansi;
        }

        var codes = match.Groups[1].Value.Split(';').Select(int.Parse).ToList();
        var parts = new List<string>();
        // Walk the SGR parameters, decoding the 256-colour group 38;5;N /
        // 48;5;N to TinTin++ color256 names (<N>) so an ANSI code round-trips
        // through %c -> $color -> colors. Emit reset/bold/named codes in order.
        for (var i = 0; i < codes.Count; i++)
        {
            // The i + 2 bound makes a truncated 38;5 fall through to the plain-code table, which
            // emits the numbers as they are.
            if (codes[i] == 38 && i + 2 < codes.Count && codes[i + 1] == 5)
            {
                parts.Add($"<{codes[i + 2]}>");
                // Skips the 5 and the index, because the loop's own increment moves past the 38.
                i += 2;
            }
            else if (codes[i] == 48 && i + 2 < codes.Count && codes[i + 1] == 5)
            {
                parts.Add($"on <{codes[i + 2]}>");
                i += 2;
            }
            else
            {
                // Codes without a name are emitted as their number, so the output still keeps
                // every parameter in order.
                parts.Add(codes[i] switch
                {
                    0 => "reset",
                    1 => "bold",
                    2 => "dim",
                    3 => "italic",
                    4 => "underline",
                    5 => "blink",
                    7 => "reverse",
                    30 => "black",
                    31 => "red",
                    32 => "green",
                    33 => "yellow",
                    34 => "blue",
                    35 => "magenta",
                    36 => "cyan",
                    37 => "white",
                    40 => "on black",
                    41 => "on red",
                    42 => "on green",
                    43 => "on yellow",
                    44 => "on blue",
                    45 => "on magenta",
                    46 => "on cyan",
                    47 => "on white",
                    90 => "light black",
                    91 => "light red",
                    92 => "light green",
                    93 => "light yellow",
                    94 => "light blue",
                    95 => "light magenta",
                    96 => "light cyan",
                    97 => "light white",
                    _ => codes[i].ToString(),
                });
            }
        }

        return string.Join(" ", parts);
    }

    private void ExecVariable(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            var variables = Variables.GetAll();
            if (variables.Count == 0) { Echo("[Variable] No variables defined."); return; }
            foreach (var kv in variables)
                Echo($"  #variable {{{kv.Key}}} {{{kv.Value}}}");
            return;
        }

        var name = SubstituteAll(cmd.Args[0]);
        var raw = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]) : string.Empty;
        var trimmed = raw.Trim();

        // Structured JSON import: #var {name} {{json...}} also binds each
        // leaf to a path variable, mirroring tt++'s isJSONObject() flatten
        // but keeping the root itself.
        if (trimmed.StartsWith('{') && trimmed.EndsWith('}'))
        {
            try
            {
                using var doc = System.Text.Json.JsonDocument.Parse(trimmed);
                if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
                {
                    // Path variables are bound before the root. The root keeps the raw text, not
                    // the unescaped text, so the stored JSON stays parseable.
                    SetJsonSubVars(name, doc.RootElement);
                    Variables.Set(name, raw, _currentClass);
                    return;
                }
            }
            catch { /* not valid JSON - fall through to plain string */ }
        }

        Variables.Set(name, UnescapeString(raw), _currentClass);
    }

    private void SetJsonSubVars(string prefix, System.Text.Json.JsonElement obj)
    {
        foreach (var prop in obj.EnumerateObject())
        {
            // Nested keys build bracket paths; for example, {"a":{"b":1}} under "x" gives x[a] =
            // {"b":1} and x[a][b] = 1.
            var path = $"{prefix}[{prop.Name}]";
            string val;
            switch (prop.Value.ValueKind)
            {
                case System.Text.Json.JsonValueKind.String:
                    val = prop.Value.GetString() ?? string.Empty;
                    break;
                case System.Text.Json.JsonValueKind.Number:
                    // Raw text keeps the number exactly as written, such as 1.50, instead of
                    // reformatting it.
                    val = prop.Value.GetRawText();
                    break;
                case System.Text.Json.JsonValueKind.True:
                    val = "1";
                    break;
                case System.Text.Json.JsonValueKind.False:
                    val = "0";
                    break;
                case System.Text.Json.JsonValueKind.Null:
                    val = string.Empty;
                    break;
                default:
                    // Arrays are stored as raw JSON and are not flattened; only objects recurse
                    // below.
                    val = prop.Value.GetRawText();
                    break;
            }

            Variables.Set(path, val, _currentClass);
            if (prop.Value.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                SetJsonSubVars(path, prop.Value);
            }
        }
    }

    private void ExecUnvariable(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            Warn(cmd, "requires {name}");
            return;
        }

        // Removes the name together with everything under that prefix, so the path variables made
        // by a JSON import go too.
        Variables.UnsetWithPrefix(SubstituteAll(cmd.Args[0]));
    }

    private void ExecLocal(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            Warn(cmd, "requires {name} [value]");
            return;
        }

        // The name is used as written, without substitution, so it matches the keys saved in the
        // frame.
        var name = cmd.Args[0];
        var value = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]) : string.Empty;
        if (_localFrames.TryPeek(out var frame))
        {
            // Only the first #local for a name in a frame records the previous value. A later
            // #local in the same frame must not overwrite it with the local value.
            if (!frame.ContainsKey(name))
            {
                frame[name] = Variables.Get(name)!; // remember for restore
            }
        }
        else
        {
            Warn(cmd, $"#local outside a function or #line local scope — setting {name} as a global variable");
        }

        // A null class keeps locals out of the current class.
        Variables.Set(name, value, null);
    }

    private void ExecUnlocal(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            Warn(cmd, "requires {name}");
            return;
        }

        Variables.Unset(cmd.Args[0]);
    }

    private void ExecCat(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2)
        {
            Warn(cmd, "requires {varname} {value}");
            return;
        }

        var name = SubstituteAll(cmd.Args[0]);
        var addition = SubstituteAll(cmd.Args[1]);
        // A missing variable counts as empty, so #cat also creates the variable.
        var current = Variables.Get(name) ?? string.Empty;
        Variables.Set(name, current + addition, _currentClass);
    }

    /// <summary>Resolve backslash escapes, including \xNN (double-hex char)
    /// to the actual char.</summary>
    private static string UnescapeString(string s)
    {
        if (!s.Contains('\\'))
        {
            return s;
        }

        var sb = new System.Text.StringBuilder(s.Length);
        for (var i = 0; i < s.Length; i++)
        {
            // A trailing lone backslash is copied as it is.
            if (s[i] != '\\' || i + 1 >= s.Length)
            {
                sb.Append(s[i]);
                continue;
            }

            switch (s[i + 1])
            {
                // Requires both hex digits to exist before parsing; for example, "\x41" gives 'A'.
                case 'X' or 'x' when i + 3 < s.Length &&
                    int.TryParse(s.AsSpan(i + 2, 2), System.Globalization.NumberStyles.HexNumber, null, out var code):
                    sb.Append((char)code);
                    // Skips the x and the two digits; the loop increment then skips past the last
                    // one.
                    i += 3;
                    break;
                case 'n':
                    sb.Append('\n');
                    i++;
                    break;
                case 'r':
                    sb.Append('\r');
                    i++;
                    break;
                case 't':
                    sb.Append('\t');
                    i++;
                    break;
                case '\\':
                    sb.Append('\\');
                    i++;
                    break;
                case ';':
                    sb.Append(';');
                    i++;
                    break;
                default:
                    // An unknown escape keeps its backslash. The following char is handled on the
                    // next pass, so "\q" stays "\q".
                    sb.Append(s[i]);
                    break;
            }
        }

        return sb.ToString();
    }

    private void ExecFormat(ScriptCommand cmd)
    {
        // #format {variable} {format} [args...]
        // Format specifiers: s (string), c (ANSI color convert), d (int),
        // f (float), l (lowercase), u (uppercase), t (date/time).
        // Width/precision: %ws (min width), %.ns (max width), %+d (force +/-).
        if (cmd.Args.Count < 2)
        {
            Warn(cmd, "requires {variable} {format} [args...]");
            return;
        }

        var varName = SubstituteAll(cmd.Args[0]);
        var fmt = SubstituteAll(cmd.Args[1]);
        var args = cmd.Args.Skip(2).Select(a => SubstituteAll(a)).ToArray();

        var sb = new System.Text.StringBuilder();
        var argIdx = 0;
        var i = 0;
        while (i < fmt.Length)
        {
            if (fmt[i] != '%')
            {
                sb.Append(fmt[i++]);
                continue;
            }

            i++; // skip %
            if (i >= fmt.Length)
            {
                break;
            }

            // Parse optional modifier flags and widths.
            var leftAlign = false;
            var forceSign = false;
            if (i < fmt.Length && fmt[i] == '-')
            {
                leftAlign = true;
                i++;
            }
            if (i < fmt.Length && fmt[i] == '+')
            {
                forceSign = true;
                i++;
            }

            var minWidth = 0;
            while (i < fmt.Length && char.IsDigit(fmt[i]))
            {
                minWidth = (minWidth * 10) + (fmt[i++] - '0');
            }

            var maxWidth = -1;
            if (i < fmt.Length && fmt[i] == '.')
            {
                i++;
                // A bare "." means precision 0, which differs from -1 (no precision given).
                maxWidth = 0;
                while (i < fmt.Length && char.IsDigit(fmt[i]))
                {
                    maxWidth = (maxWidth * 10) + (fmt[i++] - '0');
                }
            }

            if (i >= fmt.Length)
            {
                break;
            }

            var spec = fmt[i++];

            // Base conversions use the width as the radix, so they are not padded.
            var isBase = spec is 'b' or 'z' or 'B' or 'Z';
            // Timestamps (T/U) and the %% escape consume no argument.
            var noArg = spec is 'T' or 'U' or '%';

            // Arguments are used left to right. Once they run out, each remaining specifier gets
            // an empty string.
            var argVal = noArg ? string.Empty : argIdx < args.Length ? args[argIdx++] : string.Empty;

            // %Nw - word-wrap to display width N with continuation lines.
            if (spec == 'w')
            {
                // The wrap ends formatting: text before %w goes into the variable, the wrapped
                // lines go into varName[1..n], and [0] holds the count. Anything after %w in the
                // format is ignored.
                var wrapWidth = minWidth > 0 ? minWidth : 80;
                var lines = WordWrap(argVal, wrapWidth);
                Variables.Set(varName, sb.ToString(), _currentClass);
                // Clears old indexed entries so a shorter wrap leaves no stale lines behind.
                TtListClear(varName);
                for (var w = 0; w < lines.Count; w++)
                {
                    Variables.Set($"{varName}[{w + 1}]", lines[w], _currentClass);
                }
                Variables.Set($"{varName}[0]", lines.Count.ToString(), _currentClass);
                return;
            }
            var rep = spec switch
            {
                // No arg expected.
                '%' => "%",
                // String.
                's' => argVal,
                // TinTin++ %l lowercase.
                'l' => argVal.ToLowerInvariant(),
                // TinTin++ %u uppercase.
                'u' => argVal.ToUpperInvariant(),
                // TinTin++ %c: tt++ color NAMES to ANSI escapes.
                'c' => ConvertTinTinColors(argVal),
                // TinTin++ %a: ASCII code to character.
                'a' => int.TryParse(argVal, out var code) ? ((char)code).ToString() : argVal,
                // Also first (ASCII) character.
                'A' => argVal.Length > 0 ? ((int)argVal[0]).ToString() : "0",
                // TinTin++ %p: strip all whitespace.
                'p' => Regex.Replace(argVal, @"\s+", string.Empty),
                // TinTin++ %n: capitalize first letter.
                'n' => argVal.Length > 0
                    ? char.ToUpperInvariant(argVal[0]) + argVal.Substring(1)
                    : argVal,
                // TinTin++ %L: length of STRING WITHOUT COLOR CODES.
                'L' => StripAnsi(argVal).Length.ToString(),
                // TinTin++ %t: strftime time format, e.g. "%H:%M:%S", "%F".
                't' => FormatStrftime(argVal),
                // Integer (+ flag forces explicit sign).
                'd' or 'i' => long.TryParse(argVal, out var l)
                    ? (forceSign && l >= 0 ? "+" : "") + l
                    : argVal,
                // Float (optional precision: %.2f).
                'f' => double.TryParse(argVal, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var d)
                    ? d.ToString(maxWidth >= 0 ? $"F{maxWidth}" : "F2",
                        System.Globalization.CultureInfo.InvariantCulture)
                    : argVal,
                // TinTin++ %G: thousands grouping (12,600).
                'G' or 'g' =>
                    long.TryParse(argVal, out var gl) ? gl.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) :
                    double.TryParse(argVal, System.Globalization.NumberStyles.Any,
                        System.Globalization.CultureInfo.InvariantCulture, out var gd)
                        ? Math.Round(gd).ToString("N0", System.Globalization.CultureInfo.InvariantCulture)
                        : argVal,
                // TinTin++ %h: header padded with dashes to a default (80) column width.
                'h' => MakeHeader(argVal, minWidth > 0 ? minWidth : 80),
                // TinTin++ %r: reverse the characters.
                'r' => new string(argVal.Reverse().ToArray()),
                // TinTin++ %m: evaluate an arithmetic expression in the value and emit the result (unchanged if not numeric).
                'm' => TryEvalNumber(argVal) is double mv
                    ? mv.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : argVal,
                // TinTin++ %T: unix timestamp (seconds).
                'T' => DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(),
                // TinTin++ %U: microsecond timestamp.
                'U' => (DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() * 1000).ToString(),
                // TinTin++ %x: hex lowercase.
                'x' => long.TryParse(argVal, out var xl) ? xl.ToString("x") : argVal,
                // TinTin++ %X: hex uppercase.
                'X' => long.TryParse(argVal, out var xu) ? xu.ToString("X") : argVal,
                // Hex to integer.
                'D' => long.TryParse(argVal,
                        System.Globalization.NumberStyles.HexNumber,
                        System.Globalization.CultureInfo.InvariantCulture, out var hl)
                    ? hl.ToString() : argVal,
                // TinTin++ %M: metric grouping (12.6k style).
                'M' => MetricGrouping(argVal),
                // TinTin++ %b/%z: integer to Nth base.
                'b' or 'z' => minWidth > 1 ? ConvertToBase(argVal, minWidth) : argVal,
                // TinTin++ %B/%Z: Nth base to integer.
                'B' or 'Z' => minWidth > 1 ? ConvertFromBase(argVal, minWidth).ToString() : argVal,
                // mapConsoleWidth / mapConsoleHeight defaults.
                'C' => string.IsNullOrEmpty(argVal) ? "80" : argVal,
                'R' => string.IsNullOrEmpty(argVal) ? "24" : argVal,
                // TinTin++ %H: multiply-by-31 string hash.
                'H' => argVal.Aggregate(0UL, (h, c) => (h * 31UL) + c).ToString(),
                // Unknown specifiers pass the argument through.
                _ => argVal,
            };

            // Apply width/precision formatting (%%s, and default for other types).
            if (maxWidth >= 0 && spec == 's')
            {
                // Truncation applies only to %s; %f uses the precision as its decimal count
                // instead.
                rep = rep.Length > maxWidth ? rep[..maxWidth] : rep;
            }

            if (minWidth > 0 && !isBase)
            {
                // Color tags render as zero-width: pad the VISIBLE length so the
                // value lands in the intended column whether or not colours are on.
                var escLen = rep.Length - StripAnsi(rep).Length;
                // Example: red "hi" with a reset is 13 chars, of which 9 are escape codes. With
                // %5s, padW is 14, so three spaces are added and the visible width is 5.
                var padW = minWidth + escLen;
                // Padding never truncates; values longer than minWidth pass through whole.
                rep = leftAlign ? rep.PadRight(padW) : rep.PadLeft(padW);
            }

            sb.Append(rep);
        }

        Variables.Set(varName, sb.ToString(), _currentClass);
    }

    // TinTin++ %w: split text into lines of at most `width` visible chars,
    // wrapping at whitespace.
    private static List<string> WordWrap(string text, int width)
    {
        var lines = new List<string>();
        // Split on whitespace, keeping the whitespace runs as separate tokens.
        var words = Regex.Split(text, @"(\s+)");
        var current = new System.Text.StringBuilder();
        var currentLen = 0;
        foreach (var word in words)
        {
            if (string.IsNullOrEmpty(word))
            {
                continue;
            }

            var visible = StripAnsi(word);
            if (visible.All(char.IsWhiteSpace))
            {
                // Leading whitespace on a line is dropped rather than counted toward the width.
                if (current.Length > 0)
                {
                    current.Append(word);
                    currentLen += visible.Length;
                }
                continue;
            }

            // The current.Length check lets a word longer than the width sit alone on its own line
            // instead of producing an empty line.
            if (currentLen + visible.Length > width && current.Length > 0)
            {
                // Trailing spaces are trimmed so the break does not leave whitespace at the line
                // end.
                lines.Add(current.ToString().TrimEnd());
                current.Clear();
                currentLen = 0;
            }

            current.Append(word);
            currentLen += visible.Length;
        }

        if (current.Length > 0)
        {
            lines.Add(current.ToString().TrimEnd());
        }

        // Always returns at least one line, so the %w count is never 0.
        if (lines.Count == 0)
        {
            lines.Add(string.Empty);
        }

        return lines;
    }

    // TinTin++ %h: "-- text --" style padding to totalWidth.
    private static string MakeHeader(string text, int totalWidth)
    {
        if (string.IsNullOrEmpty(text))
        {
            return new string('-', totalWidth);
        }

        var inner = $" {text} ";
        // Text too wide for the header is returned with its spaces and no dashes.
        if (inner.Length >= totalWidth)
        {
            return inner;
        }

        var remaining = totalWidth - inner.Length;
        var left = remaining / 2;
        // Any odd dash goes to the right; for example, width 11 with "ab" gives 3 dashes, " ab ",
        // then 4 dashes.
        var right = remaining - left;
        return new string('-', left) + inner + new string('-', right);
    }

    // TinTin++ %M: abbreviate with b/m/k suffixes (12.6k, 3.2m).
    private static string MetricGrouping(string arg)
    {
        if (!double.TryParse(arg, System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out var v))
        {
            return arg;
        }

        var abs = Math.Abs(v);
        if (abs >= 1_000_000_000.0)
        {
            // Thresholds are checked from largest to smallest, so 12600 gives "12.6k" and 999
            // stays "999".
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v / 1_000_000_000.0:0.##}b");
        }
        if (abs >= 1_000_000.0)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v / 1_000_000.0:0.##}m");
        }
        if (abs >= 1_000.0)
        {
            return string.Create(System.Globalization.CultureInfo.InvariantCulture, $"{v / 1_000.0:0.##}k");
        }

        return v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    // TinTin++ %b/%z: integer to Nth base.
    private static string ConvertToBase(string arg, int radix)
    {
        if (!long.TryParse(arg, out var v) || radix < 2 || radix > 36)
        {
            return arg;
        }

        // Zero is handled here, because the digit loop below would produce an empty string.
        if (v == 0)
        {
            return "0";
        }

        var neg = v < 0;
        if (neg)
        {
            v = -v;
        }

        const string digits = "0123456789abcdefghijklmnopqrstuvwxyz";
        var result = new System.Text.StringBuilder();
        while (v > 0)
        {
            // Digits are prepended, so the most significant digit comes first; for example, 255 in
            // radix 16 gives "ff".
            result.Insert(0, digits[(int)(v % radix)]);
            v /= radix;
        }

        if (neg)
        {
            result.Insert(0, '-');
        }

        return result.ToString();
    }

    // TinTin++ %B/%Z: Nth base to integer.
    private static long ConvertFromBase(string arg, int radix)
    {
        if (radix < 2 || radix > 36)
        {
            return 0;
        }

        // Any parse failure returns 0, unlike ConvertToBase, which returns its input unchanged.
        // Convert.ToInt64 takes only radix 2, 8, 10 and 16; other bases are read here, with the
        // same digit set ConvertToBase writes.
        try
        {
            if (radix is 2 or 8 or 10 or 16) return Convert.ToInt64(arg.Trim(), radix);
            var text = arg.Trim().ToLowerInvariant();
            var neg = text.StartsWith('-');
            if (neg) text = text[1..];
            if (text.Length == 0) return 0;
            long v = 0;
            foreach (var ch in text)
            {
                var d = "0123456789abcdefghijklmnopqrstuvwxyz".IndexOf(ch);
                if (d < 0 || d >= radix) return 0;
                v = checked((v * radix) + d);
            }
            return neg ? -v : v;
        }
        catch
        {
            return 0;
        }
    }

    // Title-case: capitalize the first letter of each whitespace-delimited
    // word and leave the rest intact, e.g. "the mage" -> "The Mage".
    private static string TitleCase(string text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var sb = new System.Text.StringBuilder(text.Length);
        var newWord = true;
        foreach (var ch in text)
        {
            sb.Append(newWord ? char.ToUpperInvariant(ch) : ch);
            // A new word begins after any whitespace char, so runs of spaces are kept and only the
            // next visible letter is capitalised.
            newWord = char.IsWhiteSpace(ch);
        }
        return sb.ToString();
    }
}
