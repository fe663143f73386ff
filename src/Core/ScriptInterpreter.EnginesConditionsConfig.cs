/*
 * Routes script bodies and trigger bodies either to the built-in TinTin executor or to a
 * registered engine looked up by name. It also keeps key macros and writes every item of one class
 * back out as #-command text. It evaluates #if conditions by recursive splitting on top-level
 * operators and applies #config options. The host wires itself in through the events and delegate
 * properties; each is invoked with ?. so an unset one is skipped. BuildClassScript reads the
 * alias, trigger, function, event, ticker, highlight, substitute, variable and button stores, and
 * _engines and _macros are shared by the dispatch and macro methods.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using brimeVel.Client.Mapper;
using Microsoft.Extensions.Logging;

namespace brimeVel.Client.Core;

/// <summary>
/// TinTin++ command parser and executor.
/// </summary>
public sealed partial class ScriptInterpreter
{
    /// <summary>Suppress the current line.</summary>
    public void RequestGagCurrentLine() => _dynamicGagRequested = true;

    /// <summary>Rewrite the current line.</summary>
    public void RequestLineOverride(string newLine) => _dynamicLineOverride = newLine;
    // ── User-defined state ────────────────────────────────────────────────
    /// <summary>Per-class scoped user variables.</summary>
    public VariableScope Variables { get; }

    public AliasManager Aliases { get; }

    public TriggerEngine Triggers { get; }

    public IReadOnlyList<LoadedScript> LoadedScripts => _loadedScripts.AsReadOnly();

    public event Action? TickersChanged;
    /// <summary>Raised when #button buttons are added or removed.</summary>
    public event Action? ButtonsChanged;
    public event Action? DelaysChanged;

    /// <summary>Invokes a callback on the UI thread.</summary>
    public Action<Action>? UiPost { get; set; }

    public SoundPlayerService? Sounds { get; set; }

    /// <summary>Register an additional script engine.</summary>
    public void RegisterEngine(IScriptEngine engine) => _engines[engine.Name] = engine;

    public void EngineEcho(string text) => Echo(text);

    public void EngineSend(string text) => SendToMud?.Invoke(text);
    public void EngineSendGmcp(string package, string json) => SendGmcp?.Invoke(package, json);
    /// <summary>Tell the active session to disconnect.</summary>
    public event Action? RequestDisconnect;
    public void EngineRequestDisconnect() => RequestDisconnect?.Invoke();
    /// <summary>
    /// Every registered engine receives the link id, in dictionary order; the TinTin executor is
    /// not told.
    /// </summary>
    public void EngineInvokeLink(string linkId) { foreach (var e in _engines.Values) e.OnLinkClicked(linkId); }

    /// <summary>
    /// Runs a macro or script body in the named engine; the engine name decides the route, and the
    /// body is passed unchanged.
    /// </summary>
    private void Dispatch(string body, string engine)
    {
        // Compared case-insensitively before the dictionary lookup, so "tintin" or "TINTIN" never
        // reaches _engines even if an engine of that name was registered.
        if (string.Equals(engine, "TinTin", StringComparison.OrdinalIgnoreCase))
        {
            Execute(body);
            return;
        }
        if (_engines.TryGetValue(engine, out var scriptEngine))
        {
            scriptEngine.Execute(body);
            return;
        }
        // An unknown engine is not an error: the body is logged and then run as TinTin text, so a
        // typo in an engine name still executes the body.
        _log.LogWarning("Unknown script engine '{Engine}' — falling back to TinTin", engine);
        Execute(body);
    }

    /// <summary>
    /// Like Dispatch, but other engines also get the trigger id, regex captures, the matched line
    /// and the prompt flag; the TinTin path receives only the body and drops those values.
    /// </summary>
    private void DispatchTrigger(string triggerId, string body, string engine, string[] captures, string line, bool isPrompt = false)
    {
        if (string.Equals(engine, "TinTin", StringComparison.OrdinalIgnoreCase))
        {
            Execute(body);
            return;
        }
        if (_engines.TryGetValue(engine, out var scriptEngine))
        {
            scriptEngine.ExecuteTrigger(triggerId, body, captures, line, isPrompt);
            return;
        }
        _log.LogWarning("Unknown script engine '{Engine}' — falling back to TinTin", engine);
        Execute(body);
    }

    public event Action? MapUpdated;
    public MapModel? ActiveMap { get; set; }

    /// <summary>Handler args: (zone, info).</summary>
    public event Action<string, string>? SplitZoneUpdated;

    public event Action<string>? SendToMud;
    public event Action<string, string>? SendGmcp;
    public event Action<string>? EchoToOutput;

    // ── Session info provider ─────────────────────────────────────────────
    /// <summary>Returns a formatted string describing all open sessions.</summary>
    public Func<string>? SessionInfoProvider { get; set; }

    public Func<IReadOnlyList<string>>? ListOpenSessions { get; set; }

    public Func<string, bool>? RequestSwitchSession { get; set; }

    public Action<string, string, int>? RequestNewSession { get; set; }

    public bool VerboseMode { get; set; }

    public bool RepeatEnterEnabled { get; set; }

    public Action<bool>? CommandEchoChangedByScript { get; set; }

    /// <summary>
    /// '\0' stands for no verbatim character, as set by #config verbatimchar with an empty value.
    /// </summary>
    public char VerbatimChar { get; set; }

    public Func<int, IEnumerable<string>>? GetScrollback { get; set; }

    public Action? ClearScrollback { get; set; }

    // ── Macros ────────────────────────────────────────────────────────────

    public IReadOnlyList<MacroDefinition> GetMacros() =>
        _macros.Select(kv => new MacroDefinition(kv.Key, kv.Value.Body, kv.Value.Engine, kv.Value.Enabled))
               .OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase)
               .ToList();

    /// <summary>
    /// Replaces any existing entry for the key and always stores it enabled, so redefining a
    /// disabled macro turns it back on.
    /// </summary>
    public void SetMacro(string key, string body, string engine = "TinTin") =>
        _macros[key] = (body, engine, true);

    public bool RemoveMacro(string key) => _macros.Remove(key);

    /// <summary>
    /// Keeps the stored body and engine and changes only the flag; returns false without adding
    /// anything when the key is unknown.
    /// </summary>
    public bool SetMacroEnabled(string key, bool enabled)
    {
        if (!_macros.TryGetValue(key, out var macro)) return false;
        _macros[key] = (macro.Body, macro.Engine, enabled);
        return true;
    }

    /// <summary>
    /// False means the key is missing or disabled; true only means the body was handed to Dispatch.
    /// </summary>
    public bool FireMacro(string key)
    {
        if (!_macros.TryGetValue(key, out var macro) || !macro.Enabled) return false;
        Dispatch(macro.Body, macro.Engine);
        return true;
    }

    /// <summary>
    /// Errors from building the text, creating the folder or writing the file are echoed to the
    /// output instead of being thrown, and the message names the resolved path.
    /// </summary>
    private void ExecClassWrite(string className, string filename)
    {
        var path = ResolvePath(filename);
        try
        {
            var script = BuildClassScript(className);
            // The parent folder is created first so the write does not fail on a missing
            // directory; "." is used when GetDirectoryName returns null.
            Directory.CreateDirectory(Path.GetDirectoryName(path) ?? ".");
            // Encoding.UTF8 writes a byte order mark at the start of the file.
            File.WriteAllText(path, script, System.Text.Encoding.UTF8);
            Echo($"[Class] Wrote class '{className}' to {path}.");
        }
        catch (Exception ex)
        {
            Echo($"[Class] Error writing {path}: {ex.Message}");
        }
    }

    /// <summary>Render one class to TinTin++ #-command text.</summary>
    private string BuildClassScript(string className)
    {
        var sb = new StringBuilder();
        // Each {{{x}}} renders as {x} around the value. The kill and open lines come first and the
        // close line last, and every definition sits between them.
        sb.AppendLine($"#CLASS {{{className}}} {{kill}};");
        sb.AppendLine($"#CLASS {{{className}}} {{open}};");

        // Class names match case-insensitively throughout, and sections are written in a fixed
        // order: aliases, triggers, functions, events, tickers, highlights, substitutes,
        // variables, buttons.
        foreach (var a in Aliases.GetAll().Where(a => string.Equals(a.Class, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#ALIAS {{{a.Name}}} {{{a.Body}}};");

        foreach (var t in Triggers.GetAll().Where(t => string.Equals(t.Class, className, StringComparison.OrdinalIgnoreCase)))
        {
            // A gag trigger is written as #GAG with only its pattern. Any other trigger becomes
            // #ACTION with its priority formatted in the invariant culture, so the decimal
            // separator does not depend on locale.
            if (t.IsGag)
                sb.AppendLine($"#GAG {{{t.PatternSource}}};");
            else
                sb.AppendLine($"#ACTION {{{t.PatternSource}}} {{{t.Action}}} {{{t.Priority.ToString(CultureInfo.InvariantCulture)}}};");
        }

        foreach (var kv in _functions.Where(kv => string.Equals(kv.Value.Class, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#FUNCTION {{{kv.Key}}} {{{kv.Value.Body}}};");

        // Events are keyed by event name with a list of handlers each; only this class's handlers
        // are emitted, one #EVENT line per handler, so one name can appear several times.
        foreach (var ev in _events)
        {
            foreach (var h in ev.Value.Where(h => string.Equals(h.Class, className, StringComparison.OrdinalIgnoreCase)))
                sb.AppendLine($"#EVENT {{{ev.Key}}} {{{h.Body}}};");
        }

        foreach (var kv in _tickerData.Where(kv => string.Equals(kv.Value.ClassName, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#TICKER {{{kv.Key}}} {{{kv.Value.Body}}} {{{kv.Value.Seconds.ToString(CultureInfo.InvariantCulture)}}};");

        // The stored ANSI code is turned back into a colour name via AnsiColorName for the
        // #HIGHLIGHT line.
        foreach (var h in _highlights.Where(h => string.Equals(h.ClassName, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#HIGHLIGHT {{{h.Src}}} {{{AnsiColorName(h.Ansi)}}};");

        foreach (var s in _substitutes.Where(s => string.Equals(s.ClassName, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#SUBSTITUTE {{{s.Src}}} {{{s.Replacement}}};");

        // Variables carry no class on the value itself, so the owning class is looked up per key
        // through GetClass.
        foreach (var v in Variables.GetAll())
        {
            if (string.Equals(Variables.GetClass(v.Key), className, StringComparison.OrdinalIgnoreCase))
                sb.AppendLine($"#VARIABLE {{{v.Key}}} {{{v.Value}}};");
        }

        foreach (var kv in _buttons.Where(kv => string.Equals(kv.Value.ClassName, className, StringComparison.OrdinalIgnoreCase)))
            sb.AppendLine($"#BUTTON {{{kv.Key}}} {{{kv.Value.Command}}};");

        sb.AppendLine($"#CLASS {{{className}}} {{close}};");
        return sb.ToString();
    }

    // ── #if / #else / #elseif / #endif ──────────────────────────────────
    /// <summary>
    /// Evaluate an #if condition. The condition text may be:
    ///   - a bare expression:           N                  → true if N is non-empty and non-zero
    ///   - a comparison:                N == 0             → ===, ==, !=, &lt;=, &gt;=, &lt;, &gt;
    ///   - logical OR/AND:              cond1 || cond2  / cond1 &amp;&amp; cond2
    ///   - negation:                    !cond
    ///   - a parenthesised group:       (cond)
    ///
    /// Operands that parse as numbers are compared numerically; otherwise the
    /// comparison is a case-insensitive string compare.
    /// </summary>
    private bool EvaluateCondition(string condition)
    {
        // An empty or all-whitespace condition is false.
        condition = condition.Trim();
        if (string.IsNullOrEmpty(condition)) return false;

        // 1. Logical OR/AND — split at top-level only (not inside parentheses/braces).
        int orIdx = FindTopLevelOp(condition, "||");
        // OR is split before AND, so || binds loosest: "a && b || c" becomes (a && b) || c. The
        // split is at the first top-level match, and C# short-circuiting skips the right side once
        // the result is known.
        if (orIdx >= 0) return EvaluateCondition(condition[..orIdx]) || EvaluateCondition(condition[(orIdx + 2)..]);
        int andIdx = FindTopLevelOp(condition, "&&");
        if (andIdx >= 0) return EvaluateCondition(condition[..andIdx]) && EvaluateCondition(condition[(andIdx + 2)..]);

        // 2. NOT-prefix: !(cond) or !var
        if (condition.StartsWith('!') && (condition.Length < 2 || condition[1] != '='))
            return !EvaluateCondition(condition[1..]);

        // 3. Parenthesised group.
        if (condition.Length >= 2 && condition[0] == '(' &&
            FindMatchingParen(condition, 0) == condition.Length - 1)
            return EvaluateCondition(condition[1..^1]);

        // 4. Comparison operators — checked in order so >= is not mistaken for >.
        foreach (var op in new[] { "===", "==", "!=", "<=", ">=", "<", ">" })
        {
            // The first operator in list order that occurs at top level wins. For "5 >= 10",
            // "===", "==", "!=" and "<=" find nothing, ">=" is found at index 2, and the result is
            // numeric 5 >= 10, false.
            int idx = FindTopLevelOp(condition, op);
            if (idx < 0) continue;
            var lhs = CondUnquote(condition[..idx].Trim());
            var rhs = CondUnquote(condition[(idx + op.Length)..].Trim());
            // === is a case-sensitive exact text match with no number parsing, so "1.0" === "1" is
            // false while "1.0" == "1" is true.
            if (op == "===") return string.Equals(lhs, rhs, StringComparison.Ordinal);
            // Try numeric comparison first.
            var lNum = TryEvalNumber(lhs);
            var rNum = TryEvalNumber(rhs);
            if (lNum is not null && rNum is not null)
            {
                return op switch
                {
                    "==" => lNum == rNum,
                    "!=" => lNum != rNum,
                    "<"  => lNum < rNum,
                    ">"  => lNum > rNum,
                    "<=" => lNum <= rNum,
                    ">=" => lNum >= rNum,
                    _    => false,
                };
            }
            // Fall back to string comparison.
            var cmp = string.Compare(lhs, rhs, StringComparison.OrdinalIgnoreCase);
            return op switch
            {
                "==" => cmp == 0,
                "!=" => cmp != 0,
                "<"  => cmp <  0,
                ">"  => cmp >  0,
                "<=" => cmp <= 0,
                ">=" => cmp >= 0,
                _    => false,
            };
        }

        // 5. Bare expression — truthy if non-empty AND not "0" AND not 0 numerically.
        var bare = CondUnquote(condition);
        // A numeric bare value is truthy when non-zero, so "0.0" is false. Text that does not
        // evaluate is truthy unless empty or "0", so a quoted empty string "" is false.
        var num = TryEvalNumber(bare);
        if (num is not null) return num != 0;
        return !string.IsNullOrEmpty(bare) && bare != "0";
    }

    /// <summary>Find a top-level occurrence of <paramref name="op"/> in the
    /// condition, ignoring matches inside parentheses, braces, or quotes.</summary>
    private static int FindTopLevelOp(string s, string op)
    {
        // Depth counts both round and curly brackets together. Quotes may be ' or " and close only
        // on the same character, with no escape handling.
        int depth = 0;
        bool inQuote = false;
        char quoteChar = '"';
        // The scan stops op.Length - 1 characters before the end, because no match can start after
        // that.
        for (int i = 0; i <= s.Length - op.Length; i++)
        {
            char c = s[i];
            if (inQuote)
            {
                if (c == quoteChar) inQuote = false;
                continue;
            }
            if (c is '"' or '\'') { inQuote = true; quoteChar = c; continue; }
            if (c is '(' or '{') { depth++; continue; }
            if (c is ')' or '}') { depth--; continue; }
            if (depth != 0) continue;
            // Guards reject a shorter operator that is really the start of a longer one. For "a <=
            // b", "<" at index 2 is skipped because '=' follows, and "!==" is not read as "!=".
            if (s.AsSpan(i).StartsWith(op))
            {
                // 'x == y' must not match inside 'x === y'. Param guards:
                if (op == "==" && i + 2 < s.Length && s[i + 2] == '=') continue;
                if (op == "!=" && i + 2 < s.Length && s[i + 2] == '=') continue;
                if (op == "<"  && i + 1 < s.Length && s[i + 1] == '=') continue;
                if (op == ">"  && i + 1 < s.Length && s[i + 1] == '=') continue;
                return i;
            }
        }
        return -1;
    }

    /// <summary>Find the matching close-paren for an opening paren at index <paramref name="open"/>.</summary>
    private static int FindMatchingParen(string s, int open)
    {
        // Only round parentheses are counted; quotes and braces are ignored. Returns -1 when the
        // group never closes, which fails the caller's end-of-string test.
        int depth = 0;
        for (int i = open; i < s.Length; i++)
        {
            if (s[i] == '(') depth++;
            else if (s[i] == ')') { depth--; if (depth == 0) return i; }
        }
        return -1;
    }

    /// <summary>Strip a surrounding pair of <c>"</c>'s or <c>'</c>'s if present.</summary>
    private static string CondUnquote(string s)
    {
        s = s.Trim();
        // One matching outer pair is removed after trimming. A lone quote or mismatched ends such
        // as 'a" are kept as they are.
        if (s.Length >= 2 && ((s[0] == '"' && s[^1] == '"') || (s[0] == '\'' && s[^1] == '\'')))
            return s[1..^1];
        return s;
    }

    /// <summary>Evaluate an arithmetic expression (using the math evaluator)
    /// returning a double, or null if it doesn't parse as a number.</summary>
    private static double? TryEvalNumber(string expr)
    {
        if (string.IsNullOrEmpty(expr)) return null;
        // NumberStyles.Any with the invariant culture accepts a leading sign, thousands separators
        // and currency symbols, so "1,000" is read as 1000. Parentheses are not taken as a minus
        // sign: "(5)" goes to the evaluator and is 5. Text it rejects falls through to the
        // expression evaluator.
        if (double.TryParse(expr, NumberStyles.Any & ~NumberStyles.AllowParentheses, CultureInfo.InvariantCulture, out var d))
            return d;
        try
        {
            // Any exception from the expression evaluator becomes null, so the caller falls back
            // to string comparison instead of failing the whole #if.
            return VariableScope.EvalExpr(expr);
        }
        catch { return null; }
    }

    // ── #config — SPEEDWALK / VERBOSE / REPEATENTER / SCRIPTSEP / COMMANDSEP ──

    private void ExecConfig(ScriptCommand cmd)
    {
        // With no arguments, current settings are listed, plus fixed notes for options handled
        // elsewhere.
        if (cmd.Args.Count < 1)
        {
            Echo("[Config] Current settings:");
            Echo($"  speedwalk    = {(SpeedwalkEnabled ? "on" : "off")}");
            Echo($"  verbose      = {(VerboseMode ? "on" : "off")}");
            Echo($"  repeat_enter = {(RepeatEnterEnabled ? "on" : "off")}");
            Echo($"  commandecho  = {(CommandEchoEnabled ? "on" : "off")}");
            Echo($"  commandsep   = ;  (not runtime-changeable)");
            Echo($"  scriptsep    = #  (not runtime-changeable)");
            Echo($"  packet_patch — set per connection profile");
            Echo($"  history      — set in global preferences");
            return;
        }

        // Variables are expanded and the name normalised, so "Repeat_Enter" and "repeat enter"
        // both become "repeatenter".
        var optName = SubstituteAll(cmd.Args[0]).ToLowerInvariant().Replace("_", "").Replace(" ", "");
        var onStr = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]).ToLowerInvariant() : "";
        // Only on, 1, true and yes mean on. Any other value, including a missing one, switches the
        // option off, so "#config speedwalk" alone disables speedwalk.
        var on    = onStr is "on" or "1" or "true" or "yes";

        switch (optName)
        {
            case "speedwalk":
                SpeedwalkEnabled = on;
                Echo($"[Config] speedwalk = {(on ? "on" : "off")}");
                break;

            case "verbose":
                VerboseMode = on;
                Echo($"[Config] verbose = {(on ? "on" : "off")}");
                break;

            case "repeatenter":
            case "repeat":
                RepeatEnterEnabled = on;
                Echo($"[Config] repeat_enter = {(on ? "on" : "off")}");
                break;

            case "scriptsep":
            case "commandsep":
                Echo($"[Config] {optName} cannot be changed at runtime — edit the connection profile.");
                break;

            case "packetpatch":
                Echo($"[Config] packet_patch is set per connection profile in the Profile Manager.");
                break;

            case "history":
                Echo($"[Config] history size is set in global Preferences.");
                break;

            case "commandecho":
                CommandEchoEnabled = on;
                // The host is told through CommandEchoChangedByScript so its own echo setting
                // follows the script.
                CommandEchoChangedByScript?.Invoke(on);
                Echo($"[Config] commandecho = {(on ? "on" : "off")}");
                break;

            // Single char, or empty to disable.
            case "verbatimchar":
                if (onStr.Length > 0)
                {
                    VerbatimChar = onStr[0];
                    Echo($"[Config] verbatimchar = '{onStr[0]}'");
                }
                else
                {
                    VerbatimChar = '\0';
                    Echo($"[Config] verbatimchar disabled");
                }
                break;

            // #config randomseed {auto|N} — `auto` derives a seed from the current time.
            case "randomseed":
                if (onStr == "auto" || string.IsNullOrEmpty(onStr))
                    ReseedRng((int)(DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() & 0x7fffffff));
                else if (int.TryParse(onStr, out var seed))
                    ReseedRng(seed);
                // Printed in every case, including when the value is neither auto nor an integer
                // and no reseed happened.
                Echo($"[Config] randomseed set.");
                break;

            // Accepted silently.
            case "256colors":
            case "256colour":
            case "colormode":
            case "childlock":
            case "hibernate":
            case "autotab":
            case "charset":
            case "logmode":
            case "compact":
            case "convertmeta":
            case "historysize":
            case "debugtelnet":
            case "inheritance":
            case "telnet":
            case "buffersize":
            case "colorpatch":
            case "repeatchar":
            case "tintinchar":
            case "scrolllock":
            case "tintinskip":
            case "commandcolor":
            case "connectretry":
            case "screenreader":
            case "log":
            case "mousetracking":
            case "verbatim":
            case "wordwrap":
            case "loglevel":
            case "tabwidth":
            case "mccp":
            case "utf8":
                break;

            default:
                // The name is reported in its normalised form, lowercase with underscores and
                // spaces removed.
                Echo($"[Config] Unknown option: {optName}. Type #config for a list.");
                break;
        }
    }

}
