using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using brimeVel.Client.Mapper;

namespace brimeVel.Client.Core;

/// <summary>
/// Interprets compiled script commands and routes output back to the client.
/// </summary>
public sealed partial class ScriptInterpreter
{
    public bool SpeedwalkEnabled { get; set; } = true;
    public bool CommandEchoEnabled { get; set; } = true;

    private readonly Dictionary<string, (string Body, string? Class)> _functions = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, List<(string Body, string? Class, string Id)>> _events = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<LoadedScript> _loadedScripts = new();
    private string _returnValue = string.Empty;
    private readonly Stack<Dictionary<string, string>> _localFrames = new();
    private readonly Stack<string[]> _callStack = new();
    private readonly Dictionary<string, CancellationTokenSource> _delays = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, System.Threading.Timer> _tickers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Body, double Seconds, string? ClassName, string Engine, bool Enabled)> _tickerData = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Body, DateTime FireAt, string? Class, string Engine)> _delayData = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, System.Threading.Timer> _timeEventTimers = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, IScriptEngine> _engines = new(StringComparer.OrdinalIgnoreCase);
    private readonly List<HighlightEntry> _highlights = new();
    private readonly List<SubstEntry> _substitutes = new();

    // Macros: key name → (body, engine, enabled)
    private readonly Dictionary<string, (string Body, string Engine, bool Enabled)> _macros = new(StringComparer.OrdinalIgnoreCase);
    private bool _triggersEnabled = true;
    private readonly Stack<StringBuilder> _captureStack = new();

    private void Echo(string s)
    {
        // While a capture is active, echoed text goes into the innermost buffer instead of the
        // output. Nested captures see only their own text.
        if (_captureStack.Count > 0) { _captureStack.Peek().AppendLine(s); return; }
        EchoToOutput?.Invoke(s);
    }
    private readonly Dictionary<string, string> _classSaveData = new(StringComparer.OrdinalIgnoreCase);
    private readonly Stack<Action> _mapUndoStack = new();
    private Random _rng = new();
    private List<PathStep> _findPath = [];
    private readonly Dictionary<string, bool> _messageEnabled = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, bool> _ignoreFlags   = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (string Command, string? ClassName)> _buttons = new(StringComparer.OrdinalIgnoreCase);

    // Screen/pane state
    private int _screenRows = 50;
    private int _screenCols = 220;
    private readonly Dictionary<string, List<(int Row, string Text)>> _paneBuffers = new();
    private readonly HashSet<string> _dirtyPanes = new();

    public ScriptInterpreter(
        VariableScope? variables = null,
        AliasManager? aliases = null,
        TriggerEngine? triggers = null,
        ScriptParser? parser = null,
        ILogger<ScriptInterpreter>? logger = null)
    {
        Variables = variables ?? new VariableScope();
        Aliases   = aliases   ?? new AliasManager();
        Triggers  = triggers  ?? new TriggerEngine();
        _parser   = parser    ?? new ScriptParser();
        _log      = logger    ?? NullLogger<ScriptInterpreter>.Instance;

        // Fire VARIABLE UPDATED whenever any engine changes a named variable/event argument
        bool inVarUpdated = false;
        // Both the handler and the flag are captured by the closure. Every variable change from
        // any engine passes through here, including changes made inside event handlers.
        Variables.VariableChanged += (_, e) =>
        {
            if (inVarUpdated) return;
            inVarUpdated = true;
            // The inVarUpdated flag keeps a VARIABLE UPDATED handler that sets variables from
            // firing the event again, which would recurse without bound. The flag is cleared in
            // finally so that a throwing handler does not mute later updates.
            try { FireEvent("VARIABLE UPDATED " + e.Name, [e.Name, e.NewValue ?? "", e.OldValue ?? ""]); }
            finally { inVarUpdated = false; }
        };
    }

    // --- Processing pipeline ---

    /// <summary>Processes user input before sending to MUD.</summary>
    public void ProcessInput(string text)
    {
        // Empty line — send as-is (will be blank Enter)
        if (text.Length == 0) { SendToMud?.Invoke(text); return; }

        // Whitespace-only input — discard silently
        if (string.IsNullOrWhiteSpace(text)) return;

        // Verbatim: #verbatimchar float X → send bare X, skip all processing
        if (VerbatimChar != '\0' && text[0] == VerbatimChar) { SendToMud?.Invoke(text[1..]); return; }

        if (VerboseMode) Echo($"\x1b[2m[Verbose] → {text}\x1b[0m");

        // Speedwalk: "3n2e" → "#3 {n} #2 {e}" before alias dispatch
        if (SpeedwalkEnabled)
        {
            var expanded = TryExpandSpeedwalk(text);
            if (expanded is not null) text = expanded;
        }

        _log.LogDebug("ProcessInput: \"{Text}\"", text);
        // Fire RECEIVED INPUT so scripts can intercept (e.g. #event {RECEIVED INPUT} {...})
        FireEvent("RECEIVED INPUT", [text]);

        // Check aliases first
        if (!IsIgnored("alias") && Aliases.TryExpand(text, out var expanded2, out var matchedAlias, out var aliasRegexMatch))
        {
            _log.LogDebug("Alias expanded: \"{Expanded}\"", expanded2);
            DispatchAlias(text, expanded2, matchedAlias, aliasRegexMatch);
        }
        else
        {
            Execute(text);
        }
    }

    /// <summary>
    /// Dispatches the result of a matched alias, supporting the same dual-engine
    /// (TinTin vs regex/semicolon) body semantics that triggers have.
    /// </summary>
    private void DispatchAlias(string input, string expanded, AliasDefinition? matched, Match? regexMatch)
    {
        // A null definition here means TryExpand matched without a definition object, and it is
        // handled with TinTin semantics.
        if (matched is null || string.Equals(matched.Engine, "TinTin", StringComparison.OrdinalIgnoreCase))
        {
            Dispatch(expanded, matched?.Engine ?? "TinTin");
            return;
        }

        // Regex / Simple / Lua alias: capture input-side groups so the body can use them.
        var captures = BuildAliasCaptures(input, regexMatch);
        DispatchTrigger(null, matched.Body, matched.Engine, captures, input, isPrompt: false);
    }

    private static string[] BuildAliasCaptures(string input, Match? regexMatch)
    {
        if (regexMatch is not null && regexMatch.Success)
        {
            var groups   = regexMatch.Groups;
            var captures = new string[groups.Count];
            for (int i = 0; i < captures.Length; i++) captures[i] = groups[i].Value;
            return captures;
        }
        // TinTin-style positional: whole input + whitespace-split words
        var parts   = input.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var result  = new string[parts.Length];
        // This assumes at least one word. That holds because ProcessInput drops whitespace-only
        // input before alias expansion.
        result[0]   = input;
        for (int i = 1; i < parts.Length; i++) result[i] = parts[i];
        return result;
    }

    /// <summary>Processes a line of MUD output before displaying to user.</summary>
    public void ProcessOutput(string line, bool isPrompt = false)
    {
        _log.LogTrace("ProcessOutput: \"{Line}\"", line);
        if (VerboseMode && line.Length > 0) Echo($"\x1b[2m[Verbose] ← {StripAnsi(line)}\x1b[0m");

        // #gag N — suppress this line entirely
        if (_gagLineCount > 0)
        {
            _gagLineCount--;
            FireEvent("PROCESSED LINE", ["", "", "0"]);
            return;
        }

        // #line substitute {text} — replace this line's display
        if (_substituteNextLine is not null)
        {
            line = _substituteNextLine;
            _substituteNextLine = null;
        }

        // #line strip — remove ANSI color codes before display
        if (_stripNextLine)
        {
            _stripNextLine = false;
            line = StripAnsi(line);
        }

        // #line log [{file}] — write the (possibly stripped) line to the file, or to the session log
        if (_logNextLine is { } logPath)
        {
            _logNextLine = null;
            // Without a file the log step writes the stripped line to the session log. The line
            // is written there again at the end if it is displayed and a log writer is open.
            if (logPath.Length == 0) _logWriter?.WriteLine(StripAnsi(line));
            else AppendLineLog(logPath, StripAnsi(line));
        }

        var stripped = StripAnsi(line);

        // WinTin fires RECEIVED LINE every time a line arrives (@VAR1 = raw, @VAR2 = stripped)
        FireEvent("RECEIVED LINE", [line, stripped]);

        // #substitute — rewrite line text (or gag entirely) BEFORE highlight/trigger processing
        var substituted = ApplySubstitutes(line, stripped);
        // A null from ApplySubstitutes means a substitution gagged the line. Triggers are then
        // never evaluated for it.
        if (substituted is null)
        {
            // Gag-substitute: treat as gagged
            FireEvent("PROCESSED LINE", ["", "", "0"]);
            return;
        }
        line     = substituted;
        // The stripped text is recomputed because triggers must match the substituted text, not
        // the raw line.
        stripped = StripAnsi(line);

        // Evaluate regex triggers (skipped when triggers are turned off)
        var triggerMatches = _triggersEnabled && !IsIgnored("action")
            ? Triggers.Evaluate(stripped, line) : Array.Empty<TriggerMatch>();
        bool shouldGag = false;
        // These flags are reset for every line so that a gag or #showme requested by a trigger on
        // one line does not carry over to the next.
        _dynamicGagRequested  = false;
        _dynamicLineOverride  = null; // set by #showme inside a non-gag trigger

        // Fire matched triggers
        foreach (var match in triggerMatches)
        {
            if (match.Trigger.IsGag)
            {
                // A gag trigger runs no action. Every other matched trigger still fires even when
                // the line ends up hidden.
                shouldGag = true;
            }
            else if (string.Equals(match.Trigger.Engine, "TinTin", StringComparison.OrdinalIgnoreCase))
            {
                // ── TinTin engine: use TT++ % substitution, dispatch as single command ──
                if (!string.IsNullOrEmpty(match.Trigger.Action))
                {
                    var action = TriggerEngine.SubstituteCaptures(match.Trigger.Action, stripped, match.RegexMatch);
                    action = SubstituteAll(action); // %1..%9, @varname
                    Dispatch(action, match.Trigger.Engine);
                }
            }
            else
            {
                // ── Regex / Simple / Lua engine: capture groups → stack (#N), fire each action segment ──
                var groups = match.RegexMatch.Groups;
                var captures = new string[groups.Count];
                for (int i = 0; i < captures.Length; i++) captures[i] = groups[i].Value;
                DispatchTrigger(match.Trigger.Id, match.Trigger.Action, match.Trigger.Engine, captures, stripped, isPrompt);
            }
        }

        // PROCESSED LINE fires after all triggers, including for gagged lines that got this far,
        // and always passes "0" as its third value.
        FireEvent("PROCESSED LINE", [line, stripped, "0"]);   // WinTin_Event_MUD parity

        if (!shouldGag && !_dynamicGagRequested)
        {
            // Use any #showme output the trigger may have set, otherwise apply normal highlights
            var displayLine = _dynamicLineOverride ?? ApplyHighlights(line, stripped);
            Echo(displayLine);
            // The timestamp uses local time, and the logged text is always the stripped form, even
            // when ANSI colour is displayed.
            _logWriter?.WriteLine(_logTimestamp ? $"[{DateTime.Now:HH:mm:ss}] {stripped}" : stripped);
        }
    }

    /// <summary>Directly executes a TinTin++ command or script block.</summary>
    public void Execute(string script)
    {
        if (string.IsNullOrWhiteSpace(script)) return;

        _executeDepth++;
        try
        {
            foreach (var cmd in _parser.Parse(script))
            {
                ExecuteCommand(cmd);
                // Break, Continue and Return stop the rest of this block; the enclosing loop or
                // function clears them.
                if (_signal != FlowSignal.None) return;
            }
        }
        finally
        {
            // A #return outside a function halts the outermost block only, not later input.
            if (--_executeDepth == 0 && _functionDepth == 0 && _signal == FlowSignal.Return) _signal = FlowSignal.None;
        }
    }

    // --- Path resolution: relative paths resolve against data dir or current script dir ---

    private string ResolvePath(string path)
    {
        // Rooted paths are used as given. Relative paths resolve against the outermost script's
        // directory while it is set, and against the app data directory otherwise.
        if (Path.IsPathRooted(path)) return path;
        // prefer script's directory when executing a script file, else data dir
        if (_scriptBaseDir is not null)
            return Path.GetFullPath(Path.Combine(_scriptBaseDir, path));
        return AppPaths.Resolve(path);
    }

    // ---- #sound {path} — play .wav once ---------------------------------------

    private void ExecSound(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {path}"); return; }
        var path = ResolvePath(SubstituteAll(cmd.Args[0]));
        Sounds?.Play(path);
    }

    // ---- #session [{name}] ---------------------------------------------------
    private void ExecSession(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            Echo("[Session] " + (SessionInfoProvider?.Invoke() ?? "Not connected"));
            var others = ListOpenSessions?.Invoke();
            if (others is { Count: > 0 })
                Echo("[Session] Other open sessions: " + string.Join(", ", others));
            return;
        }

        var name = SubstituteAll(cmd.Args[0]);
        // With three or more arguments a new connection is requested. With only one argument, the
        // request is to switch to an existing session by name.
        if (cmd.Args.Count >= 3)
        {
            var host = SubstituteAll(cmd.Args[1]);
            // The port must parse as an int. No range check is made here.
            if (!int.TryParse(SubstituteAll(cmd.Args[2]), out var port)) { Warn(cmd, "port must be numeric"); return; }
            RequestNewSession?.Invoke(name, host, port);
            return;
        }

        // A null result (no handler attached) is treated the same as "not found".
        if (RequestSwitchSession?.Invoke(name) != true)
            Echo($"[Session] No session named '{name}'.");
    }

    /// <summary>
    /// Loads and executes a TinTin++ script file from disk.
    /// </summary>
    /// <param name="path">Absolute or app-relative path to the script file.</param>
    public void LoadScript(string path)
    {
        var fullPath = ResolvePath(path);
        if (!File.Exists(fullPath))
        {
            QuietEcho($"[Script] File not found: {fullPath}");
            return;
        }

        try
        {
            var content        = File.ReadAllText(fullPath, System.Text.Encoding.UTF8);
            var priorSource    = _currentSourceFile;
            _currentSourceFile = fullPath;
            // Set base dir only from the outermost loaded script
            _scriptBaseDir ??= Path.GetDirectoryName(fullPath) ?? AppPaths.DataDir;
            // The prior source file is restored even if Execute throws, so later commands are not
            // attributed to the failed file.
            try { Execute(content); }
            finally { _currentSourceFile = priorSource; }
            // Entries are keyed by full path, so loading the same file again only updates its
            // timestamp.
            int existingIdx = _loadedScripts.FindIndex(s => s.FilePath == fullPath);
            var entry = new LoadedScript(fullPath, DateTime.Now);
            if (existingIdx >= 0) _loadedScripts[existingIdx] = entry;
            else _loadedScripts.Add(entry);
            _log.LogInformation("Script loaded: {Path}", fullPath);
        }
        catch (Exception ex)
        {
            _log.LogError("Failed to load {Path}: {Error}", fullPath, ex.Message);
            Echo($"[Script] Error loading {fullPath}: {ex.Message}");
        }
    }

    /// <summary>Removes a script from the loaded-scripts tracking list.</summary>
    public void UntrackScript(string path)
    {
        // ResolvePath gives the keys LoadScript stores, so a relative path resolves as it did there.
        var fullPath = ResolvePath(path);
        _loadedScripts.RemoveAll(s => s.FilePath == fullPath);
    }

    // ---- Command abbreviation resolution ----

    /// <summary>
    /// Resolves a command name (possibly abbreviated) to the full TT++ command name.
    /// Returns the full name if exactly one known command starts with the given prefix;
    /// returns the original string unchanged if no match or multiple ambiguous matches.
    /// </summary>
    private static string ResolveCommand(string name)
    {
        // Exact match takes priority
        foreach (var cmd in _knownCommands)
            if (string.Equals(cmd, name, StringComparison.OrdinalIgnoreCase))
                return cmd;

        // Prefix match — only resolve when unambiguous
        string? match = null;
        foreach (var cmd in _knownCommands)
        {
            if (cmd.StartsWith(name, StringComparison.OrdinalIgnoreCase))
            {
                // If a second known command shares the prefix, the input is returned unchanged. It
                // then falls through to the "Unknown directive" path rather than silently picking
                // one command.
                if (match is not null) return name; // ambiguous
                match = cmd;
            }
        }
        // If nothing matches, the original name is returned, so numeric repeat counts like "3"
        // survive resolution and reach the repeat check below.
        return match ?? name;
    }

    // --- Directive execution ---

    private void ExecuteCommand(ScriptCommand cmd)
    {
        // Plain-text send
        if (cmd.HashCommand is null)
        {
            var rawText = SubstituteAll(cmd.Args.Count > 0 ? cmd.Args[0] : string.Empty);

            // TT++ auto-detects '#...' commands itself — route through Execute so they fire normally
            if (rawText.TrimStart().StartsWith('#'))
            {
                Execute(rawText);
                return;
            }

            // Check if a user alias matches — mirrors what ProcessInput does for top-level input
            if (!IsIgnored("alias") && Aliases.TryExpand(rawText, out var aliasExpanded, out var matchedAlias, out var aliasRegexMatch))
            {
                _log.LogDebug("Alias expanded in script: \"{Expanded}\"", aliasExpanded);
                DispatchAlias(rawText, aliasExpanded, matchedAlias, aliasRegexMatch);
                return;
            }

            _log.LogDebug("Send → MUD: \"{Text}\"", rawText);
            if (_pathMapping && _moveDirs.Contains(rawText)) _findPath.Add(new PathStep(rawText, ReverseDir(rawText) ?? string.Empty));
            SendToMud?.Invoke(rawText);
            return;
        }

        // Allow abbreviated hash commands: e.g. #cl → #class, #e → #event, #ha → #halt
        var resolved = ResolveCommand(cmd.HashCommand);
        if (resolved != cmd.HashCommand)
        {
            _log.LogDebug("Resolved #{Abbrev} → #{Full}", cmd.HashCommand, resolved);
            cmd = cmd with { HashCommand = resolved };
        }

        _log.LogDebug("Execute #{Cmd}  args=[{Args}]", cmd.HashCommand,
            string.Join(", ", cmd.Args.Select(a => $"\"{a}\"")));

        // Repeat: #<number> {command}
        if (int.TryParse(cmd.HashCommand, out int repeatCount) && repeatCount > 0)
        {
            foreach (var arg in cmd.Args)
            {
                // Each argument is substituted once, before the loop. Variables changed by earlier
                // iterations are therefore not seen by later ones in the same argument.
                var subst = SubstituteAll(arg);
                for (int i = 0; i < repeatCount; i++)
                {
                    Execute(subst);
                    // Break or Return stops all remaining repetitions and all remaining arguments,
                    // not just the current one.
                    if (_signal is FlowSignal.Break or FlowSignal.Return) return;
                }
            }
            return;
        }

        // #else/#elseif: preserve _lastIfTaken before dispatch (must be captured before
        // other commands modify it). All other commands reset it to false.
        bool prevIfTaken = _lastIfTaken;
        switch (cmd.HashCommand)
        {
            case "else" or "elseif" :
                // preserve _lastIfTaken for else/elseif handlers
                break;
            default:
                // Any command other than #else or #elseif breaks the if/else chain. For example,
                // "#if {0} {...}; #showme x; #else {...}" runs the #else body unconditionally,
                // because #showme reset the flag to false first.
                _lastIfTaken = false;  // any intervening command resets the if/else link
                break;
        }

        switch (cmd.HashCommand)
        {
            // --- Aliases / triggers / gags ---
            case "alias":    ExecAlias(cmd);    break;
            case "unalias":  ExecUnalias(cmd);  break;
            case "action":   ExecTrigger(cmd);  break;
            case "trigger": ExecTrigger(cmd); break;
            case "gag":      ExecGag(cmd);      break;
            case "untrigger": ExecUntrigger(cmd); break;
            case "unaction":  ExecUntrigger(cmd); break;
            case "ungag":     ExecUntrigger(cmd); break;

            // --- Variables ---
            case "variable": case "var":  ExecVariable(cmd);  break;
            case "unvariable": case "unvar": ExecUnvariable(cmd); break;
            case "local":    ExecLocal(cmd);    break;
            case "unlocal":  ExecUnlocal(cmd);  break;
            case "math":     ExecMath(cmd);     break;

            // --- Functions ---
            case "function":   ExecFunction(cmd);  break;
            case "unfunction": ExecUnfunction(cmd); break;
            case "return":     ExecReturn(cmd);    break;

            // --- Events ---
            case "event":   ExecEvent(cmd);   break;
            case "unevent": ExecUnevent(cmd); break;

            // --- Output ---
            case "showme": case "sh": ExecShowme(cmd);  break;
            case "echo":     ExecEcho(cmd);     break;
            case "commands": ExecCommands(cmd); break;
            case "lua":      ExecLua(cmd);      break;

            // --- Send ---
            case "send": ExecSend(cmd); break;

            // --- Conditional blocks ---
            case "if":     ExecIf(cmd);          break;
            case "else":   ExecElse(cmd, prevIfTaken);   break;
            case "elseif": ExecElseIf(cmd, prevIfTaken); break;
            case "switch": ExecSwitch(cmd);      break;

            // --- Loops ---
            case "loop":    ExecLoop(cmd);    break;
            case "foreach": ExecForeach(cmd); break;
            case "while":   ExecWhile(cmd);   break;
            case "break":
                // #break and #continue only set a signal that the loop commands read. Outside a
                // loop, the signal would leak into the caller's Execute and stop it.
                if (_loopDepth == 0) { Warn(cmd, "#break outside a loop"); break; }
                _signal = FlowSignal.Break;
                break;
            case "continue":
                if (_loopDepth == 0) { Warn(cmd, "#continue outside a loop"); break; }
                _signal = FlowSignal.Continue;
                break;

            // --- File I/O ---
            case "read":  ExecRead(cmd);  break;

            // --- Timers ---
            case "delay":   ExecDelay(cmd);   break;
            case "undelay": ExecUndelay(cmd); break;
            case "ticker":  ExecTicker(cmd);  break;
            case "unticker": ExecUnticker(cmd); break;

            // --- Process control ---
            case "kill":    ExecKill(cmd);    break;
            case "killall": KillAll(); Echo("[Kill] All lists cleared."); break;

            // --- Input simulation ---
            case "textin": ExecTextin(cmd); break;

            // --- Presentation ---
            case "highlight":   ExecHighlight(cmd);   break;
            case "unhighlight": ExecUnhighlight(cmd); break;

            // --- Substitutions ---
            case "substitute":   ExecSubstitute(cmd);   break;
            case "unsubstitute": ExecUnsubstitute(cmd); break;

            // --- #line: inspect/modify current line ---
            case "line": ExecLine(cmd); break;

            // --- #bell / #sound: audio ---
            case "bell": Console.Beep(); break;
            case "sound": ExecSound(cmd); break;

            // --- #zap / #end / #endprogram: disconnect ---
            case "zap": case "end": case "endprogram": RequestDisconnect?.Invoke(); break;
            // --- #cr: send blank line ---
            case "cr": SendToMud?.Invoke(string.Empty); break;

            // --- Display ---
            case "time":  Echo(DateTime.Now.ToString("ddd MMM dd HH:mm:ss yyyy")); break;

            // --- File I/O ---
            case "write": ExecWrite(cmd); break;
            case "log":   ExecLog(cmd);   break;
            case "nolog": CloseLog();     break;

            // --- Speedwalk ---
            case "speedwalk": ExecSpeedwalkCmd(cmd); break;

            // --- System ---
            case "nop": break;
            case "system": case "run": ExecSystem(cmd); break;
            case "config": ExecConfig(cmd); break;
            case "info":   ExecInfo();      break;
            case "prompt": ExecTrigger(cmd); break; // alias for #action at prompt position
            case "unprompt": ExecUntrigger(cmd); break;
            case "class":  ExecClass(cmd);  break;
            case "format":  ExecFormat(cmd);  break;
            case "regex": case "regexp": ExecRegex(cmd); break;
            case "cat":   ExecCat(cmd);        break;

            case "listcreate":  ExecListCreate(cmd);  break;
            case "listdelete":   ExecListDelete(cmd);   break;
            case "listadd":      ExecListAdd(cmd);      break;
            case "listremove":   ExecListRemove(cmd);   break;
            case "listget":      ExecListGet(cmd);      break;
            case "listsize":     ExecListSize(cmd);     break;
            case "listset":      ExecListSet(cmd);      break;
            case "listcopy":     ExecListCopy(cmd);     break;
            case "listinsert":   ExecListInsert(cmd);   break;
            case "listfind":     ExecListFind(cmd);     break;
            case "listsort":     ExecListSort(cmd);     break;
            case "string":       ExecString(cmd);       break;
            case "replace":      ExecReplace(cmd);      break;
            case "parse":        ExecParse(cmd);        break;
            case "path":         ExecPath(cmd);         break;
            case "list":         ExecList(cmd);         break;
            case "macro":        ExecMacro(cmd);        break;
            case "unmacro":      ExecUnmacro(cmd);      break;
            case "keypad":       ExecMacro(cmd);        break;
            case "grep":         ExecGrep(cmd);         break;
            case "split":        ExecSplit(cmd);        break;
            case "unsplit":      ExecUnsplit(cmd);      break;
            case "scan":         ExecScan(cmd);         break;
            case "debug":        ExecDebug(cmd);        break;
            case "test":         ExecTest(cmd);         break;
            case "message":      ExecMessage(cmd);      break;
            case "ignore":       ExecIgnore(cmd);       break;
            case "all":          ExecAll(cmd);          break;
            case "script":       ExecScript(cmd);       break;
            case "button":       ExecButton(cmd);       break;
            case "unbutton":     ExecUnbutton(cmd);     break;
            case "session":      ExecSession(cmd);      break;
            case "gmcp":         ExecGmcp(cmd);         break;
            case "map":          ExecMap(cmd);          break;
            case "screen":       ExecScreen(cmd);       break;
            case "buffer":       ExecBuffer(cmd);       break;
            case "draw":         ExecDraw(cmd);         break;
            // These directives are accepted and do nothing, so scripts that use them don't report
            // unknown commands.
            case "pathdir": case "unpathdir": case "dictionary": case "cursor":
            case "banner": case "tab": case "untab": case "history":
                break;

            case "help":         ExecHelp(cmd);         break;

            default:
                _log.LogWarning("Unknown directive: #{Cmd}", cmd.HashCommand);
                Echo($"[Script] Unknown directive: #{cmd.HashCommand}");
                // The arguments are rebuilt in brace form so UNKNOWN COMMAND handlers receive
                // something close to the original syntax.
                var unknownInput = "#" + cmd.HashCommand + (cmd.Args.Count > 0 ? " {" + string.Join("} {", cmd.Args) + "}" : "");
                FireEvent("UNKNOWN COMMAND", [unknownInput]);
                break;
        }
    }

    // --- Session info ---

    /// <summary>
    /// TT++ <c>#info</c> — print a session summary similar to the TT++ info panel.
    /// </summary>
    private void ExecInfo()
    {
        var totalEventHandlers = _events.Values.Sum(list => list.Count);
        // Only classes named on aliases and triggers are counted, and names that differ only in
        // case count once.
        int classCount = Aliases.GetAll()
            .Select(a => a.Class)
            .Concat(Triggers.GetAll().Select(t => t.Class))
            .Where(c => c is not null)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Count();

        Echo($"[Info] Aliases:      {Aliases.GetAll().Count}");
        Echo($"[Info] Actions:      {Triggers.GetAll().Count(t => !t.IsGag)}");
        Echo($"[Info] Gags:         {Triggers.GetAll().Count(t =>  t.IsGag)}");
        Echo($"[Info] Variables:    {Variables.GetAll().Count()}");
        Echo($"[Info] Functions:    {_functions.Count}");
        Echo($"[Info] Events:       {totalEventHandlers} handler(s) across {_events.Count} name(s)");
        Echo($"[Info] Highlights:   {_highlights.Count}");
        Echo($"[Info] Substitutes:  {_substitutes.Count}");
        Echo($"[Info] Macros:       {_macros.Count}");
        Echo($"[Info] Tickers:      {_tickers.Count}");
        Echo($"[Info] Delays:       {_delays.Count}");
        Echo($"[Info] Classes:      {classCount}");
        Echo($"[Info] Map rooms:    {(ActiveMap is not null ? ActiveMap.Rooms.Count.ToString() : "no active map")}");
        Echo($"[Info] Speedwalk:    {(SpeedwalkEnabled ? "on" : "off")}");
        Echo($"[Info] Verbose:      {(VerboseMode ? "on" : "off")}");
        Echo($"[Info] RepeatEnter:  {(RepeatEnterEnabled ? "on" : "off")}");
        Echo($"[Info] Logging:      {(_logWriter is not null ? "on" : "off")}");
    }

    // --- Debug / test ---

    /// <summary>TT++ <c>#debug {on|off|toggle}</c> — alias for #verbose.</summary>
    private void ExecDebug(ScriptCommand cmd)
    {
        var mode = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : "toggle";
        // Any word other than the recognised on and off spellings toggles the current mode.
        bool on  = mode switch { "on" or "1" or "true" => true, "off" or "0" or "false" => false, _ => !VerboseMode };
        VerboseMode = on;
        Echo($"[Debug] Verbose/debug mode {(on ? "on" : "off")}.");
    }

    /// <summary>TT++ <c>#test {expression}</c> — evaluate a condition and report TRUE/FALSE.</summary>
    private void ExecTest(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {condition}"); return; }
        var condition = SubstituteAll(cmd.Args[0]);
        var result    = EvaluateCondition(condition);
        Echo($"[Test] {condition} → {(result ? "TRUE" : "FALSE")}");
    }
}
