/*
 * Handles scrollback commands that copy, clear, save, count or regex-search the lines returned by
 * the GetScrollback delegate, and toggles and expands speedwalk direction strings. It also runs
 * the #line modifiers. Several of these set one piece of interpreter state (quiet depth, the
 * capture buffer stack, a local variable frame, the trigger switch or the substitution switch)
 * around a nested Execute call and restore it in a finally block. The list commands keep a list as
 * one semicolon-joined variable string: each reads it with ListParse, edits the items, and writes
 * the result back with ListJoin under the current class.
 */
using System.IO;
using System.Text;


namespace brimeVel.Client.Core;

/// <summary>
/// Executes parsed script commands against the engine's services.
/// </summary>
public sealed partial class ScriptInterpreter {
    private void ExecBuffer(ScriptCommand cmd) {
        if (cmd.Args.Count < 1) return;
        // The subcommand is case-insensitive, but an unknown subcommand, or get/write while no
        // scrollback delegate is set, does nothing and gives no warning.
        string sub = SubstituteAll(cmd.Args[0]).ToLowerInvariant();
        if (sub == "get" && GetScrollback != null) {
            if (cmd.Args.Count < 4) {
                Warn(cmd, "#buffer get requires {variable} {start} {end}");
                return;
            }
            string varName = cmd.Args[1];
            // A start or end that does not parse stays 0.
            int.TryParse(SubstituteAll(cmd.Args[2]), out int start);
            int.TryParse(SubstituteAll(cmd.Args[3]), out int end);
            // Only magnitudes count. The fetch size is the larger of the two, but the slice keeps
            // the last |start| of the fetched lines: start -5 and end -1 fetches 5 lines and keeps
            // 5, and start 3 and end 10 fetches 10 lines and keeps the last 3.
            int range = Math.Abs(start), end2 = Math.Abs(end);
            int totalNeeded = Math.Max(range, end2);
            var lines = GetScrollback(totalNeeded).ToList();
            int fromIdx = Math.Max(0, lines.Count - range);
            var slice = lines.Skip(fromIdx).ToList();
            // The target list is emptied first, so stale entries from an earlier, longer capture
            // do not survive. The lines are then stored 1-based, with the count in element 0.
            TtListClear(varName);
            for (int i = 0; i < slice.Count; i++) {
                Variables.Set($"{varName}[{i + 1}]", slice[i], _currentClass);
            }
            Variables.Set(varName + "[0]", slice.Count.ToString(), _currentClass);
        }
        else if (sub == "clear") {
            ClearScrollback?.Invoke();
        }
        else if (sub == "write" && GetScrollback != null) {
            if (cmd.Args.Count < 2) {
                Warn(cmd, "#buffer write requires {filename}");
                return;
            }
            string fileName = ResolvePath(SubstituteAll(cmd.Args[1]));
            try {
                var lines = GetScrollback(int.MaxValue).ToList();
                // The parent directory is created before the write. Any failure here or in the
                // write lands in the catch below and is echoed, not thrown.
                Directory.CreateDirectory(Path.GetDirectoryName(fileName) ?? ".");
                var sb = new StringBuilder();
                // Colour codes are stripped so the file holds plain text; the echoed count is that
                // of the lines before stripping.
                foreach (var l in lines) sb.AppendLine(StripAnsi(l));
                File.WriteAllText(fileName, sb.ToString(), Encoding.UTF8);
                Echo($"[Buffer] {lines.Count} lines written to {fileName}");
            } catch (Exception ex) {
                Echo("[Buffer] Error writing file: " + ex.Message);
            }
        }
        else if (sub == "info") {
            // With no scrollback delegate, zero lines are reported.
            int lines = GetScrollback?.Invoke(int.MaxValue).Count() ?? 0;
            Echo($"[Buffer] Lines in scrollback: {lines}");
        }
    }

    private void ExecGrep(ScriptCommand cmd) {
        if (cmd.Args.Count < 1) {
            Warn(cmd, "requires [page] {pattern}");
            return;
        }
        if (GetScrollback == null) {
            Echo("[Grep] Scrollback not available.");
            return;
        }
        string first = SubstituteAll(cmd.Args[0]);
        int page;
        string pattern;
        // A leading number counts as a page only when a pattern follows it, so a lone number is
        // searched for as the pattern. A page below 1 becomes 1.
        if (int.TryParse(first, out int p) && cmd.Args.Count > 1) {
            page = p < 1 ? 1 : p;
            pattern = SubstituteAll(cmd.Args[1]);
        } else {
            page = 1;
            pattern = first;
        }
        // The whole scrollback is searched. Matches are paged 40 at a time from the newest, so page
        // 1 shows the newest 40 matches and page 3 matches 81-120 counted back from there.
        System.Text.RegularExpressions.Regex re;
        try {
            re = TtPatternToRegex(pattern);
        } catch {
            Warn(cmd, "invalid pattern: " + pattern);
            return;
        }
        var lines = GetScrollback(int.MaxValue).ToList();
        // Matching runs on the colour-stripped text, but the matches are echoed with their
        // original colour codes.
        var matches = lines.Where(l => re.IsMatch(StripAnsi(l))).ToList();
        var pageMatches = matches.SkipLast((page - 1) * 40).TakeLast(40).ToList();
        if (pageMatches.Count == 0) { Echo("[Grep] No matches for: " + pattern); return; }
        foreach (var l in pageMatches) Echo(l);
    }

    private void ExecSpeedwalkCmd(ScriptCommand cmd) {
        string arg = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : "on";
        // Only off, 0 or false disable speedwalk. No argument, or any other word, enables it.
        bool off = arg is "off" or "0" or "false";
        SpeedwalkEnabled = !off;
        Echo("[Speedwalk] " + (SpeedwalkEnabled ? "enabled" : "disabled") + ".");
    }

    private static string TryExpandSpeedwalk(string input) {
        if (string.IsNullOrWhiteSpace(input)) {
            // Null means the input is not a speedwalk; a partial expansion is never returned.
            return null;
        }
        // Two-letter directions come first so they win over their one-letter prefixes.
        ReadOnlySpan<string> dirs = ["ne", "nw", "se", "sw", "n", "e", "s", "w", "u", "d"];
        var steps = new List<string>();
        int i = 0;
        while (i < input.Length) {
            // Parse count prefix
            int count = 1;
            if (char.IsDigit(input[i])) {
                int start = i;
                while (i < input.Length && char.IsDigit(input[i])) i++;
                // Digits with no direction after them make the whole input invalid.
                if (i == input.Length) return null;
                // A count of 0, as in "0n", adds no steps but still consumes the direction.
                count = int.Parse(input.Substring(start, i - start));
            }
            // Parse direction
            bool matched = false;
            foreach (var dir in dirs) {
                if (i + dir.Length <= input.Length && input.AsSpan(i, dir.Length).Equals(dir.AsSpan(), StringComparison.OrdinalIgnoreCase)) {
                    // The lowercase table entry is added, not the input text, so "3NE" yields
                    // "ne;ne;ne".
                    for (int k = 0; k < count; k++) steps.Add(dir);
                    i += dir.Length;
                    matched = true;
                    break;
                }
            }
            if (!matched) return null;
        }
        // Check we have multiple directions
        if (steps.Count <= 1) return null;
        return string.Join(";", steps);
    }


    /// <summary>Appends a line for #line log; a file that cannot be written is reported.</summary>
    private void AppendLineLog(string path, string text) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // Each call appends one line ended by a bare newline, whatever the platform line
            // ending is.
            File.AppendAllText(path, text + "\n", Encoding.UTF8);
        } catch (Exception ex) {
            Echo($"[Line] Error writing {path}: {ex.Message}");
        }
    }

    private void ExecLine(ScriptCommand cmd) {
        if (cmd.Args.Count < 1) {
            Warn(cmd, "requires {gag|strip|quiet|oneshot|multishot|log|substitute|capture|ignore|verbatim|benchmark|sub}");
            return;
        }
        string opt = SubstituteAll(cmd.Args[0]).ToLowerInvariant();
        switch (opt) {
            case "gag":
                // The gag count only grows or shrinks here. No argument or a non-numeric argument
                // adds one, "+n" adds n, "-n" subtracts n without going below zero, and a plain n
                // adds n, not sets it. A count of 2 with "-5" gives 0; with "3" it gives 5.
                if (cmd.Args.Count < 2) { _gagLineCount++; break; }
                var gagArg = SubstituteAll(cmd.Args[1]).Trim();
                if (gagArg.StartsWith('+') && int.TryParse(gagArg[1..], out var gadd)) { _gagLineCount += gadd; break; }
                if (gagArg.StartsWith('-') && int.TryParse(gagArg[1..], out var gmin)) { _gagLineCount = Math.Max(0, _gagLineCount - gmin); break; }
                if (int.TryParse(gagArg, out var gset)) { _gagLineCount += Math.Max(0, gset); break; }
                _gagLineCount++;
                break;
            case "strip":
                _stripNextLine = true;
                break;
            case "quiet":
                if (cmd.Args.Count > 1) {
                    _quietDepth++;
                    // The depth counter nests, so quiet calls inside quiet calls stack. The
                    // finally restores the depth even when the inner command throws.
                    try { Execute(SubstituteAll(cmd.Args[1])); } finally { _quietDepth--; }
                }
                break;
            case "oneshot":
                _oneshotActive = 1;
                break;
            case "multishot":
                // A missing or unparsable count gives 1. A parsed value is used as it is,
                // including 0 or a negative number.
                _oneshotActive = cmd.Args.Count > 1 && int.TryParse(SubstituteAll(cmd.Args[1]), out var mnum) ? mnum : 1;
                break;
            case "log":
                // With both a path and text the text is written now; otherwise only the next line
                // is marked for logging.
                if (cmd.Args.Count >= 3) {
                    string path = ResolvePath(SubstituteAll(cmd.Args[1]));
                    string text = SubstituteAll(cmd.Args[2]);
                    AppendLineLog(path, text);
                } else {
                    // The next line goes to the file given, or to the session log without one.
                    _logNextLine = cmd.Args.Count > 1 ? ResolvePath(SubstituteAll(cmd.Args[1])) : "";
                }
                break;
            case "verbose":
                if (cmd.Args.Count > 1) Execute(SubstituteAll(cmd.Args[1]));
                break;
            case "substitute":
                if (cmd.Args.Count > 1) _substituteNextLine = SubstituteAll(cmd.Args[1]);
                break;
            case "capture":
                {
                    if (cmd.Args.Count < 3) {
                        Warn(cmd, "#line capture requires {variable} {command}");
                        return;
                    }
                    // Unlike the list commands, the variable name is substituted here as well as
                    // the command.
                    string varName = SubstituteAll(cmd.Args[1]);
                    string innerCmd = SubstituteAll(cmd.Args[2]);
                    var captureBuf = new StringBuilder();
                    // The buffer is pushed before the inner command and popped in finally, so an
                    // exception inside cannot leave it on the stack to collect later output.
                    _captureStack.Push(captureBuf);
                    try { Execute(innerCmd); }
                    finally { _captureStack.Pop(); }
                    // Trailing newlines, carriage returns and spaces are trimmed, so a single
                    // echoed line is stored without its line break.
                    string captured = captureBuf.ToString().TrimEnd('\n', '\r', ' ');
                    Variables.Set(varName, captured, _currentClass);
                    break;
                }
            case "local":
                if (cmd.Args.Count < 2) {
                    Warn(cmd, "#line local requires {command}");
                    return;
                }
                // The new frame compares names case-insensitively. It lives only for this nested
                // Execute and is popped in finally even if that throws.
                _localFrames.Push(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));
                try { Execute(SubstituteAll(cmd.Args[1])); }
                finally { PopLocalFrame(); }
                break;
            case "ignore":
                {
                    if (cmd.Args.Count < 2) {
                        Warn(cmd, "#line ignore requires {command}");
                        return;
                    }
                    // The earlier setting is restored rather than set to true, so an ignore nested
                    // inside another ignore keeps triggers off until the outer one ends.
                    bool old = _triggersEnabled;
                    _triggersEnabled = false;
                    try { Execute(SubstituteAll(cmd.Args[1])); }
                    finally { _triggersEnabled = old; }
                    break;
                }
            case "verbatim":
                if (cmd.Args.Count < 2) {
                    Warn(cmd, "#line verbatim requires {command}");
                    return;
                }
                // The raw argument goes to the connection with no substitution or command parsing.
                SendToMud?.Invoke(cmd.Args[1]);
                break;
            case "benchmark":
                {
                    if (cmd.Args.Count < 2) {
                        Warn(cmd, "#line benchmark requires {command}");
                        return;
                    }
                    string innerCmd = SubstituteAll(cmd.Args[1]);
                    var sw = System.Diagnostics.Stopwatch.StartNew();
                    // If the inner command throws, no timing is echoed.
                    Execute(innerCmd);
                    sw.Stop();
                    Echo($"[benchmark] {innerCmd} — {sw.Elapsed.TotalMilliseconds:F3} ms");
                    break;
                }
            case "sub":
                {
                    // The second argument is treated as flags only when every semicolon-separated
                    // word is a known flag; otherwise it is the command itself.
                    bool hasFlags = cmd.Args.Count > 1 && cmd.Args[1].ToLowerInvariant().Split(';', StringSplitOptions.RemoveEmptyEntries)
                        .All(p => p is "none" or "var" or "alias" or "var_alias" or "all" or "col");
                    int cmdStart = hasFlags ? 2 : 1;
                    if (cmd.Args.Count <= cmdStart) break;
                    string innerCmd = cmd.Args[cmdStart];
                    // Each remaining argument is rewrapped in braces, so flags {var}, command
                    // {say} and argument {hi $x} give "say {hi $x}" before substitution.
                    var innerArgs = cmd.Args.Skip(cmdStart + 1).Select(a => "{" + a + "}");
                    string combined = innerCmd + (innerArgs.Any() ? " " + string.Join(" ", innerArgs) : string.Empty);
                    if (hasFlags) {
                        var flags = cmd.Args[1].ToLowerInvariant().Split(';', StringSplitOptions.RemoveEmptyEntries);
                        // "none" wins over any other flag: the command runs with substitution
                        // suppressed, and the switch is cleared in finally.
                        if (flags.Contains("none")) {
                            _suppressSubstitution = true;
                            try { Execute(combined); }
                            finally { _suppressSubstitution = false; }
                            break;
                        }
                        // Variable substitution happens before alias expansion, so an alias can be
                        // chosen by a substituted value. Without flags the combined command runs
                        // unchanged.
                        if (flags.Any(m => m is "var" or "all" or "var_alias")) {
                            combined = SubstituteAll(combined);
                        }
                        if (flags.Any(m => m is "alias" or "all" or "var_alias") && Aliases.TryExpand(combined, out var alExp)) {
                            combined = alExp;
                        }
                    }
                    Execute(combined);
                    break;
                }
            case "debug":
            case "background":
                if (cmd.Args.Count > 1) Execute(SubstituteAll(cmd.Args[1]));
                break;
            case "convert":
            case "msdp":
                if (cmd.Args.Count > 1) Execute(SubstituteAll(cmd.Args[1]));
                break;
            case "json":
                // With three arguments the third is run as the command; with two, the second is.
                if (cmd.Args.Count > 2) Execute(SubstituteAll(cmd.Args[2]));
                else if (cmd.Args.Count > 1) Execute(SubstituteAll(cmd.Args[1]));
                break;
            case "logmode":
                {
                    // An optional mode word of html, plain, raw or stamp is skipped, and the
                    // argument after it is run as the command.
                    int cmdIdx = (cmd.Args.Count > 1 && cmd.Args[1].ToLowerInvariant() is "html" or "plain" or "raw" or "stamp")
                                 ? 2 : 1;
                    if (cmd.Args.Count > cmdIdx) Execute(SubstituteAll(cmd.Args[cmdIdx]));
                    break;
                }
            case "logverbatim":
                // Nothing is written when no log writer is open.
                if (cmd.Args.Count > 1 && _logWriter != null)
                    _logWriter.WriteLine(SubstituteAll(cmd.Args[1]));
                break;
            default:
                Warn(cmd, "unknown #line option: " + opt);
                break;
        }
    }

    /// <summary>
    /// Empty entries are dropped, so "a;;b" parses to two items and "" to none. An item cannot
    /// contain a semicolon, because it would split on the next parse.
    /// </summary>
    private static List<string> ListParse(string val) => val.Split(';', StringSplitOptions.RemoveEmptyEntries).ToList();
    private static string ListJoin(IEnumerable<string> items) => string.Join(";", items);

    private void ExecListCreate(ScriptCommand cmd) {
        // The variable name is used as given, while the value is substituted.
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {variable}"); return; }
        string val = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]) : string.Empty;
        Variables.Set(cmd.Args[0], val, _currentClass);
    }

    private void ExecListDelete(ScriptCommand cmd) {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {variable}"); return; }
        Variables.Unset(cmd.Args[0]);
    }

    private void ExecListAdd(ScriptCommand cmd) {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {variable} {item}"); return; }
        string name = cmd.Args[0];
        string item = SubstituteAll(cmd.Args[1]);
        // A missing variable counts as an empty list, so adding to it creates a one-item list.
        var items = ListParse(Variables.Get(name) ?? string.Empty);
        items.Add(item);
        Variables.Set(name, ListJoin(items), _currentClass);
    }

    private void ExecListRemove(ScriptCommand cmd) {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {variable} {item}"); return; }
        string name = cmd.Args[0];
        string item = SubstituteAll(cmd.Args[1]);
        var items = ListParse(Variables.Get(name) ?? string.Empty);
        // A number from 1 to the item count removes by 1-based position. Any other text, including
        // an out-of-range number, removes the first exactly equal item, compared case-sensitively.
        // For [a,b], "3" removes the item "3" if there is one, else nothing.
        if (int.TryParse(item, out int idx) && idx >= 1 && idx <= items.Count) {
            items.RemoveAt(idx - 1);
        } else {
            items.Remove(item);
        }
        Variables.Set(name, ListJoin(items), _currentClass);
    }

    private void ExecListGet(ScriptCommand cmd) {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {list} {index} {result}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        string idxStr = SubstituteAll(cmd.Args[1]);
        string result = string.Empty;
        // An index that is non-numeric or out of range stores an empty result instead of failing.
        if (int.TryParse(idxStr, out int idx) && idx >= 1 && idx <= items.Count) {
            result = items[idx - 1];
        }
        Variables.Set(cmd.Args[2], result, _currentClass);
    }

    private void ExecListSize(ScriptCommand cmd) {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {list} {result}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        Variables.Set(cmd.Args[1], items.Count.ToString(), _currentClass);
    }

    private void ExecListSet(ScriptCommand cmd) {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {list} {index} {value}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        string value = SubstituteAll(cmd.Args[2]);
        // An out-of-range index leaves the items unchanged. The list is still written back, which
        // drops any empty entries it held.
        if (int.TryParse(SubstituteAll(cmd.Args[1]), out int idx) && idx >= 1 && idx <= items.Count) {
            items[idx - 1] = value;
        }
        Variables.Set(cmd.Args[0], ListJoin(items), _currentClass);
    }

    private void ExecListCopy(ScriptCommand cmd) {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {src} {dst}"); return; }
        string val = Variables.Get(cmd.Args[0]) ?? string.Empty;
        Variables.Set(cmd.Args[1], val, _currentClass);
    }

    private void ExecListInsert(ScriptCommand cmd) {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {list} {index} {value}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        string value = SubstituteAll(cmd.Args[2]);
        if (int.TryParse(SubstituteAll(cmd.Args[1]), out int idx)) {
            // The position is clamped into the list, so 0 or less inserts at the front and
            // anything past the end appends: for [a,b], index 5 clamps to 2 and appends. A
            // non-numeric index inserts nothing.
            idx = Math.Clamp(idx - 1, 0, items.Count);
            items.Insert(idx, value);
        }
        Variables.Set(cmd.Args[0], ListJoin(items), _currentClass);
    }

    private void ExecListFind(ScriptCommand cmd) {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {list} {item} {result}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        string item = SubstituteAll(cmd.Args[1]);
        // The match is case-insensitive. FindIndex gives -1 when nothing matches, so the stored
        // result is the 1-based position or 0 when the item is absent.
        int idx = items.FindIndex(s => string.Equals(s, item, StringComparison.OrdinalIgnoreCase)) + 1;
        Variables.Set(cmd.Args[2], idx.ToString(), _currentClass);
    }

    private void ExecListSort(ScriptCommand cmd) {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {list}"); return; }
        var items = ListParse(Variables.Get(cmd.Args[0]) ?? string.Empty);
        string mode = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]).ToLowerInvariant() : "alpha";
        string order = cmd.Args.Count > 2 ? SubstituteAll(cmd.Args[2]).ToLowerInvariant() : "asc";
        bool desc = order == "desc";
        if (mode == "numeric") {
            items.Sort((a, b) => {
                // Values that do not parse as numbers sort as 0.
                double.TryParse(a, out double ad);
                double.TryParse(b, out double bd);
                // Any order other than "desc" is ascending, and any mode other than "numeric"
                // sorts alphabetically, ignoring case.
                return desc ? bd.CompareTo(ad) : ad.CompareTo(bd);
            });
        } else {
            items.Sort((a, b) => desc
                ? string.Compare(b, a, StringComparison.OrdinalIgnoreCase)
                : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));
        }
        Variables.Set(cmd.Args[0], ListJoin(items), _currentClass);
    }
}
