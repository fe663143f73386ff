/*
 * Implements the interpreter's #kill, #event, #read, #write, #if/#elseif/#else, #switch, #loop,
 * #foreach, #while and #help commands, along with GMCP packet intake and TinTin pattern matching.
 * FireEvent is the shared entry point for script events: it first notifies every engine, then runs
 * each #event handler with its arguments pushed onto _callStack and a fresh local-variable frame,
 * which PopLocalFrame undoes afterwards. Loops and #switch talk through the shared _signal field,
 * and the loops also track _loopDepth. The conditionals pass the outcome of the last branch
 * through _lastIfTaken. Any change to _events must be followed by SyncTimeEventTimer so that
 * time-named events keep exactly one timer while they have handlers.
 */
using brimeVel.Client.Mapper;
using Microsoft.Extensions.Logging;
using NLua;

namespace brimeVel.Client.Core;

// ── ScriptInterpreter ─────────────────────────────────────────────────────

public sealed partial class ScriptInterpreter
{
    // ── Cleanup commands ──────────────────────────────────────────────────

    private void ExecKill(ScriptCommand cmd)
    {
        // The argument is substituted and lowercased, so "#kill {Actions}" reaches the "actions"
        // case; with no argument the target defaults to "all".
        var what = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : "all";

        // "all" clears every list through KillAll and echoes a single summary line instead of one
        // line per list.
        if (what == "all" || cmd.Args.Count == 0)
        {
            KillAll();
            Echo("[Kill] All lists cleared.");
            return;
        }

        switch (what)
        {
            // Actions and gags live together in Triggers and differ only by IsGag, so clearing
            // actions keeps the gags and clearing gags keeps the actions.
            case "action" or "actions" or "trigger" or "triggers":
                Triggers.RemoveAll(t => !t.IsGag);
                Echo("[Kill] Actions cleared."); return;
            case "gag" or "gags":
                Triggers.RemoveAll(t => t.IsGag);
                Echo("[Kill] Gags cleared."); return;
            case "aliases" or "alias":
                Aliases.Clear();
                Echo("[Kill] Aliases cleared."); return;
            case "variable" or "variables":
                Variables.Clear();
                Echo("[Kill] Variables cleared."); return;
            case "function" or "functions":
                _functions.Clear();
                Echo("[Kill] Functions cleared."); return;
            case "events" or "event":
                _events.Clear();
                Echo("[Kill] Events cleared."); return;
            case "highlight" or "highlights":
                _highlights.Clear();
                Echo("[Kill] Highlights cleared."); return;
            case "substitute" or "substitutes":
                _substitutes.Clear();
                Echo("[Kill] Substitutes cleared."); return;
            case "ticker" or "tickers":
                // The keys are copied with ToList first, so the loop runs over a snapshot and is
                // unaffected if ExecUnticker removes entries from _tickers.
                foreach (var label in _tickers.Keys.ToList()) ExecUnticker(label);
                Echo("[Kill] Tickers cleared."); return;
            case "delays" or "delay":
                foreach (var label in _delays.Keys.ToList()) ExecUndelay(label);
                Echo("[Kill] Delays cleared."); return;
            case "macros" or "macro":
                _macros.Clear();
                Echo("[Kill] Macros cleared."); return;
            case "button" or "buttons":
                _buttons.Clear();
                // Listeners are told that the button set changed; the null-conditional call does
                // nothing when nobody is subscribed.
                ButtonsChanged?.Invoke();
                Echo("[Kill] Buttons cleared."); return;
            default:
                // treat as a label — try undelay then unticker
                ExecUndelay(what);
                ExecUnticker(what);
                return;
        }
    }

    /// <summary>
    /// Clears every list that ExecKill can clear one at a time and raises ButtonsChanged once at
    /// the end; the caller does the echoing.
    /// </summary>
    private void KillAll()
    {
        // The always-true predicate removes gags and actions alike.
        Triggers.RemoveAll(_ => true);
        Aliases.Clear();
        Variables.Clear();
        _functions.Clear();
        _events.Clear();
        _highlights.Clear();
        _substitutes.Clear();
        foreach (var label in _tickers.Keys.ToList()) ExecUnticker(label);
        foreach (var label in _delays.Keys.ToList()) ExecUndelay(label);
        _macros.Clear();
        _buttons.Clear();
        ButtonsChanged?.Invoke();
    }

    // ── Events API ────────────────────────────────────────────────────────────

    public IReadOnlyList<EventDefinition> GetEvents()
        => _events.SelectMany(kv => kv.Value.Select(h => new EventDefinition(kv.Key, h.Body, h.Class, h.Id)))
                  .OrderBy(e => e.Name).ToList();

    /// <summary>
    /// Searches a snapshot of the event names, because emptying a handler list removes its name
    /// from _events during the loop. It stops after the first name in which a handler with this id
    /// was removed; ids come from Guid.NewGuid in ExecEvent. An unknown id changes nothing.
    /// </summary>
    public void RemoveEventHandler(string handlerId)
    {
        foreach (var key in _events.Keys.ToList())
        {
            var handlers = _events[key];
            var before = handlers.Count;
            handlers.RemoveAll(h => h.Id == handlerId);
            if (handlers.Count != before)
            {
                // An event left with no handlers is dropped entirely, and the sync that follows
                // then stops its time-event timer.
                if (handlers.Count == 0) _events.Remove(key);
                SyncTimeEventTimer(key);
                return;
            }
        }
    }

    /// <summary>
    /// Swaps only the body of the handler with this id and keeps its class and id. The handler
    /// count does not change, so no timer sync is needed, and an unknown id is ignored.
    /// </summary>
    public void ReplaceEventHandler(string handlerId, string newBody)
    {
        foreach (var kv in _events)
        {
            for (var i = 0; i < kv.Value.Count; i++)
            {
                if (kv.Value[i].Id != handlerId) continue;
                // The list holds value tuples, so the whole tuple is written back rather than one
                // of its fields being changed in place.
                kv.Value[i] = (newBody, kv.Value[i].Class, kv.Value[i].Id);
                return;
            }
        }
    }

    // ── Events ────────────────────────────────────────────────────────────────

    private void ExecEvent(ScriptCommand cmd)
    {
        // With no arguments the command prints the supported event names from _knownEvents instead
        // of registering a handler.
        if (cmd.Args.Count == 0)
        {
            Echo("[Events] Supported event types:");
            foreach (var ev in _knownEvents) Echo($"  {ev}");
            return;
        }

        // The raw first argument "%*" lists every handler in #event form; it is compared before
        // any substitution.
        if (cmd.Args[0] == "%*")
        {
            if (_events.Count == 0) { Echo("[Events] No events defined."); return; }
            foreach (var kv in _events)
                foreach (var h in kv.Value)
                    Echo($"  #event {{{kv.Key}}} {{{h.Body}}}");
            return;
        }

        if (cmd.Args.Count < 2) { Warn(cmd, "requires {event-name} {body}"); return; }
        // The name and body are stored as given, without substitution. Every call adds another
        // handler, so one name can collect several, each with its own class and a 32-hex-digit id.
        if (!_events.TryGetValue(cmd.Args[0], out var handlers))
            _events[cmd.Args[0]] = handlers = new();
        handlers.Add((cmd.Args[1], _currentClass, Guid.NewGuid().ToString("N")));
        // If the name is a time event, a repeating timer starts with its first handler.
        SyncTimeEventTimer(cmd.Args[0]);
        _log.LogDebug("Event registered: {Name}  class={Class}", cmd.Args[0], _currentClass ?? "(none)");
    }

    private void ExecUnevent(ScriptCommand cmd)
    {
        // Unlike ExecEvent, the name is substituted here. Every handler under that name is removed
        // at once, and an unknown name is a no-op.
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {event-name}"); return; }
        var name = SubstituteAll(cmd.Args[0]);
        _events.Remove(name);
        SyncTimeEventTimer(name);
    }

    /// <summary>
    /// Keeps a timer in step with handler presence: one is created when a time-pattern name gains
    /// handlers, and it is disposed when they are gone. Group 1 of _timeEventRx supplies the count
    /// and group 2 the unit. For example, 5 with a unit beginning "SECOND" gives 5000 ms, with
    /// "MINUTE" 300000 ms, and any other unit is taken as hours, 18000000 ms.
    /// </summary>
    private void SyncTimeEventTimer(string name)
    {
        var match = _timeEventRx.Match(name);
        var hasHandlers = _events.TryGetValue(name, out var handlers) && handlers.Count > 0;
        var hasTimer = _timeEventTimers.ContainsKey(name);

        if (hasHandlers && !hasTimer)
        {
            // Names that do not match the time pattern never get a timer; their handlers run only
            // when fired explicitly.
            if (!match.Success) return;
            var value = int.Parse(match.Groups[1].Value);
            var unit = match.Groups[2].Value.ToUpperInvariant();
            var ms = unit.StartsWith("SECOND") ? value * 1000
                   : unit.StartsWith("MINUTE")  ? value * 60_000
                   : value * 3_600_000;
            var captured = name;
            // The label is copied into a local so the timer callback fires the event by this name.
            // The callback runs on a thread-pool thread, so the event is fired through UiPost when
            // that is set, as tickers are.
            var t = new Timer(_ => ExecuteOnUi(() => FireEvent(captured)), null, ms, ms);
            // The timer is stored so that a later sync can find and dispose it when the last
            // handler goes.
            _timeEventTimers[name] = t;
            _log.LogDebug("Time event timer started: {Name} every {Ms}ms", name, ms);
        }
        else if (!hasHandlers && hasTimer)
        {
            // Disposing the timer stops further callbacks before the entry is removed.
            _timeEventTimers[name].Dispose();
            _timeEventTimers.Remove(name);
            _log.LogDebug("Time event timer stopped: {Name}", name);
        }
    }

    /// <summary>
    /// Engines hear every fired event, even one with no script handlers. The arguments are then
    /// padded or cut to exactly ten. For example, FireEvent("READ FILE", path) gives slot 0 the
    /// path and slots 1 to 9 empty strings, and any argument past the tenth is dropped.
    /// </summary>
    public void FireEvent(string name, params string[] args)
    {
        foreach (var engine in _engines.Values)
            engine.OnEvent(name, args);

        if (!_events.TryGetValue(name, out var handlers) || handlers.Count == 0) return;
        _log.LogDebug("Firing event: {Name} ({Count} handler(s))", name, handlers.Count);

        var padded = new string[10];
        for (var i = 0; i < 10; i++) padded[i] = i < args.Length ? args[i] : string.Empty;

        // Handlers run from a snapshot, so a handler that adds or removes #event handlers does not
        // disturb this loop. All handlers share the same padded array.
        foreach (var (body, _, _) in handlers.ToList())
        {
            // Each handler gets its own argument entry and a fresh case-insensitive local frame.
            // The finally block pops both even when Execute throws, and PopLocalFrame restores any
            // variables the locals shadowed.
            _callStack.Push(padded);
            _localFrames.Push(new Dictionary<string, string?>(StringComparer.OrdinalIgnoreCase));
            try { Execute(body); }
            finally { PopLocalFrame(); _callStack.Pop(); }
        }
    }

    // ── File commands ─────────────────────────────────────────────────────────

    private void ExecRead(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {filename}"); return; }
        // The substituted name is resolved to a path for the existence check and for the events,
        // while LoadScript receives the unresolved name.
        var rawFilename = SubstituteAll(cmd.Args[0]);
        var path = ResolvePath(rawFilename);
        if (!File.Exists(path))
        {
            // A missing file fires "READ ERROR" with the path and a message, so scripts can react,
            // and then echoes the path.
            FireEvent("READ ERROR", path, "FILE NOT FOUND.");
            Echo($"[Read] File not found: {path}");
            return;
        }

        LoadScript(rawFilename);
        // "READ FILE" fires only after LoadScript has returned.
        FireEvent("READ FILE", path);
    }

    /// <summary>
    /// Overwrites the target file in UTF-8, writing aliases, triggers, variables, highlights,
    /// substitutes, functions, macros, events, tickers and buttons as brace-form # commands, in
    /// that order. Delays, classes and event ids are not written.
    /// </summary>
    private void ExecWrite(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {filename}"); return; }
        var path = ResolvePath(SubstituteAll(cmd.Args[0]));
        try
        {
            // The using declaration closes the writer when the try block ends, including when an
            // exception is thrown partway through.
            using var w = new StreamWriter(path, false, System.Text.Encoding.UTF8);
            foreach (var a in Aliases.GetAll())
                w.WriteLine($"#alias {{{a.Name}}} {{{a.Body}}}");
            foreach (var t in Triggers.GetAll())
                if (t.IsGag)
                    w.WriteLine($"#gag {{{t.PatternSource}}}");
                else
                    w.WriteLine($"#action {{{t.PatternSource}}} {{{t.Action}}} {{{t.Priority.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}");
            foreach (var (k, v) in Variables.GetAll())
                w.WriteLine($"#variable {{{k}}} {{{v}}}");
            foreach (var h in _highlights)
                w.WriteLine($"#highlight {{{h.Src}}} {{{AnsiColorName(h.Ansi)}}}");
            foreach (var s in _substitutes)
                w.WriteLine($"#substitute {{{s.Src}}} {{{s.Replacement}}}");
            foreach (var (name, (body, _)) in _functions)
                w.WriteLine($"#function {{{name}}} {{{body}}}");
            foreach (var (name, (body, _, _)) in _macros)
                w.WriteLine($"#macro {{{name}}} {{{body}}}");
            foreach (var (eventName, handlers) in _events)
                foreach (var (body, _, _) in handlers)
                    w.WriteLine($"#event {{{eventName}}} {{{body}}}");
            foreach (var (label, (body, interval, _, _, _)) in _tickerData)
                w.WriteLine($"#ticker {{{label}}} {{{body}}} {{{interval.ToString(System.Globalization.CultureInfo.InvariantCulture)}}}");
            foreach (var (name, (body, _)) in _buttons)
                w.WriteLine($"#button {{{name}}} {{{body}}}");
            Echo($"[Write] Saved to {path}");
        }
        catch (Exception ex)
        {
            // Any failure, such as a bad path or denied access, is reported as an echo rather than
            // thrown; lines already flushed may remain in the file.
            Echo($"[Write] Error: {ex.Message}");
        }
    }

    // ── Conditional commands ──────────────────────────────────────────────────

    private void ExecIf(ScriptCommand cmd)
    {
        // The condition is substituted once and then evaluated. The body in argument 1 runs when
        // it is true, and the optional argument 2 runs when it is false.
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {condition} {then} [else]"); return; }
        var condition = SubstituteAll(cmd.Args[0]);
        var result = EvaluateCondition(condition);
        _log.LogDebug("#if \"{Condition}\" = {Result}", condition, result);
        if (result) Execute(cmd.Args[1]);
        else if (cmd.Args.Count > 2) Execute(cmd.Args[2]);
        // This is set after the branch runs, so a nested #if inside the branch cannot change what
        // a following #elseif or #else sees.
        _lastIfTaken = result;
    }

    /// <summary>
    /// The caller passes in the previous branch's outcome. The body runs only when no earlier
    /// branch was taken, and the flag is then cleared.
    /// </summary>
    private void ExecElse(ScriptCommand cmd, bool lastIfTaken)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {body}"); return; }
        if (!lastIfTaken) Execute(cmd.Args[0]);
        _lastIfTaken = false;
    }

    private void ExecElseIf(ScriptCommand cmd, bool lastIfTaken)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {condition} {body}"); return; }
        // Once an earlier branch has run, the flag stays true and the condition is not even
        // substituted, so later #elseif and #else commands are skipped as well.
        if (lastIfTaken) { _lastIfTaken = true; return; } // skip — don't evaluate condition
        var condition = SubstituteAll(cmd.Args[0]);
        var result = EvaluateCondition(condition);
        if (result) Execute(cmd.Args[1]);
        // For example, a false #if followed by a true #elseif runs this body and sets the flag to
        // true, so a following #else is skipped.
        _lastIfTaken = result; // true if this branch ran, so subsequent elseif/else are skipped
    }

    // ── Flow control ──────────────────────────────────────────────────────────

    private void ExecSwitch(ScriptCommand cmd)
    {
        // The switch value is substituted once, and the cases block is parsed into commands. Only
        // #case and #default are acted on; any other command in the block is ignored.
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {expression} {cases}"); return; }
        var value    = SubstituteAll(cmd.Args[0]);
        var caseBody = cmd.Args[1];
        var caseCmds = _parser.Parse(caseBody);
        var matched  = false;

        for (var i = 0; i < caseCmds.Count; i++)
        {
            var sub = caseCmds[i];
            if (sub.HashCommand == "case" && !matched)
            {
                if (sub.Args.Count < 2) continue;
                // Each case pattern is substituted and then matched through TinTinWildMatch. Only
                // the first match runs, because matched stops every later case and default.
                if (!TinTinWildMatch(SubstituteAll(sub.Args[0]), value)) continue;
                matched = true;
                Execute(sub.Args[1]);
                // A break, continue or return raised inside the case body stops the scan of the
                // remaining commands.
                if (_signal != FlowSignal.None) break;
            }
            else if (sub.HashCommand == "default" && !matched)
            {
                // The first #default reached before any match ends the switch, with or without a
                // body, so a #default placed ahead of a matching #case wins.
                if (sub.Args.Count < 1) break;
                Execute(sub.Args[0]);
                break;
            }
        }

        // A break is consumed here, so #break leaves only the switch; continue and return stay set
        // for an enclosing loop or function.
        if (_signal == FlowSignal.Break) _signal = FlowSignal.None;
    }

    private void ExecLoop(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 4) { Warn(cmd, "requires {start} {end} {var} {body}"); return; }
        // Start and end are parsed with the current culture. A non-numeric value warns and runs
        // nothing.
        if (!double.TryParse(SubstituteAll(cmd.Args[0]), out var start) ||
            !double.TryParse(SubstituteAll(cmd.Args[1]), out var end))
        {
            Warn(cmd, "start and end must be numeric"); return;
        }

        var varName = cmd.Args[2];
        var body    = cmd.Args[3];
        // The direction comes from the bounds, so start 5 and end 2 gives 5, 4, 3, 2. The variable
        // name is used as written, without substitution.
        var step    = start <= end ? 1.0 : -1.0;

        _loopDepth++;
        try
        {
            for (var i = start; step > 0 ? i <= end : i >= end; i += step)
            {
                // Whole values are stored without a fraction, so 3.0 becomes "3". Fractional
                // starts keep their fraction: 1.5 to 3 gives "1.5" then "2.5".
                Variables.Set(varName, i % 1 == 0 ? ((long)i).ToString() : i.ToString());
                Execute(body);
                // Break and continue are cleared here; return is left set so it propagates to
                // whoever called the loop.
                if (_signal == FlowSignal.Break)    { _signal = FlowSignal.None; break; }
                if (_signal == FlowSignal.Continue) { _signal = FlowSignal.None; continue; }
                if (_signal == FlowSignal.Return)   break;
            }
        }
        finally { _loopDepth--; }
    }

    private void ExecForeach(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {list} {var} {body}"); return; }
        var listExpr = cmd.Args[0];
        var varName  = cmd.Args[1];
        var body     = cmd.Args[2];

        // The finally block below keeps _loopDepth balanced on early returns and exceptions.
        _loopDepth++;
        try
        {
        // Detect list-iteration pattern — expand by index rather than string-split
        var iterMatch = ListIterRx.Match(listExpr.Trim());
        // When the raw list expression matches ListIterRx, group 1 names a list variable, which is
        // walked element by element instead of being split as text.
        if (iterMatch.Success)
        {
            var baseVarName = SubstituteAll(iterMatch.Groups[1].Value);
            var count       = TtListCount(baseVarName);
            if (count > 0)
            {
                // The list is indexed from 1 to count; a missing element gives an empty string.
                for (var i = 1; i <= count; i++)
                {
                    Variables.Set(varName, Variables.Get($"{baseVarName}[{i}]") ?? string.Empty);
                    Execute(body);
                    if (_signal == FlowSignal.Break)    { _signal = FlowSignal.None; break; }
                    if (_signal == FlowSignal.Continue) { _signal = FlowSignal.None; continue; }
                    if (_signal == FlowSignal.Return)   break;
                }
            }
            else
            {
                // With no indexed elements, the variable is walked by its associative keys, and
                // each key, not its value, is assigned.
                foreach (var key in AssocKeys(baseVarName))
                {
                    Variables.Set(varName, key);
                    Execute(body);
                    if (_signal == FlowSignal.Break)    { _signal = FlowSignal.None; break; }
                    if (_signal == FlowSignal.Continue) { _signal = FlowSignal.None; continue; }
                    if (_signal == FlowSignal.Return)   break;
                }
            }
            // Returning here skips the general split below; the finally block still decrements
            // _loopDepth.
            return;
        }

        // General case: split the (pre-substituted) list expression
        var substituted = SubstituteAll(listExpr);
        // Text containing '{' is split into its top-level brace groups, and anything else on ';'.
        // For example, "a; b ;c" gives "a", "b", "c", and an empty expression gives one empty
        // item.
        IEnumerable<string> items = substituted.Contains('{')
            ? ExtractBraceItems(substituted)
            : substituted.Split(';');

        foreach (var item in items)
        {
            // Each item is trimmed before being assigned, so spacing around separators is dropped.
            Variables.Set(varName, item.Trim());
            Execute(body);
            if (_signal == FlowSignal.Break)    { _signal = FlowSignal.None; break; }
            if (_signal == FlowSignal.Continue) { _signal = FlowSignal.None; continue; }
            if (_signal == FlowSignal.Return)   break;
        }
        }
        finally { _loopDepth--; }
    }

    private void ExecWhile(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {condition} {body}"); return; }
        // Keep condition unsubstituted — it must be re-evaluated each iteration so
        // ${variables} and @{lists} always reflect the current state.

        var condition = cmd.Args[0];
        // Break and return leave the method at once; continue just goes on to re-check the
        // condition.
        var body      = cmd.Args[1];

        _loopDepth++;
        try
        {
            // The condition is substituted again before every check, so a body that changes the
            // variables it reads can end the loop.
            while (EvaluateCondition(SubstituteAll(condition)))
            {
                Execute(body);
                if (_signal == FlowSignal.Break)  { _signal = FlowSignal.None; return; }
                if (_signal == FlowSignal.Continue) { _signal = FlowSignal.None; continue; }
                if (_signal == FlowSignal.Return) return;
            }
        }
        finally { _loopDepth--; }
    }

    // ── Function call frame ───────────────────────────────────────────────────

    private void PopLocalFrame()
    {
        // A frame maps each local name to the value it shadowed. An empty stack is a no-op.
        if (!_localFrames.TryPop(out var frame)) return;
        foreach (var (k, original) in frame)
        {
            // A null original means the name did not exist before, so it is removed instead of
            // being set.
            if (original == null) Variables.Unset(k); // was undefined before
            else Variables.Set(k, original);
        }
    }

    // ── GMCP packet ingestion ─────────────────────────────────────────────────

    /// <summary>
    /// Called when a GMCP packet arrives from the server.
    /// Stores the raw JSON payload as a variable ${gmcp[package][...lowercase...]}
    /// and fires the #EVENT gmcp.{Package} so user scripts can respond.
    ///
    /// Package "char.vitals" → variable ${gmcp[char][vitals]}, event gmcp.char.vitals
    /// Package "char.items.list" → variable ${gmcp[char][items][list]}, event gmcp.char.items.list
    /// </summary>
    public void HandleGmcpPacket(string package, string json)
    {
        // 1 — store as a variable
        var varPrefix = GmcpPackageToVarPrefix(package);
        // The raw JSON is stored first, so the variable exists even when the parsing below fails.
        Variables.Set(varPrefix, json);

        // 1b — expose sub-field scalars so ${gmcp[room][info][num]} works for strings/numbers
        if (!string.IsNullOrWhiteSpace(json))
        try
        {
            // Sub-variables and map sync apply only to object roots. The catch swallows any
            // exception from parsing, SetJsonSubVars or the map sync, while the engine
            // notification and the event still happen. The event name keeps the package's original
            // case, unlike the variable.
            using var doc = System.Text.Json.JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                SetJsonSubVars(varPrefix, doc.RootElement);

                MaybeSyncMapRoomFromGmcp(package, doc.RootElement);
            }
        }
        catch { /* malformed JSON — just leave the raw variable */ }

        // 2 — notify all registered engines
        foreach (var engine in _engines.Values)
            engine.OnGmcpPacket(package, json);

        // 3 — fire #EVENT so user scripts can react
        FireEvent($"gmcp.{package}", json);
    }

    /// <summary>
    /// Each dot-separated segment is lowercased and wrapped in brackets. An empty segment gives
    /// "[]", so "a..b" becomes "gmcp[a][][b]".
    /// </summary>
    private static string GmcpPackageToVarPrefix(string package)
    {
        // "char.vitals" → "gmcp[char][vitals]"
        // "room.info"   → "gmcp[room][info]"
        var sb = new System.Text.StringBuilder("gmcp");
        foreach (var segment in package.Split('.'))
        {
            sb.Append('[');
            foreach (var ch in segment) sb.Append(char.ToLowerInvariant(ch));
            sb.Append(']');
        }
        return sb.ToString();
    }

    /// <summary>
    /// GMCP Room.Info makes the room it names (by its number) the current room. An unknown room is
    /// created with the packet's name, area and exits; an exit to an unknown number makes an
    /// unnamed room that is filled in when the packet for it arrives.
    /// </summary>
    private void MaybeSyncMapRoomFromGmcp(string package, System.Text.Json.JsonElement root)
    {
        // Acts only with a map loaded and a package equal to "Room.Info", ignoring case.
        if (ActiveMap is null || !package.Equals("Room.Info", StringComparison.OrdinalIgnoreCase)) return;
        // String values are taken as they are; other kinds use their raw JSON text, so a numeric
        // num of 1234 becomes "1234".
        static string? Text(System.Text.Json.JsonElement e) =>
            e.ValueKind == System.Text.Json.JsonValueKind.String ? e.GetString() : e.GetRawText();
        // A packet with no num, or an empty one, leaves the map untouched.
        if (!root.TryGetProperty("num", out var num) || Text(num) is not { Length: > 0 } vnum) return;

        // Finds a room by a linear search over all rooms, or adds a new room with a fresh id, so
        // an exit target gets a placeholder until its own packet arrives.
        MapRoom RoomByVnum(string v)
        {
            if (ActiveMap.Rooms.Values.FirstOrDefault(r => r.Vnum == v) is { } known) return known;
            var created = new MapRoom { Id = ActiveMap.NewId(), Vnum = v };
            return ActiveMap.Rooms[created.Id] = created;
        }
        var room = RoomByVnum(vnum);

        // Details are filled in only while the room still has the default name from a fresh
        // MapRoom, so a room named once is not overwritten by later packets.
        if (room.Name == new MapRoom().Name)
        {
            if (root.TryGetProperty("name", out var name)) room.Name = Text(name) ?? room.Name;
            // "zone" is used when "area" is absent, and a missing value becomes an empty string.
            if (root.TryGetProperty("area", out var area) || root.TryGetProperty("zone", out area)) room.Area = Text(area) ?? "";
            // Exits must be an object mapping a direction to a target number. Directions go
            // through NormalizeDir, and a repeated direction overwrites the earlier exit.
            if (root.TryGetProperty("exits", out var exits) && exits.ValueKind == System.Text.Json.JsonValueKind.Object)
                foreach (var exit in exits.EnumerateObject())
                    if (Text(exit.Value) is { Length: > 0 } target)
                        room.Exits[NormalizeDir(exit.Name)] = new MapExit { TargetId = RoomByVnum(target).Id };
        }

        // History is pushed only on a real move, so a repeated packet for the same room adds
        // nothing.
        if (ActiveMap.CurrentRoomId is { } previous && previous != room.Id) ActiveMap.PushHistory(previous);
        // The display is recentred on the new room at level 0, and MapUpdated lets views redraw.
        ActiveMap.CurrentRoomId = room.Id;
        ActiveMap.DisplayCenterRoomId = room.Id;
        ActiveMap.DisplayZ = 0;
        MapUpdated?.Invoke();
    }

    // ── #help ─────────────────────────────────────────────────────────────────

    private void ExecHelp(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            ShowHelpIndex();
            return;
        }

        // The keyword is substituted, uppercased and trimmed before the lookup.
        var keyword = SubstituteAll(cmd.Args[0]).ToUpperInvariant().Trim();

        // A topic that starts with the keyword is tried first, then one that contains it, both
        // ignoring case; the first hit in table order wins.
        var entry = Array.Find(_helpTable, e =>
            e.Topic.StartsWith(keyword, StringComparison.OrdinalIgnoreCase));

        // Array.Find returns the default tuple when nothing matches, so comparing against it
        // detects a miss.
        if (entry == default((string, string, string)))
            entry = Array.Find(_helpTable, e =>
                e.Topic.Contains(keyword, StringComparison.OrdinalIgnoreCase));

        if (entry == default((string, string, string)))
        {
            Echo($"[Help] No help found for '{keyword}'. Type #help for a list of topics.");
            return;
        }

        Echo($"<088>─── {entry.Topic} ───────────────────────────────────");
        Echo(ConvertTinTinColors(entry.Body));
        // The see-also line is printed only for entries that have one.
        if (!string.IsNullOrEmpty(entry.See))
            Echo(ConvertTinTinColors($"<088>\n<fyc>See also<088>: {entry.See}"));
        Echo("<088>──────────────────────────────────────────────────");
    }

    private void ShowHelpIndex()
    {
        Echo("<088>──────────────────────── HELP ────────────────────────────────");
        // Topics are sorted and printed five per row, each padded to 16 characters; longer names
        // are not cut.
        var names = _helpTable.Select(e => e.Topic).OrderBy(n => n).ToList();
        var sb    = new System.Text.StringBuilder();
        var col   = 0;
        foreach (var name in names)
        {
            sb.Append(name.PadRight(16));
            col++;
            if (col == 5)
            {
                Echo(sb.ToString());
                sb.Clear();
                col = 0;
            }
        }
        // The last row, if it holds fewer than five topics, is printed here.
        if (sb.Length > 0) Echo(sb.ToString());
        Echo("<088>──────────────────────────────────────────────────────────────");
        Echo("Type <fyc>#help {topic}<088> for details on a specific command or topic.");
    }
    // ── Pattern helpers ───────────────────────────────────────────────────────

    private static string StripAnsi(string text) => _ansiRx.Replace(text, string.Empty);

    /// <summary>
    /// Converts a TinTin-pattern to a raw regex string (no match timeout applied).
    /// </summary>
    internal static string TtPatternToRegexString(string pattern)
    {
        // A pattern starting with "~{" and ending with "}", or starting with "~", is already a
        // regex and passes through without escaping.
        if (pattern.StartsWith("~{") && pattern.EndsWith('}'))
            return pattern[2..^1];
        if (pattern.StartsWith('~'))
            return pattern[1..];

        var sb = new System.Text.StringBuilder();
        for (var i = 0; i < pattern.Length; i++)
        {
            var c = pattern[i];
            // For example, "%1 tells you %2" becomes "(.+?) tells you (.+)", because %1 is lazy
            // and %2 is at the end.
            if (c == '%' && i + 1 < pattern.Length)
            {
                switch (pattern[i + 1])
                {
                    case '*': sb.Append("(.*)"); i++; continue;
                    case '0': sb.Append("(.*)"); i++; continue;   // %0 = whole line
                    // "%%" gives a literal percent sign; '%' before any other character, or a
                    // trailing '%', falls through and is copied as is.
                    case '%': sb.Append('%');      i++; continue;
                    case 'd': sb.Append(@"(\d+)"); i++; continue;
                    case 'a': sb.Append(@"([a-zA-Z]+)"); i++; continue;
                    case 's': sb.Append(@"(\s+)"); i++; continue;
                    case 'w': sb.Append(@"(\w+)"); i++; continue;
                    case >= '1' and <= '9':
                        // %1-%9: lazy capture, except at the end, where it takes the rest of the line
                        sb.Append(i + 2 == pattern.Length ? "(.+)" : "(.+?)");
                        i++; continue;
                }
            }
            // "*" matches anything, not captured; a leading "^" and a trailing "$" anchor the pattern
            if (c == '*') { sb.Append(".*"); continue; }
            // Only a '^' in the first position and a '$' in the last act as anchors; anywhere else
            // they are escaped below.
            if ((c == '^' && i == 0) || (c == '$' && i == pattern.Length - 1)) { sb.Append(c); continue; }
            // escape regex metachar
            if (@".^$+?{}()[]|\".Contains(c)) sb.Append('\\');
            sb.Append(c);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Converts a TinTin-pattern to a compiled Regex with no timeout.
    /// </summary>
    private static System.Text.RegularExpressions.Regex TtPatternToRegex(string pattern)
        => new(TtPatternToRegexString(pattern),
               System.Text.RegularExpressions.RegexOptions.IgnoreCase |
               System.Text.RegularExpressions.RegexOptions.Compiled  |
               System.Text.RegularExpressions.RegexOptions.Singleline);

    /// <summary>
    /// #switch pattern matching semantics:
    ///   %*        — match anything (wildcard)
    ///   no wildcard — exact match (case-insensitive)
    ///   with %    — full TinTin wildcard match
    /// </summary>
    private static bool TinTinWildMatch(string pattern, string value)
    {
        // "%*" matches anything, and a pattern without '%' must equal the value, ignoring case.
        if (pattern == "%*") return true;
        if (!pattern.Contains('%')) return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);
        // The regex is unanchored and built anew on each call, so "n%*" becomes "n(.*)" and
        // matches any value containing an 'n'.
        return TtPatternToRegex(pattern).IsMatch(value);
    }

    /// <summary>
    /// Output is suppressed while _quietDepth is above zero.
    /// </summary>
    private void QuietEcho(string text) { if (_quietDepth == 0) Echo(text); }

    private void Warn(ScriptCommand cmd, string hint)
    {
        // The warning is always logged, even when the echo is suppressed.
        _log.LogWarning("#{Cmd} {Hint} (line {Line})", cmd.HashCommand, hint, cmd.LineNumber);
        QuietEcho($"[Script] #{cmd.HashCommand} {hint}");
    }

    /// <summary>
    /// Returns the contents of each top-level brace group, keeping nested braces and skipping text
    /// outside them. For example, "{a}{b {c}} x" gives "a" and "b {c}".
    /// </summary>
    private static IEnumerable<string> ExtractBraceItems(string text)
    {
        var results = new List<string>();
        var i = 0;
        while (i < text.Length)
        {
            if (text[i] == '{')
            {
                var depth = 1;
                var start = i + 1;
                i++;
                while (i < text.Length && depth > 0)
                {
                    if (text[i] == '{') depth++;
                    else if (text[i] == '}') depth--;
                    // On the closing brace i stays put, so the slice below ends just before it.
                    if (depth > 0) i++;
                }
                // An unclosed group runs to the end of the text and becomes the last item.
                results.Add(text[start..i]);
                i++; // skip closing }
            }
            else i++;
        }
        return results;
    }
}
