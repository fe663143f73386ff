using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;

namespace brimeVel.Client.Core;

public sealed partial class ScriptInterpreter
{
    // ── Substitution ──────────────────────────────────────────────────

    private string SubstituteAll(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        // External suppression — called from alias/trigger body execution.
        // The raw text intentionally contains substituted values; re-substituting
        // would cause double-expansion.
        if (_suppressSubstitution) return text;

        // Protect escaped characters before variable/function interpolation;
        // restored at end.
        text = ProcessEscapes(text);

        // List count tokens: &[list] and &list[] — must resolve before deref,
        // since &name[...] would otherwise create empty-key writes and swallow &.
        if (text.Contains('&'))
        {
            // The braced form is replaced first so that its inner name is not caught again by the
            // bare form.
            text = ListCountBraceRx.Replace(text, m =>
            {
                string val = Variables.Substitute(m.Groups["name"].Value);
                return AmpersandCount(val, m.Groups["tail"].Value == "[]");
            });
            text = ListCountBareRx.Replace(text, m =>
            {
                string val = Variables.Substitute(m.Groups["name"].Value);
                return AmpersandCount(val, m.Groups["tail"].Value == "[]");
            });
        }

        // Keyed-deref all entries: @var[*] / @list[*] → list items, or else
        // associative key names, each wrapped in braces as {k1}{k2}.
        if (text.Contains('*'))
            text = DerefAllKeysRx.Replace(text, m =>
            {
                string baseName = m.Groups["base"].Value;
                // A numbered list takes precedence. Associative keys are used only when the list
                // count is 0.
                int n = TtListCount(baseName);
                if (n > 0)
                {
                    var sb2 = new System.Text.StringBuilder();
                    for (int i = 1; i <= n; i++)
                        sb2.Append('{').Append(Variables.Get(baseName + $"[{i}]") ?? string.Empty).Append('}');
                    return sb2.ToString();
                }
                var keys = AssocKeys(baseName);
                var sb = new System.Text.StringBuilder();
                foreach (var k in keys) sb.Append('{').Append(k).Append('}');
                return sb.Length > 0 ? sb.ToString() : string.Empty;
            });

        // Keyed dereference: @name[index]; a signed numeric index is
        // normalised to its plain integer form.
        if (text.Contains('['))
            text = DerefRx.Replace(text, m =>
            {
                string arrName = m.Groups["name"].Value;
                string expr = m.Groups["expr"].Value;
                // A signed index such as "+3" becomes "3", so it reads the same entry as the
                // unsigned form. "-2" stays "-2". Text that does not parse is left as it was.
                string idx = expr.StartsWith('+') || expr.StartsWith('-')
                             ? (int.TryParse(expr, out int npv) ? npv.ToString() : expr)
                             : expr;
                return Variables.Get(arrName + "[" + idx + "]") ?? string.Empty;
            });

        // Plain variable substitution runs after the keyed forms, so @name[...] is consumed whole
        // rather than having its @name part expanded by itself.
        text = Variables.Substitute(text);

        // %1–%9, %0, %* inside a function body bind to the current call's
        // arguments. Innermost frame first — nested function calls complete
        // (and pop) before we get back here.
        if (_callStack.TryPeek(out var callFrame))
            text = SubstituteCallArgs(text, callFrame);

        // Inline function calls: @name{arg1;arg2;...} → substituted result.
        text = SubstituteFunctionCalls(text);
        // Restore protected characters (after all substitution passes).
        text = RestoreEscapes(text);
        return text;
    }

    /// <summary>
    /// Replace %1–%9 (and %0 / %* = full arg string) in a function body with
    /// the current call's argument frame.
    /// </summary>
    private static string SubstituteCallArgs(string text, string[] frame)
    {
        var sb = new System.Text.StringBuilder(text.Length + 32);
        int i = 0;
        while (i < text.Length)
        {
            // A % at the very end of the text, or one followed by any other character, is copied
            // through unchanged.
            if (text[i] == '%' && i + 1 < text.Length)
            {
                char nx = text[i + 1];
                if (nx == '%')
                {
                    // %% is a deliberate escape → emit one literal % and advance past both.
                    sb.Append('%');
                    i += 2;
                    continue;
                }
                if (nx == '0' || nx == '*')
                {
                    sb.Append(frame[0]);
                    i += 2;
                    continue;
                }
                if (nx >= '1' && nx <= '9')
                {
                    // frame always has 10 entries, so any digit 1–9 is a valid index.
                    sb.Append(frame[nx - '0']);
                    i += 2;
                    continue;
                }
            }
            sb.Append(text[i++]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Walk the text for @name{args} tokens; for each one found, evaluate the
    /// call and splice in the return value. Arguments are extracted with
    /// brace balancing, so they may contain nested {}.
    /// </summary>
    private string SubstituteFunctionCalls(string text)
    {
        if (!text.Contains('@')) return text;

        // Walk the matches manually (a MatchEvaluator can't handle nested { }).
        var sb = new System.Text.StringBuilder();
        int searchFrom = 0;
        foreach (Match m in FuncCallRx.Matches(text))
        {
            // Matches that begin inside a call body already handled belong to that outer call's
            // raw arguments and are skipped, not evaluated twice.
            if (m.Index < searchFrom) continue; // already consumed by a nested match

            sb.Append(text, searchFrom, m.Index - searchFrom);

            string funcName  = m.Groups["name"].Value;
            int    bodyStart = m.Index + m.Length; // char after the opening {
            // The opening brace is the last character of the regex match, so the search for its
            // partner starts there with depth 0.
            int    closePos  = FindMatchingBrace(text, bodyStart - 1);

            if (closePos < 0)
            {
                // Unmatched brace — emit as-is
                sb.Append(m.Value);
                searchFrom = m.Index + m.Length;
                continue;
            }

            string rawArgs = text[bodyStart..closePos];

            // Raw args are passed unsubstituted; CallFunction splits them by
            // top-level ';' and binds them to %1–%9.
            string result = CallFunction(funcName, rawArgs);
            sb.Append(result);
            searchFrom = closePos + 1;
        }
        sb.Append(text, searchFrom, text.Length - searchFrom);
        return sb.ToString();
    }

    private static int FindMatchingBrace(string text, int openIndex)
    {
        int depth = 0;
        for (int i = openIndex; i < text.Length; i++)
        {
            // Braces are counted without any escape handling, so an unbalanced literal brace
            // inside the arguments shifts the match or leaves it unmatched.
            if (text[i] == '{') depth++;
            else if (text[i] == '}') { depth--; if (depth == 0) return i; }
        }
        return -1; // unmatched
    }

    // ── #alias / #unalias ─────────────────────────────────────────────

    private void ExecAlias(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            var aliases = Aliases.GetAll();
            if (aliases.Count == 0) { Echo("[Alias] No aliases defined."); return; }
            foreach (var a in aliases)
                Echo($"  #alias {{{a.Name}}} {{{a.Body}}}");
            return;
        }

        string name = SubstituteAll(cmd.Args[0]);
        string body = cmd.Args.Count > 1 ? cmd.Args[1] : string.Empty;
        Aliases.Define(name, body, _currentClass, _currentSourceFile, sourceEngine: "TinTin");
    }

    private void ExecUnalias(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {name}"); return; }
        Aliases.Remove(SubstituteAll(cmd.Args[0]));
    }

    // ── #action / #gag ────────────────────────────────────────────────

    private void ExecTrigger(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            var actions = Triggers.GetAll();
            if (actions.Count == 0) { Echo("[Action] No actions defined."); return; }
            foreach (var a in actions)
                Echo($"  #action {{{a.PatternSource}}} {{{a.Action}}} @ {{{a.Priority}}}");
            return;
        }
        if (cmd.Args.Count == 1)
        {
            string query = cmd.Args[0];
            var matches = Triggers.GetAll()
                .Where(t => !t.IsGag && TinTinWildMatch(query, t.PatternSource))
                .ToList();
            if (matches.Count == 0) { Echo($"[Action] No matches found for {{{query}}}."); return; }
            foreach (var a in matches)
                Echo($"  #action {{{a.PatternSource}}} {{{a.Action}}} @ {{{a.Priority}}}");
            return;
        }

        double priority = 5.0;
        // The priority defaults to 5.0 when the third argument is missing or is not a number.
        if (cmd.Args.Count >= 3 &&
            double.TryParse(cmd.Args[2], System.Globalization.NumberStyles.Any,
                            System.Globalization.CultureInfo.InvariantCulture, out double p))
            priority = p;

        string ttPattern = cmd.Args[0];
        Regex rx = TtPatternToRegex(ttPattern);
        // Redefining a trigger with the same pattern, compared case-insensitively, replaces it;
        // gags with that pattern are left alone.
        Triggers.RemoveAll(t => !t.IsGag && string.Equals(t.PatternSource, ttPattern, StringComparison.OrdinalIgnoreCase));
        Triggers.Add(ttPattern, rx, cmd.Args[1], isGag: false, priority, _currentClass, _currentSourceFile, engine: "TinTin");
    }

    private void ExecGag(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            var gags = Triggers.GetAll().Where(t => t.IsGag).ToList();
            if (gags.Count == 0) { Echo("[Gag] No gags defined."); return; }
            foreach (var g in gags)
                Echo($"  #gag {{{g.PatternSource}}}");
            return;
        }

        string gagPattern = cmd.Args[0];
        Regex rx = TtPatternToRegex(gagPattern);
        Triggers.RemoveAll(t => t.IsGag && string.Equals(t.PatternSource, gagPattern, StringComparison.OrdinalIgnoreCase));
        Triggers.Add(gagPattern, rx, action: string.Empty,
                     isGag: true, priority: 5.0, _currentClass, _currentSourceFile, engine: "TinTin");
    }

    private void ExecUntrigger(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {id-or-pattern}"); return; }
        Triggers.Remove(cmd.Args[0]);
    }

    // ── #function / #unfunction ───────────────────────────────────────

    private void ExecFunction(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name} {body}"); return; }
        string name = SubstituteAll(cmd.Args[0]);
        _functions[name] = (cmd.Args[1], _currentClass);
        _log.LogDebug("Function defined: {Name}  class={Class}", name, _currentClass ?? "(none)");
    }

    private void ExecUnfunction(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {name}"); return; }
        _functions.Remove(SubstituteAll(cmd.Args[0]));
    }

    private void ExecReturn(ScriptCommand cmd)
    {
        if (_functionDepth == 0)
            Warn(cmd, "#return outside a function — halting current script block");

        _returnValue = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]) : string.Empty;
        _signal = FlowSignal.Return;
    }

    /// <summary>
    /// Call a #function by name with the given raw argument string.
    /// Args are split by top-level ';' without pre-substituting the whole
    /// string, so @func{&{items}[*]} (keyed-deref list) reaches the function
    /// body unsubstituted and SubstituteCallArgs can expand %1 over the raw list.
    /// </summary>
    private string CallFunction(string name, string argString)
    {
        if (!_functions.TryGetValue(name, out var entry))
        {
            _log.LogWarning("Function not defined: {Name}", name);
            return string.Empty;
        }

        string body = entry.Body;

        // Split raw arg string into individual args by top-level ';' only.
        // Braces keep nested {} intact (e.g. {&{list}[*]} stays as one segment).
        // No early SubstituteAll — each arg stays raw here and is only substituted
        // when SubstituteCallArgs fires on the function body (%1–%9 bind to these).
        var rawArgs = SplitFuncArgs(argString);

        // Slot 0 holds the whole raw argument string and slots 1–9 hold the split arguments.
        // Missing arguments become empty, and arguments past the ninth are dropped. Example: "a;b"
        // gives ["a;b","a","b","","",…].
        var frame = new string[10];
        frame[0] = argString; // %0 / %* = raw full arg string at call time
        for (int i = 0; i < 9; i++)
            frame[i + 1] = i < rawArgs.Count ? rawArgs[i] : string.Empty;

        // Push call frame
        _callStack.Push(frame);
        _localFrames.Push(new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase));

        // Save outer return state and execute
        var savedSignal      = _signal;
        var savedReturnValue = _returnValue;
        _signal      = FlowSignal.None;
        _returnValue = string.Empty;

        _functionDepth++;
        // The finally block pops both frames even if the body throws, so the _callStack and
        // _localFrames depths stay equal to _functionDepth.
        try   { Execute(body); }
        finally
        {
            _functionDepth--;
            PopLocalFrame();
            _callStack.Pop();
        }

        string result = _returnValue;

        // Restore outer signal state
        _signal      = _signal == FlowSignal.Return ? FlowSignal.None : _signal;
        _returnValue = savedReturnValue;
        if (_signal == FlowSignal.None)
            _signal = savedSignal == FlowSignal.Return ? FlowSignal.None : savedSignal;

        return result;
    }

    // ── #delay ────────────────────────────────────────────────────────

    private void ExecDelay(ScriptCommand cmd)
    {
        // #delay {label} {seconds} {script}  or  #delay {seconds} {script}
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {seconds} {script}"); return; }

        string id;
        double seconds;
        string body;

        // When there are three arguments, the label form is chosen only if the second one parses
        // as seconds. Otherwise the first argument is tried as seconds and any third argument is
        // ignored.
        if (cmd.Args.Count >= 3 &&
            double.TryParse(SubstituteAll(cmd.Args[1]),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture, out double s1))
        {
            id      = SubstituteAll(cmd.Args[0]);
            seconds = s1;
            body    = cmd.Args[2];
        }
        else if (double.TryParse(SubstituteAll(cmd.Args[0]),
                     System.Globalization.NumberStyles.Any,
                     System.Globalization.CultureInfo.InvariantCulture, out double s2))
        {
            id      = $"_delay_{Guid.NewGuid():N}";
            seconds = s2;
            body    = cmd.Args[1];
        }
        else
        {
            Warn(cmd, "seconds must be numeric");
            return;
        }

        CreateDelay(id, seconds, body);
    }

    /// <summary>
    /// Programmatic #delay — mirrors <see cref="CreateTicker"/> so client code
    /// can schedule a script without re-implementing the delay registry.
    /// Returns the delay id.
    /// </summary>
    public string CreateDelay(string? id, double seconds, string body, string engine = "TinTin")
    {
        id ??= $"_delay_{Guid.NewGuid():N}";
        // Reusing an id cancels the pending delay before the new one is registered, so only the
        // latest body fires.
        if (_delays.TryGetValue(id, out var existing)) existing.Cancel();

        var cts = new CancellationTokenSource();
        _delays[id] = cts;
        _delayData[id] = (body, DateTime.Now.AddSeconds(seconds), _currentClass, engine);

        Task.Delay(TimeSpan.FromSeconds(seconds), cts.Token).ContinueWith(t =>
        {
            // A delay whose wait was cancelled exits here without touching the registries, because
            // the id may already belong to a replacement.
            if (t.IsCanceled) return;
            _delays.Remove(id!);
            _delayData.Remove(id!);
            // This runs on a thread-pool thread, not on the thread that scheduled the delay.
            ExecuteEngineScript(body, Triggers, Variables, engine);
            DelaysChanged?.Invoke();
        }, TaskContinuationOptions.None);

        DelaysChanged?.Invoke();
        return id;
    }

    private void ExecUndelay(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {id}"); return; }
        ExecUndelay(SubstituteAll(cmd.Args[0]));
    }

    public bool ExecUndelay(string id)
    {
        if (_delays.TryGetValue(id, out var cts))
        {
            cts.Cancel();
            _delays.Remove(id);
            _delayData.Remove(id);
            DelaysChanged?.Invoke();
            return true;
        }
        return false;
    }

    // ── #ticker ───────────────────────────────────────────────────────

    public IReadOnlyList<TickerDefinition> GetTickers() =>
        _tickerData.Select(kv => new TickerDefinition(kv.Key, kv.Value.Body, kv.Value.Seconds, kv.Value.ClassName, kv.Value.Engine, kv.Value.Enabled))
                   .OrderBy(t => t.Name, StringComparer.OrdinalIgnoreCase).ToList();

    public IReadOnlyList<DelayDefinition> GetDelays() =>
        _delayData.Select(kv => new DelayDefinition(kv.Key, kv.Value.Body, Math.Max(0, (kv.Value.FireAt - DateTime.Now).TotalSeconds), kv.Value.Class, kv.Value.Engine))
                  .OrderBy(d => d.SecondsRemaining).ToList();

    private void ExecTicker(ScriptCommand cmd)
    {
        // #ticker {name} {script} {seconds}
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {name} {script} {seconds}"); return; }

        string name    = SubstituteAll(cmd.Args[0]);
        string body    = cmd.Args[1];
        string secsStr = SubstituteAll(cmd.Args[2]);

        if (!double.TryParse(secsStr, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out double secs) || secs <= 0)
        { Warn(cmd, "seconds must be a positive number"); return; }

        CreateTicker(name, body, secs);
    }

    /// <summary>
    /// Programmatic #ticker — runs <paramref name="body"/> every
    /// <paramref name="seconds"/> seconds under <paramref name="name"/>,
    /// replacing any ticker with the same name, in <paramref name="className"/> or else the current class.
    /// </summary>
    public void CreateTicker(string name, string body, double seconds, string engine = "TinTin", string? className = null)
    {
        ExecUnticker(name); // replace any ticker with the same name
        // Fractions of a millisecond are truncated. A zero or negative value reaches the timer
        // unchanged when called from code, because only ExecTicker checks that seconds is
        // positive.
        int ms = (int)(seconds * 1000);
        var timer = new System.Threading.Timer(_ =>
        {
            // Pausing a ticker only skips the body; the timer keeps firing.
            if (_tickerData.TryGetValue(name, out var current) && !current.Enabled) return;
            ExecuteEngineScript(body, Triggers, Variables, engine);
        }, null, ms, ms);
        _tickers[name] = timer;
        _tickerData[name] = (body, seconds, className ?? _currentClass, engine, true);
        TickersChanged?.Invoke();
    }

    public bool SetTickerEnabled(string name, bool enabled)
    {
        if (!_tickerData.TryGetValue(name, out var data)) return false;
        _tickerData[name] = (data.Body, data.Seconds, data.ClassName, data.Engine, enabled);
        TickersChanged?.Invoke();
        return true;
    }

    public bool RemoveTicker(string name)
    {
        if (!_tickers.ContainsKey(name)) return false;
        ExecUnticker(name);
        return true;
    }

    private void ExecUnticker(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {name}"); return; }
        ExecUnticker(SubstituteAll(cmd.Args[0]));
    }

    private void ExecUnticker(string name)
    {
        if (_tickers.TryGetValue(name, out var timer))
        {
            timer.Dispose();
            _tickers.Remove(name);
            _tickerData.Remove(name);
            TickersChanged?.Invoke();
        }
    }

    // ── #highlight / #unhighlight ─────────────────────────────────────

    private void ExecHighlight(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            if (_highlights.Count == 0) { Echo("[Highlight] No highlights defined."); return; }
            foreach (var h in _highlights)
                Echo($"  #highlight {{{h.Src}}} {{{AnsiColorName(h.Ansi)}}}");
            return;
        }
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {pattern} {color}"); return; }

        string src      = cmd.Args[0];
        string ansi     = AnsiForColor(SubstituteAll(cmd.Args[1]));
        Regex  rx       = TtPatternToRegex(src);
        // Replacing a highlight compares patterns case-sensitively, but #unhighlight compares them
        // case-insensitively.
        _highlights.RemoveAll(h => h.Src == src);
        _highlights.Add(new HighlightEntry(src, rx, ansi, _currentClass));
    }

    private void ExecUnhighlight(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {pattern}"); return; }
        string src = SubstituteAll(cmd.Args[0]);
        _highlights.RemoveAll(h => string.Equals(h.Src, src, StringComparison.OrdinalIgnoreCase));
    }

    // ── #substitute / #unsubstitute ───────────────────────────────────

    private void ExecSubstitute(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            if (_substitutes.Count == 0) { Echo("[Substitute] No substitutes defined."); return; }
            foreach (var s in _substitutes)
                Echo($"  #substitute {{{s.Src}}} {{{s.Replacement}}}");
            return;
        }
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {pattern} {replacement}"); return; }

        string src         = cmd.Args[0];
        string replacement = cmd.Args[1];
        Regex  rx          = TtPatternToRegex(src);
        _substitutes.RemoveAll(s => s.Src == src);
        _substitutes.Add(new SubstEntry(src, rx, replacement, _currentClass)); // %0, %1, %2...
    }

    private void ExecUnsubstitute(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {pattern}"); return; }
        string src = SubstituteAll(cmd.Args[0]);
        _substitutes.RemoveAll(s => string.Equals(s.Src, src, StringComparison.OrdinalIgnoreCase));
    }

    // ── #macro / #unmacro ─────────────────────────────────────────────

    private void ExecMacro(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            if (_macros.Count == 0) { Echo("[Macro] No macros defined."); return; }
            foreach (var kv in _macros)
                Echo($"  #macro {{{kv.Key}}} {{{kv.Value.Body}}}");
            return;
        }
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {key} {script}"); return; }

        // #macro accepts either a raw escape sequence (what the client sends
        // for a key press) or a friendly ##keyname (typed by the user) —
        // normalise both to the canonical ##keyname so lookup in ExecuteMacro
        // only ever needs one form.
        string key = SubstituteAll(cmd.Args[0]);
        // Both raw escape sequences and ##names end up under one key, so #unmacro must normalise
        // its key the same way.
        string canonical = brimeVel.Client.UI.MacroKeys.EscapeSequenceToKeyName(key) ?? key;
        SetMacro(canonical, cmd.Args[1], "TinTin");
    }

    private void ExecUnmacro(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {key}"); return; }
        string key = SubstituteAll(cmd.Args[0]);
        string canonical = brimeVel.Client.UI.MacroKeys.EscapeSequenceToKeyName(key) ?? key;
        _macros.Remove(canonical);
    }

    // ── Private helpers ───────────────────────────────────────────────

    /// <summary>
    /// Split a function-call argument string by top-level ';' only.
    /// Braces keep nested {} intact (e.g. {&{list}[*]} is one segment).
    /// No escape processing here — raw args are stored directly in call frames
    /// so SubstituteCallArgs can expand %N over them before any evaluation.
    /// </summary>
    private static List<string> SplitFuncArgs(string text)
    {
        var segments = new List<string>();
        int depth = 0, start = 0;
        for (int i = 0; i < text.Length; i++)
        {
            // Depth is not clamped, so a stray '}' makes it negative, and later top-level ';'
            // characters then no longer split.
            if      (text[i] == '{') depth++;
            else if (text[i] == '}') depth--;
            else if (depth == 0 && text[i] == ';')
            {
                segments.Add(text[start..i]);
                start = i + 1;
            }
        }
        // The final segment is always added, so an empty string yields one empty argument and a
        // trailing ';' yields a trailing empty one.
        segments.Add(text[start..]);
        return segments;
    }

    /// <summary>
    /// Apply every <c>#substitute</c> rule to a plain-text line before it is
    /// displayed. Returns <c>null</c> when a rule's replacement is empty — an
    /// empty substitute destroys the whole line.
    /// </summary>
    private string? ApplySubstitutes(string line, string plain)
    {
        foreach (var entry in _substitutes)
        {
            Match m = entry.Re.Match(plain);
            if (!m.Success) continue;
            // An empty replacement stops all further rules and tells the caller to drop the line.
            if (string.IsNullOrEmpty(entry.Replacement)) return null;

            // Expand variables and function calls in the rule's own text first,
            // then replace %0 with the entire line and %1, %2, etc. with the
            // groups, inserted as literal text.
            string lineText = plain;
            string repl = SubstituteAll(entry.Replacement);
            // Only one digit follows %, so %10 is read as group 1 followed by a literal 0. Group
            // numbers beyond what the pattern captured are left in place as written.
            repl = Regex.Replace(repl, "%([0-9])", pm =>
            {
                int g = pm.Groups[1].Value[0] - '0';
                // Matched text goes through LiteralReplacement because the result is later used as
                // a .NET replacement pattern, where a bare $ would be read as a group reference.
                if (g == 0) return LiteralReplacement(lineText);
                if (g < m.Groups.Count) return LiteralReplacement(m.Groups[g].Value);
                return pm.Value;
            });
            // The rule matched the plain copy; the first match in the raw
            // line is replaced, then the plain copy is refreshed.
            line = entry.Re.Replace(line, repl, 1);
            plain = StripAnsi(line);
        }
        return line;
    }

    /// <summary>
    /// Wrap every <c>#highlight</c> match with its color escape. The replace
    /// walks matches last-to-first and maps each end-exclusive plain offset
    /// through the raw string, so ANSI already in the line (and earlier
    /// highlights) never shifts the position of the text being wrapped.
    /// </summary>
    private string ApplyHighlights(string line, string plain)
    {
        foreach (var entry in _highlights)
        {
            var ms = entry.Re.Matches(plain);
            if (ms.Count == 0) continue;
            // Matches are wrapped from last to first because inserting colour codes lengthens the
            // raw string; working backwards leaves the raw positions of earlier matches unchanged.
            for (int i = ms.Count - 1; i >= 0; i--)
            {
                Match m = ms[i];
                int s = MapPlainToRaw(line, m.Index);
                // The end is taken just after the last matched character, so a colour code that
                // starts the next segment stays after the reset below.
                int e = m.Length == 0 ? s : MapPlainToRaw(line, m.Index + m.Length - 1) + 1;
                // Each match is closed with a reset code, so a highlight turns off any colour that
                // was active before it for the rest of the line.
                line = line[..s] + entry.Ansi + line[s..e] + "\x1b[0m" + line[e..];
            }
            // The plain copy is rebuilt after each rule so the next rule matches against the
            // visible text, not against the codes that were just inserted.
            plain = StripAnsi(line);
        }
        return line;
    }

    private static string LiteralReplacement(string value) => value.Replace("$", "$$");

    private static int MapPlainToRaw(string raw, int plainIdx)
    {
        int p = 0, i = 0;
        while (i < raw.Length && p < plainIdx)
        {
            if (raw[i] == '\x1b')
            {
                Match m = AnsiEscRx.Match(raw, i);
                if (m.Success && m.Index == i) { i += m.Length; continue; }
            }
            p++; i++;
        }
        // After counting plainIdx visible characters, also skip any escape sequences that sit
        // right at that point, so an offset lands past preceding colour codes, on the visible
        // character itself. Example: raw "\x1b[31mab", plainIdx 0 maps to 5, not 0.
        while (i < raw.Length && raw[i] == '\x1b')
        {
            Match m = AnsiEscRx.Match(raw, i);
            if (!m.Success || m.Index != i) break;
            i += m.Length;
        }
        return i;
    }
}
