/*
 * Implements script commands that print text, expand inline color markup into ANSI escape
 * sequences, drive split zones and drawn panes, transform strings, match regexes and walk
 * characters, plus the escape helpers used during argument parsing. Most handlers pass their raw
 * arguments through SubstituteAll, while destination variable names are used as written. Pane
 * drawing has two phases: #draw tile appends row/text pairs to per-pane lists in _paneBuffers and
 * records the pane in _dirtyPanes, and FlushPaneBuffers later publishes each dirty list, sorted by
 * row, through PaneContentUpdated. Which pane owns a row is read from screen[panes] and
 * screen[boxes] variables with ids 1 to 9.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace brimeVel.Client.Core;

/// <summary>
/// TinTin++-compatible scripting interpreter. Supports the core command set used by
/// most .tin scripts: variables, control flow, math, strings, lists, and output.
/// </summary>
public sealed partial class ScriptInterpreter
{
    // ---- Echo -------------------------------------------------------------

    private void ExecEcho(ScriptCommand cmd)
    {
        // With no arguments nothing is printed, not even an empty line.
        if (cmd.Args.Count == 0) return;
        // A single argument is substituted and color-converted directly; two or more go through
        // #format, with the first argument as the format string.
        if (cmd.Args.Count == 1)
        {
            Echo(ConvertTinTinColors(SubstituteAll(cmd.Args[0])));
            return;
        }
        // Multi-arg echo is format-style.
        ExecFormat(new ScriptCommand("format", ["__echo_tmp__", .. cmd.Args]));

        // ExecFormat has just stored its result under the temporary name. It must be read before
        // the Unset so the scratch variable does not stay visible to scripts; a missing value
        // prints as an empty line.
        string text = Variables.Get("__echo_tmp__") ?? string.Empty;
        Variables.Unset("__echo_tmp__");
        Echo(ConvertTinTinColors(text));
    }

    // ---- #commands ---------------------------------------------------------

    /// <summary>Simple listing stub for #commands.</summary>
    private void ExecCommands(ScriptCommand cmd)
    {
        // Arguments are ignored; the output is a fixed list.
        Echo("[Commands] Available script commands:");
        // The list is static text and is not built from the interpreter's dispatch table, so a new
        // command handler will not appear here unless it is also added to this array.
        string[] cmds =
        [
            "#action / #trigger / #gag",
            "#alias",
            "#bell",
            "#button",
            "#cat",
            "#class",
            "#commands",
            "#config",
            "#debug",
            "#delay",
            "#echo / #showme",
            "#event",
            "#foreach",
            "#format",
            "#function / #unfunction",
            "#gag / #ungag",
            "#grep",
            "#highlight / #unhighlight",
            "#if / #elseif / #else",
            "#info",
            "#kill",
            "#line",
            "#list",
            "#local / #unlocal",
            "#lua",
            "#log / #unlog",
            "#macro / #unmacro",
            "#map",
            "#math",
            "#parse",
            "#read",
            "#regex / #regexp",
            "#replace",
            "#return",
            "#scan",
            "#script",
            "#send",
            "#session",
            "#showme",
            "#sound",
            "#string",
            "#substitute / #unsubstitute",
            "#system",
            "#ticker / #unticker",
            "#unaction / #unalias / #unvar",
            "#variable / #var",
            "#while",
            "#write",
        ];
        // Each entry becomes its own echoed line, indented by two spaces.
        foreach (var c in cmds) Echo("  " + c);
    }

    // ---- TinTin++ color tag expansion -------------------------------------

    /// <summary>
    /// Converts TinTin++ color markup to ANSI escape codes.
    /// Supported: &lt;NNN&gt; / &lt;NNN:BBB&gt; (256-color),
    /// &lt;fCD&gt; / &lt;bCD&gt; (named fg/bg, e.g. &lt;frd&gt; / &lt;bbc&gt;),
    /// &lt;abc&gt; / &lt;ABC&gt; (6×6×6 RGB cube, lowercase=fg uppercase=bg),
    /// &lt;bold&gt; / &lt;dim&gt; / &lt;italic&gt; / &lt;underline&gt; / &lt;reset&gt;.
    /// </summary>
    private static string ConvertTinTinColors(string text)
    {
        // Every recognized tag starts with '<', so text without one is returned unchanged and
        // skips all six regex passes.
        if (!text.Contains('<')) return text; // fast path — no markup present

        // <reset>
        text = _ttResetRx.Replace(text, "\x1b[0m");
        // <fXY> / <bXY>
        text = _ttNamedColorRx.Replace(text, m =>
        {
            // The first character of group 1 selects foreground ('f', base 30) or background (any
            // other letter, base 40).
            bool fg = m.Groups[1].Value[0] == 'f';
            // The offset is the letter's position in this lookup string. For example, a color
            // letter 'r' gives index 1, so the foreground code is 30 + 1 = 31.
            int colorIdx = "argybmcw".IndexOf(m.Groups[2].Value[0]);
            bool bright = m.Groups[3].Value[0] == 'c';
            // A 'c' as the first character of group 3 adds 60, which moves into the bright range:
            // with the example above, 31 becomes 91, or 41 becomes 101 for a background.
            int code = (fg ? 30 : 40) + colorIdx + (bright ? 60 : 0);
            return $"\x1b[{code}m";
        });
        // Style attributes: bold/bright, dim, italic, underline, blink, reverse
        text = _ttAttrRx.Replace(text, m => m.Groups[1].Value.ToLowerInvariant() switch
        {
            "bold" or "bright" => "\x1b[1m",
            "dim"              => "\x1b[2m",
            "italic"           => "\x1b[3m",
            "underline"        => "\x1b[4m",
            "blink"            => "\x1b[5m",
            "reverse"          => "\x1b[7m",
            _                  => m.Value,
        });
        // TinTin++ 6×6×6 RGB cube fg/bg: <abc> (lowercase), <ABC> (uppercase), 'a'/'A' = 0
        text = _ttRgbCubeFgRx.Replace(text, m =>
        {
            // Each letter is an offset from 'a' on one axis of the 6×6×6 cube. For example, "bcd"
            // gives r=1, g=2, b=3, so the index is 16 + 36 + 12 + 3 = 67, sent as the 256-color
            // foreground sequence 38;5;67.
            int r = m.Groups[1].Value[0] - 'a';
            int g = m.Groups[2].Value[0] - 'a';
            int b = m.Groups[3].Value[0] - 'a';
            return $"\x1b[38;5;{16 + 36 * r + 6 * g + b}m";
        });
        // Same arithmetic as the foreground pass, but offsets are taken from 'A' and the result
        // uses 48;5, the 256-color background form.
        text = _ttRgbCubeBgRx.Replace(text, m =>
        {
            int r = m.Groups[1].Value[0] - 'A';
            int g = m.Groups[2].Value[0] - 'A';
            int b = m.Groups[3].Value[0] - 'A';
            return $"\x1b[48;5;{16 + 36 * r + 6 * g + b}m";
        });
        // Numeric 256-color fg/bg
        text = _ttColorRx.Replace(text, m =>
        {
            // The output always starts with a full reset, so attributes set earlier on the line
            // are cleared before the numeric colors are applied. For example, <123> becomes reset
            // followed by 38;5;123.
            var sb = new StringBuilder("\x1b[0m");
            if (int.TryParse(m.Groups[1].Value, out int fg))
                sb.Append($"\x1b[38;5;{fg}m");
            // The background part is optional; it is appended only when group 2 matched and parses
            // as an integer.
            if (m.Groups[2].Success && int.TryParse(m.Groups[2].Value, out int bg))
                sb.Append($"\x1b[48;5;{bg}m");
            return sb.ToString();
        });
        return text;
    }

    // ---- Mudlet color tags: <#RRGGBB>, <r,g,b>, <colorname>, <reset> ---

    /// <summary>
    /// Converts Mudlet's inline color tags into ANSI escapes. Supports a hex form
    /// (<c>&lt;#FF8800&gt;</c>), an RGB triple (<c>&lt;255,136,0&gt;</c>), named colors
    /// (<c>&lt;red&gt;</c>, <c>&lt;light_blue&gt;</c>) and <c>&lt;reset&gt;</c>.
    /// Unrecognized tags are left as they are.
    /// </summary>
    public static string ConvertMudletColorTags(string text)
    {
        // Without a '<' there can be no tag, so the text is returned as is.
        if (!text.Contains('<')) return text;
        var sb = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '<')
            {
                // The tag runs from this '<' to the next '>'. If no '>' follows, IndexOf returns
                // -1, which fails the check below, and the '<' is copied literally.
                int close = text.IndexOf('>', i + 1);
                if (close > i)
                {
                    // The text between the brackets is sent without the brackets.
                    string? ansi = MudletTagToAnsi(text[(i + 1)..close]);
                    if (ansi != null)
                    {
                        sb.Append(ansi);
                        // Jumping to the closing bracket makes the loop's i++ resume just after
                        // the tag.
                        i = close;
                        continue;
                    }
                }
            }
            // An unrecognized tag keeps its '<', and scanning continues with the next character,
            // so a valid tag nested inside an invalid one is still converted.
            sb.Append(text[i]);
        }
        return sb.ToString();
    }

    /// <summary>Returns the ANSI escape for a Mudlet color tag inner string, or null if unrecognized.</summary>
    private static string? MudletTagToAnsi(string tag)
    {
        // Reset is matched without regard to case; every other form is tried in order below, and
        // the first match wins.
        if (tag.Equals("reset", StringComparison.OrdinalIgnoreCase)) return "\x1b[0m";

        // Hex: #RRGGBB
        if (tag.Length == 7 && tag[0] == '#'
            && byte.TryParse(tag.AsSpan(1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte hr)
            && byte.TryParse(tag.AsSpan(3, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte hg)
            && byte.TryParse(tag.AsSpan(5, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte hb))
            return $"\x1b[38;2;{hr};{hg};{hb}m";

        // RGB triple: r,g,b (0-255 each)
        string[] parts = tag.Split(',');
        // Each component must parse as an integer in 0 to 255. For example, "255,136,0" yields
        // 38;2;255;136;0, while "256,0,0" falls through to the named-color lookup.
        if (parts.Length == 3
            && int.TryParse(parts[0], out int rr) && rr is >= 0 and <= 255
            && int.TryParse(parts[1], out int rg) && rg is >= 0 and <= 255
            && int.TryParse(parts[2], out int rb) && rb is >= 0 and <= 255)
            return $"\x1b[38;2;{rr};{rg};{rb}m";

        // Named color (underscores read as spaces).
        string named = AnsiForColor(tag.Replace('_', ' '));
        // A name such as "light_blue" is looked up as "light blue"; a null or empty result from
        // AnsiForColor means the tag is not recognized.
        if (!string.IsNullOrEmpty(named)) return named;

        return null;
    }

    // ---- #split / #unsplit ------------------------------------------------

    /// <summary>Fires when a pane's drawn content changes, with its lines sorted by row.</summary>
    public event Action<string, IReadOnlyList<(int Row, string Text)>>? PaneContentUpdated;

    /// <summary>
    /// The zone name is lowercased but not checked against the four names listed in the help line,
    /// so any zone string is passed to subscribers.
    /// </summary>
    private void ExecSplit(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            Echo("[Split] Zones: top, bottom, left, right");
            return;
        }

        string zone = SubstituteAll(cmd.Args[0]).ToLowerInvariant();
        // A missing second argument, "off" and "hide" all produce empty content, which subscribers
        // receive as a request to clear the zone.
        string content = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]) : string.Empty;
        if (content.Equals("off", StringComparison.OrdinalIgnoreCase) ||
            content.Equals("hide", StringComparison.OrdinalIgnoreCase))
            content = string.Empty;

        SplitZoneUpdated?.Invoke(zone, content);
    }

    /// <summary>
    /// A named zone is forwarded without validation, the same as in ExecSplit.
    /// </summary>
    private void ExecUnsplit(ScriptCommand cmd)
    {
        // `#unsplit [top|bottom|left|right]` clears one zone; no argument or `all`
        // clears every zone.
        string zone = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : "all";
        if (zone == "all")
        {
            // Each of the four zones gets its own clear event, in this order.
            foreach (var z in new[] { "top", "bottom", "left", "right" })
                SplitZoneUpdated?.Invoke(z, string.Empty);
            return;
        }

        SplitZoneUpdated?.Invoke(zone, string.Empty);
    }

    // ---- #screen ----------------------------------------------------------

    private void ExecScreen(ScriptCommand cmd)
    {
        // Only "get" and "set" do anything; other subcommands and short argument lists return
        // silently.
        if (cmd.Args.Count < 1) return;
        string sub = SubstituteAll(cmd.Args[0]).ToLowerInvariant();

        if (sub is "get")
        {
            if (cmd.Args.Count < 3) return;
            string what = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
            // The destination name is used as written, not substituted; the value is stored in the
            // current class.
            string varName = cmd.Args[2];
            // Rows and columns each accept three synonyms. An unknown dimension sets nothing.
            if (what is "rows" or "height" or "lines") Variables.Set(varName, _screenRows.ToString(), _currentClass);
            else if (what is "cols" or "width" or "columns") Variables.Set(varName, _screenCols.ToString(), _currentClass);
            return;
        }

        if (sub is not "set" || cmd.Args.Count < 3) return;
        string which = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
        string val = SubstituteAll(cmd.Args[2]);
        // A non-integer value leaves both dimensions unchanged; an integer is stored without a
        // range check.
        if (int.TryParse(val, out int n))
        {
            if (which is "rows" or "height" or "lines") _screenRows = n;
            else if (which is "cols" or "width" or "columns") _screenCols = n;
        }
    }

    // ---- #draw (box/tile) -------------------------------------------------

    /// <summary>
    /// Handles #draw box {pos} {charset} {x1} {y1} {x2} {y2} — clears a drawn area.
    /// Handles #draw tile {pos} {x1} {y1} {x2} {y2} {content} — writes to a zone.
    /// </summary>
    private void ExecDraw(ScriptCommand cmd)
    {
        // Only "box" and "tile" are handled; any other subcommand is ignored.
        if (cmd.Args.Count < 1) return;
        string sub = SubstituteAll(cmd.Args[0]).ToLowerInvariant();

        if (sub == "box")
        {
            // #draw box {pos} {charset} {x1} {y1} {x2} {y2}
            // Clears the drawn area for the pane at pos — discarding any pinned lines.
            if (cmd.Args.Count < 5) return;
            // Only the first position argument is used. It is parsed as a number with the
            // invariant culture and truncated toward zero, so "3.7" selects row 3.
            if (!double.TryParse(SubstituteAll(cmd.Args[1]), NumberStyles.Any, CultureInfo.InvariantCulture, out double bx1)) return;
            int bRow = (int)bx1;
            // Reset the content region of the pane that owns this row (prefer boxes, fall back to panes).
            string? paneId = FindPaneIdByBoxRow(bRow) ?? FindPaneIdAtRow(bRow);
            // The buffer is replaced and the pane is not added to _dirtyPanes, so the cleared
            // buffer reaches subscribers only after a later tile on the same pane marks it dirty.
            if (paneId != null)
                _paneBuffers[paneId] = new List<(int, string)>();
            return;
        }

        if (sub != "tile") return;

        // #draw tile {pos} {x1} {y1} {x2} {y2} {content}
        if (cmd.Args.Count < 6) return;
        if (!double.TryParse(SubstituteAll(cmd.Args[1]), NumberStyles.Any, CultureInfo.InvariantCulture, out double x1)) return;
        int row = (int)x1;
        // Content is the sixth argument; the four coordinate arguments between it and the position
        // are not read.
        string content = SubstituteAll(cmd.Args[5]);

        // Blank tiles are skipped.
        if (string.IsNullOrWhiteSpace(StripAnsi(content))) return;

        // Resolve which pane owns this row
        string? paneIdResolved = FindPaneIdAtRow(row);
        // A row outside every configured pane is discarded.
        if (paneIdResolved == null) return;

        if (!_paneBuffers.TryGetValue(paneIdResolved, out var lines))
        {
            lines = new List<(int, string)>();
            _paneBuffers[paneIdResolved] = lines;
        }

        // Lines accumulate in arrival order, and a second tile on the same row adds another entry
        // instead of replacing the first.
        lines.Add((row, content));
        _dirtyPanes.Add(paneIdResolved);
    }

    /// <summary>
    /// Flushes dirty pane buffers to <see cref="PaneContentUpdated"/> subscribers.
    /// </summary>
    public void FlushPaneBuffers()
    {
        // With nothing dirty, no events are raised.
        if (_dirtyPanes.Count == 0) return;

        foreach (var paneId in _dirtyPanes)
        {
            // A dirty pane whose buffer is missing or empty, such as one cleared by a box after a
            // tile marked it, raises no event but is still removed from the dirty set below.
            if (_paneBuffers.TryGetValue(paneId, out var lines) && lines.Count > 0)
            {
                // OrderBy is a stable sort, so tiles written to the same row keep their arrival
                // order. The subscriber receives a new list, not the buffer itself.
                var sorted = lines.OrderBy(l => l.Row).ToList();
                PaneContentUpdated?.Invoke(paneId, sorted);
            }
        }
        // Buffers are kept after the flush, so the next flush for a pane republishes its older
        // lines together with any new ones.
        _dirtyPanes.Clear();
    }

    /// <summary>Finds the screen[panes][id] index that owns the given row range.</summary>
    private string? FindPaneIdAtRow(int row)
    {
        // Ids are checked from 1 to 9 and the first inclusive [y1, y2] range containing the row
        // wins, so with overlapping panes the lowest id owns the row.
        for (int id = 1; id <= 9; id++)
        {
            string? y1Str = Variables.Get($"screen[panes][{id}][y1]");
            string? y2Str = Variables.Get($"screen[panes][{id}][y2]");
            // A pane missing either bound is skipped rather than treated as empty.
            if (y1Str == null || y2Str == null) continue;
            if (TryParseCoord(y1Str, out int y1) && TryParseCoord(y2Str, out int y2)
                && row >= y1 && row <= y2) return id.ToString();
        }
        return null;
    }

    /// <summary>Finds the screen[boxes][id] index that owns the given row range.</summary>
    private string? FindPaneIdByBoxRow(int row)
    {
        for (int id = 1; id <= 9; id++)
        {
            // Same search as FindPaneIdAtRow, but over the screen[boxes] variables.
            string? y1Str = Variables.Get($"screen[boxes][{id}][y1]");
            string? y2Str = Variables.Get($"screen[boxes][{id}][y2]");
            if (y1Str == null || y2Str == null) continue;
            if (TryParseCoord(y1Str, out int y1) && TryParseCoord(y2Str, out int y2)
                && row >= y1 && row <= y2) return id.ToString();
        }
        return null;
    }

    /// <summary>
    /// Accepts any numeric text in the invariant culture and truncates toward zero, so "12.9" gives
    /// 12 and "-0.5" gives 0.
    /// </summary>
    private static bool TryParseCoord(string s, out int value)
    {
        if (double.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
        {
            value = (int)d;
            return true;
        }
        value = 0;
        return false;
    }

    // ---- #string ----------------------------------------------------------

    private void ExecString(ScriptCommand cmd)
    {
        // The source variable name is substituted but the destination name is used as written. A
        // missing source variable reads as an empty string.
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {source-var} {op} {dest-var} [args]"); return; }
        string srcVarName = SubstituteAll(cmd.Args[0]);
        string op = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
        string destVarName = cmd.Args[2];
        string src = Variables.Get(srcVarName) ?? string.Empty;

        // Positions are 1-based throughout. An operation whose when-guard fails for lack of
        // arguments, or an unknown operation, falls through to the last arm, which copies the
        // source unchanged.
        string result = op switch
        {
            "upper" => src.ToUpperInvariant(),
            "lower" => src.ToLowerInvariant(),
            "ltrim" or "trimleft" => src.TrimStart(),
            "rtrim" or "trimright" => src.TrimEnd(),
            "trim"  => src.Trim(),
            "length" => src.Length.ToString(),
            "char" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int ci) && ci >= 1 && ci <= src.Length
                ? src[ci - 1].ToString() : string.Empty,
            "pos" => cmd.Args.Count > 3 ? (src.IndexOf(SubstituteAll(cmd.Args[3]), StringComparison.OrdinalIgnoreCase) + 1).ToString() : "0",
            "count" => cmd.Args.Count > 3 ? Regex.Matches(src, Regex.Escape(SubstituteAll(cmd.Args[3]))).Count.ToString() : "0",
            "replace" => cmd.Args.Count < 5 || SubstituteAll(cmd.Args[3]).Length == 0 ? src : src.Replace(SubstituteAll(cmd.Args[3]), SubstituteAll(cmd.Args[4]), StringComparison.OrdinalIgnoreCase),
            "insert" => cmd.Args.Count < 5 ? src : int.TryParse(SubstituteAll(cmd.Args[3]), out int ip) ? src.Insert(Math.Clamp(ip - 1, 0, src.Length), SubstituteAll(cmd.Args[4])) : src,
            "get" => cmd.Args.Count < 5 ? src : int.TryParse(SubstituteAll(cmd.Args[3]), out int gs) && int.TryParse(SubstituteAll(cmd.Args[4]), out int gl) ? src.Substring(Math.Clamp(gs - 1, 0, src.Length), Math.Clamp(gl, 0, src.Length - Math.Clamp(gs - 1, 0, src.Length))) : string.Empty,
            "delete" => cmd.Args.Count < 5 ? src : int.TryParse(SubstituteAll(cmd.Args[3]), out int ds) && int.TryParse(SubstituteAll(cmd.Args[4]), out int dl) ? src.Remove(Math.Clamp(ds - 1, 0, src.Length), Math.Clamp(dl, 0, src.Length - Math.Clamp(ds - 1, 0, src.Length))) : src,
            "format" when cmd.Args.Count >= 4 => string.Format(SubstituteAll(cmd.Args[3]), src),
            "repeat" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int rp) && rp > 0 ? string.Concat(Enumerable.Repeat(src, rp)) : string.Empty,
            "contains" when cmd.Args.Count >= 4 => src.Contains(SubstituteAll(cmd.Args[3]), StringComparison.OrdinalIgnoreCase) ? "1" : "0",
            "startswith" when cmd.Args.Count >= 4 => src.StartsWith(SubstituteAll(cmd.Args[3]), StringComparison.OrdinalIgnoreCase) ? "1" : "0",
            "endswith" when cmd.Args.Count >= 4 => src.EndsWith(SubstituteAll(cmd.Args[3]), StringComparison.OrdinalIgnoreCase) ? "1" : "0",
            "pad" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int pd) ? src.PadRight(Math.Max(pd, src.Length), cmd.Args.Count > 4 && SubstituteAll(cmd.Args[4]).Length > 0 ? SubstituteAll(cmd.Args[4])[0] : ' ') : src,
            "padright" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int pr) ? src.PadRight(Math.Max(pr, src.Length), cmd.Args.Count > 4 && SubstituteAll(cmd.Args[4]).Length > 0 ? SubstituteAll(cmd.Args[4])[0] : ' ') : src,
            "padleft" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int plf) ? src.PadLeft(Math.Max(plf, src.Length), cmd.Args.Count > 4 && SubstituteAll(cmd.Args[4]).Length > 0 ? SubstituteAll(cmd.Args[4])[0] : ' ') : src,
            "lalign" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int la1) ? src.PadRight(Math.Max(la1, src.Length)) : src,
            "ralign" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int ra1) ? src.PadLeft(Math.Max(ra1, src.Length)) : src,
            "calign" when cmd.Args.Count >= 4 => int.TryParse(SubstituteAll(cmd.Args[3]), out int ca1) ? CenterAlign(src, ca1) : src,
            "reverse" => new string(src.Reverse().ToArray()),
            "colorstrip" => StripAnsi(src),
            "wrap" when cmd.Args.Count >= 4 => string.Join("\n", WordWrap(src, int.TryParse(SubstituteAll(cmd.Args[3]), out int wrapWidth) ? wrapWidth : 80)),
            "header" => MakeHeader(src, cmd.Args.Count > 3 && int.TryParse(SubstituteAll(cmd.Args[3]), out int headerWidth) ? headerWidth : 80),
            "charactertonumber" or "chartoint" => src.Length > 0 ? ((int)src[0]).ToString() : "0",
            "tohex" => src.Length > 0 ? ((int)src[0]).ToString("X") : "0",
            "numbertohex" => long.TryParse(src, out long nth) ? nth.ToString("X") : "0",
            "thousands" => long.TryParse(src, out long th) ? th.ToString("N0", CultureInfo.InvariantCulture) : src,
            _ => src,
        };
        // The result is always written, even when the operation left the source unchanged.
        Variables.Set(destVarName, result, _currentClass);
    }

    // ---- #regex -----------------------------------------------------------

    private void ExecRegex(ScriptCommand cmd)
    {
        // #regex {string} {pattern} {commands} [else-commands]
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {string} {pattern} {commands}"); return; }
        // The subject text is substituted, but the pattern is converted from its raw form by
        // TtPatternToRegexString.
        string text = SubstituteAll(cmd.Args[0]);
        string pattern = TtPatternToRegexString(cmd.Args[1]);

        Regex rx;
        // Matching ignores case. A pattern that fails to compile produces a warning and runs
        // neither branch.
        try { rx = new Regex(pattern, RegexOptions.IgnoreCase); }
        catch { Warn(cmd, "invalid pattern: " + cmd.Args[1]); return; }

        var m = rx.Match(text);
        if (m.Success)
        {
            // Capture references are filled in on the raw command text first, then variables are
            // substituted, and only then is the result executed.
            string commands = TriggerEngine.SubstituteCaptures(cmd.Args[2], text, m);
            commands = SubstituteAll(commands);
            Execute(commands);
        }
        else if (cmd.Args.Count > 3)
            Execute(SubstituteAll(cmd.Args[3]));
    }

    // ---- #parse (iterate chars of a string) -------------------------------

    private void ExecParse(ScriptCommand cmd)
    {
        // #parse {string} {variable} {script}
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {string} {variable} {script}"); return; }
        // An empty string runs the body zero times.
        string text = SubstituteAll(cmd.Args[0]);
        string varName = cmd.Args[1];
        string body = cmd.Args[2];

        foreach (char c in text)
        {
            // The loop variable is reassigned to the current character before each run of the
            // body.
            Variables.Set(varName, c.ToString(), _currentClass);
            Execute(body);
            // Break and Return end the loop. Continue is consumed here so the next character still
            // runs.
            if (_signal is FlowSignal.Break or FlowSignal.Return) break;
            if (_signal == FlowSignal.Continue) _signal = FlowSignal.None;
        }
        // Break is cleared so it stops only this loop. Return stays set so it reaches the
        // enclosing script.
        if (_signal == FlowSignal.Break) _signal = FlowSignal.None;
    }

    // ---- Helpers ----------------------------------------------------------

    private static string CenterAlign(string s, int width)
    {
        // Text already at or beyond the width is returned untruncated.
        if (width <= s.Length) return s;
        int total = width - s.Length;
        int left = total / 2;
        // An odd padding total puts the extra space on the right: "ab" at width 5 gets 1 space on
        // the left and 2 on the right.
        int right = total - left;
        return new string(' ', left) + s + new string(' ', right);
    }

    /// <summary>
    /// Replaces TinTin escape sequences with private-use sentinel characters so the brace/comma
    /// scanners don't treat them as syntax and the evaluator can restore them as literals.
    /// </summary>
    private static string ProcessEscapes(string text)
    {
        if (!text.Contains('\\')) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            // A backslash at the very end of the text has nothing to escape and is copied
            // literally.
            if (text[i] != '\\' || i + 1 >= text.Length) { sb.Append(text[i++]); continue; }

            char c = text[i + 1];
            switch (c)
            {
                // These five escapes become their real characters at once and are not affected by
                // RestoreEscapes.
                case ';':  sb.Append(';');      i += 2; break;
                case 'n':  sb.Append('\n');     i += 2; break;
                case 't':  sb.Append('\t');     i += 2; break;
                case 'e':  sb.Append('\x1b');   i += 2; break;
                case 'a':  sb.Append('\x07');   i += 2; break;
                // These five become private-use sentinels, so later variable, function and brace
                // handling cannot mistake them for syntax; RestoreEscapes turns them back into the
                // literal characters.
                case '\\': sb.Append('\uE004'); i += 2; break;
                case '$':  sb.Append('\uE000'); i += 2; break;
                case '@':  sb.Append('\uE001'); i += 2; break;
                case '&':  sb.Append('\uE002'); i += 2; break;
                case '*':  sb.Append('\uE003'); i += 2; break;
                // Only the backslash is consumed here; the following character is handled on the
                // next pass. For example, "\q" stays "\q".
                default:          sb.Append(text[i++]); break; // unknown escape: pass backslash through
            }
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts argument-processing sentinels back to their literal characters.
    /// Must be called only on group content, not on raw (unscanned) argument text.
    /// </summary>
    private static string RestoreEscapes(string text) =>
        text.Replace('\uE000', '$')
            .Replace('\uE001', '@')
            .Replace('\uE002', '&')
            .Replace('\uE003', '*')
            .Replace('\uE004', '\\');
}
