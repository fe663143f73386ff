/*
 * Implements the #class directive, which groups aliases, triggers, variables, functions, event
 * handlers, tickers, highlights, substitutes and buttons under a class name that is matched
 * without regard to case. With no arguments, ExecClass lists every class name found across those
 * stores. Otherwise the first argument names the class and the second picks the operation, which
 * defaults to "list". The shared _currentClass field is the active class: "open" and "close" set
 * it, while "read", "assign" and "load" swap it in for the nested work and then put the previous
 * value back. "kill" and "clear" strip every store of the class's items and then fire a class
 * event.
 */
using Microsoft.Extensions.Logging;
using brimeVel;
using System.Speech.Synthesis;

namespace brimeVel.Client.Core;

public sealed partial class ScriptInterpreter
{
    private readonly ScriptParser _parser;
    private readonly ILogger<ScriptInterpreter> _log;
    /// <summary>
    /// Active class name, or null when none is open; "size" passes it as the class for the variable
    /// it writes.
    /// </summary>
    private string? _currentClass;
    private string? _currentSourceFile;

    // ── Internal script-state flags ───────────────────────────────────────────
    private FlowSignal       _signal;
    private int              _executeDepth; // nesting of Execute calls
    private bool             _lastIfTaken;
    private bool             _dynamicGagRequested;
    private string?          _dynamicLineOverride;
    private int _gagLineCount;
    private bool _stripNextLine;
    private string? _logNextLine; // #line log: the file for the next line, "" for the session log
    private string? _substituteNextLine;
    private int _oneshotActive;
    private int _quietDepth;
    private bool _suppressSubstitution;
    private int _loopDepth;
    private int _functionDepth;
    // Active log writer (open while logging is on).
    private System.IO.StreamWriter? _logWriter;
    private bool _logTimestamp;
    private string? _scriptBaseDir;
    private string? _logPath;
    private int _findPathPos;
    private bool _pathMapping;

    // ── Escape tokens (PUA U+E000–E004) ──────────────────────────────────────
    private const char EscapedDollar    = '\uE000';
    private const char EscapedAt        = '\uE001';
    private const char EscapedAmpersand = '\uE002';
    private const char EscapedStar      = '\uE003';
    private const char EscapedBackslash = '\uE004';

    // ── #class directive ─────────────────────────────────────────────────────

    private void ExecClass(ScriptCommand cmd)
    {
        // With no class argument, names from all stores are merged. Empty ones are dropped and
        // case-insensitive duplicates collapsed, so an alias in "Combat" and a trigger in "combat"
        // give one entry. That entry keeps the spelling met first, here "Combat", since aliases
        // come first in the chain.
        if (cmd.Args.Count < 1)
        {
            // List all known class names
            var names = Aliases.GetAll().Select(a => a.Class)
                .Concat(Triggers.GetAll().Select(t => t.Class))
                .Concat(Variables.GetAll().Select(kv => Variables.GetClass(kv.Key)))
                .Concat(_functions.Values.Select(f => f.Class))
                .Concat(_events.Values.SelectMany(list => list.Select(h => h.Class)))
                .Concat(_tickerData.Values.Select(t => t.ClassName))
                .Where(c => !string.IsNullOrEmpty(c))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(c => c!, StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (names.Count == 0) { Echo("[Class] No classes defined."); return; }
            foreach (var n in names)
                Echo($"[Class] {n}{(string.Equals(n, _currentClass, StringComparison.OrdinalIgnoreCase) ? " (active)" : "")}");
            return;
        }

        var classArg = SubstituteAll(cmd.Args[0]);
        // The operation is lowercased, so "OPEN" works. When only a class is given, as in #class
        // {Combat}, it defaults to "list".
        var op = cmd.Args.Count >= 2 ? SubstituteAll(cmd.Args[1]).ToLowerInvariant() : "list";

        switch (op)
        {
            case "open":
                // Opening does not check that the class already exists. It also replaces any open
                // class rather than nesting.
                _currentClass = classArg;
                _log.LogDebug("Class opened: {Class}", classArg);
                FireEvent("CLASS ACTIVATED", classArg);
                break;

            case "close":
                // Close clears the active class whatever name is passed; only the logged name and
                // the event argument use classArg.
                _currentClass = null;
                _log.LogDebug("Class closed: {Class}", classArg);
                FireEvent("CLASS DEACTIVATED", classArg);
                break;

            case "kill":
            // "kill" and "clear" remove exactly the same items; they differ only in the event
            // fired at the end.
            case "clear":
            {
                int a = Aliases.RemoveByClass(classArg);
                int t = Triggers.RemoveByClass(classArg);
                int v = Variables.RemoveByClass(classArg);
                var fnKeys = _functions.Where(kv => string.Equals(kv.Value.Class, classArg, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
                foreach (var k in fnKeys) _functions.Remove(k);
                // Clear class events, highlights, substitutions, ticker defs.
                var evKeys = _events.Keys.ToList();
                int evCount = 0;
                foreach (var ek in evKeys)
                {
                    int before = _events[ek].Count;
                    _events[ek].RemoveAll(h => string.Equals(h.Class, classArg, StringComparison.OrdinalIgnoreCase));
                    // The count of removed handlers comes from the list sizes before and after, so
                    // three handlers on one event add 3.
                    evCount += before - _events[ek].Count;
                    if (_events[ek].Count == 0) _events.Remove(ek);
                }
                _highlights.RemoveAll(h => string.Equals(h.ClassName, classArg, StringComparison.OrdinalIgnoreCase));
                _substitutes.RemoveAll(s => string.Equals(s.ClassName, classArg, StringComparison.OrdinalIgnoreCase));
                // This runs for every key in the pre-removal snapshot, including keys whose lists
                // were just removed above.
                foreach (var ek in evKeys) SyncTimeEventTimer(ek);
                var tickerKeys = _tickerData.Where(kv => string.Equals(kv.Value.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
                // The matching ticker keys are materialised with ToList before any ExecUnticker
                // call, so _tickerData is not enumerated while it runs.
                foreach (var tk in tickerKeys) ExecUnticker(tk);
                var buttonKeys = _buttons.Where(kv => string.Equals(kv.Value.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).Select(kv => kv.Key).ToList();
                foreach (var bk in buttonKeys) _buttons.Remove(bk);
                // ButtonsChanged is raised only when at least one button was actually removed.
                if (buttonKeys.Count > 0) ButtonsChanged?.Invoke();
                _log.LogDebug("Class {Op}: {Class}  ({A} aliases, {T} triggers, {V} vars, {F} fns, {E} events, {Tk} tickers, {B} buttons)",
                    op, classArg, a, t, v, fnKeys.Count, evCount, tickerKeys.Count, buttonKeys.Count);
                // The active class is cleared only when it is the class being removed.
                if (string.Equals(_currentClass, classArg, StringComparison.OrdinalIgnoreCase))
                    _currentClass = null;
                FireEvent(op == "kill" ? "CLASS DESTROYED" : "CLASS DEACTIVATED", classArg);
                break;
            }

            case "read":
            {
                // #class {name} {read} requires {filename}
                if (cmd.Args.Count < 3) { Warn(cmd, "#class {name} {read} requires {filename}"); break; }
                // The class is swapped in so that items defined while the script loads belong to
                // it. It is restored to the earlier class afterwards.
                var prevClass = _currentClass;
                _currentClass = classArg;
                LoadScript(SubstituteAll(cmd.Args[2]));
                _currentClass = prevClass;
                break;
            }

            case "write":
                // #class {name} {write} requires {filename}
                if (cmd.Args.Count < 3) { Warn(cmd, "#class {name} {write} requires {filename}"); break; }
                ExecClassWrite(classArg, SubstituteAll(cmd.Args[2]));
                break;

            case "assign":
            {
                // #class {name} {assign} requires {command}
                if (cmd.Args.Count < 3) { Warn(cmd, "#class {name} assign requires {command}"); break; }
                var prev = _currentClass;
                _currentClass = classArg;
                // The try/finally restores the previous class even if the command throws.
                try { Execute(SubstituteAll(cmd.Args[2])); }
                finally { _currentClass = prev; }
                break;
            }

            case "size":
            {
                // #class {name} {size} requires {variable}
                if (cmd.Args.Count < 3) { Warn(cmd, "#class {name} size requires {variable}"); break; }
                // Unlike the other arguments, the variable name is used as written, without
                // SubstituteAll.
                var destVar = cmd.Args[2];
                // Counts aliases, triggers, variables, functions, individual event handlers and
                // tickers. Highlights, substitutes and buttons are not counted. For example, 2
                // aliases, 1 trigger and 3 handlers spread over two events give 6.
                int size =
                    Aliases.GetAll().Count(a => string.Equals(a.Class, classArg, StringComparison.OrdinalIgnoreCase)) +
                    Triggers.GetAll().Count(t => string.Equals(t.Class, classArg, StringComparison.OrdinalIgnoreCase)) +
                    Variables.GetAll().Count(kv => string.Equals(Variables.GetClass(kv.Key), classArg, StringComparison.OrdinalIgnoreCase)) +
                    _functions.Count(kv => string.Equals(kv.Value.Class, classArg, StringComparison.OrdinalIgnoreCase)) +
                    _events.Values.Sum(list => list.Count(h => string.Equals(h.Class, classArg, StringComparison.OrdinalIgnoreCase))) +
                    _tickerData.Count(kv => string.Equals(kv.Value.ClassName, classArg, StringComparison.OrdinalIgnoreCase));
                // The result is stored under the active class, not under the class that was
                // measured.
                Variables.Set(destVar, size.ToString(), _currentClass);
                break;
            }

            case "list":
            {
                var aliases  = Aliases.GetAll().Where(a => string.Equals(a.Class, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var triggers = Triggers.GetAll().Where(t => string.Equals(t.Class, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var vars     = Variables.GetAll().Where(kv => string.Equals(Variables.GetClass(kv.Key), classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var funcs    = _functions.Where(kv => string.Equals(kv.Value.Class, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                // Collect event names that have at least one handler for this class.
                var evNames  = _events.Keys.SelectMany(k => _events[k].Where(h => string.Equals(h.Class, classArg, StringComparison.OrdinalIgnoreCase)).Select(_ => k)).Distinct().ToList();
                var tickers  = _tickerData.Where(kv => string.Equals(kv.Value.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var hilites  = _highlights.Where(h => string.Equals(h.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var substs   = _substitutes.Where(s => string.Equals(s.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                var buttons  = _buttons.Where(kv => string.Equals(kv.Value.ClassName, classArg, StringComparison.OrdinalIgnoreCase)).ToList();
                Echo($"[Class {classArg}]");
                if (aliases.Count  > 0) Echo($"  Aliases    ({aliases.Count}): {string.Join(", ", aliases.Select(a => a.Name))}");
                if (triggers.Count > 0) Echo($"  Triggers   ({triggers.Count})");
                if (vars.Count     > 0) Echo($"  Variables  ({vars.Count}): {string.Join(", ", vars.Select(kv => kv.Key))}");
                if (funcs.Count    > 0) Echo($"  Functions  ({funcs.Count}): {string.Join(", ", funcs.Select(kv => kv.Key))}");
                if (evNames.Count  > 0) Echo($"  Events     ({evNames.Count}): {string.Join(", ", evNames)}");
                if (tickers.Count  > 0) Echo($"  Tickers    ({tickers.Count}): {string.Join(", ", tickers.Select(kv => kv.Key))}");
                if (hilites.Count  > 0) Echo($"  Highlights ({hilites.Count})");
                if (substs.Count   > 0) Echo($"  Substitutes({substs.Count})");
                if (buttons.Count  > 0) Echo($"  Buttons    ({buttons.Count}): {string.Join(", ", buttons.Select(kv => kv.Key))}");
                // Events add their distinct names here rather than their handlers, so this total
                // can differ from "size". With 2 aliases and 3 handlers on one event, this gives 3
                // while "size" gives 5.
                var total = aliases.Count + triggers.Count + vars.Count + funcs.Count + evNames.Count + tickers.Count + hilites.Count + substs.Count + buttons.Count;
                Echo($"  Total: {total} item(s).");
                break;
            }

            case "debug":
                Echo("[Class] Per-class debug toggle is not applicable in brimeVel (GUI mode).");
                break;

            case "save":
            {
                var classScript = BuildClassScript(classArg);
                // Saving the same class again replaces the earlier snapshot. The length reported
                // is the string's character count.
                _classSaveData[classArg] = classScript;
                Echo($"[Class] Saved class '{classArg}' to memory ({classScript.Length} bytes).");
                break;
            }

            case "load":
            {
                if (!_classSaveData.TryGetValue(classArg, out var classScript))
                {
                    Echo($"[Class] No saved data for class '{classArg}'.");
                    break;
                }
                var prevLoad = _currentClass;
                _currentClass = classArg;
                try
                {
                    // The saved text is run one line at a time, and empty lines are skipped. Trim
                    // also removes a trailing '\r', and TrimEnd drops trailing semicolons, so
                    // "#alias {x} {y};" runs as "#alias {x} {y}".
                    foreach (var line in classScript.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var cmd2 = line.Trim().TrimEnd(';');
                        // Each line goes through Execute with the loaded class active, so the
                        // items it creates belong to that class again.
                        if (!string.IsNullOrWhiteSpace(cmd2)) Execute(cmd2);
                    }
                }
                finally { _currentClass = prevLoad; }
                // This message is echoed even when some of the lines failed, provided none of them
                // threw.
                Echo($"[Class] Loaded class '{classArg}' from memory.");
                break;
            }

            default:
                // Any operation not matched above only produces a warning, and nothing is changed.
                Warn(cmd, $"unknown class operation '{op}' — expected open|close|kill|read|write|list|assign|save|load|debug");
                break;
        }
    }
}
