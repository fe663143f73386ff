/*
 * Implements the interpreter's # commands as Exec methods, each taking one parsed ScriptCommand.
 * Most arguments go through SubstituteAll before use, while stored command bodies such as a
 * button's commands or #all's argument are kept raw. Output goes through Echo or Warn, and traffic
 * through the SendToMud and SendGmcp delegates, which may be unset; then nothing is sent. The
 * #path subcommands share _findPath, _findPathPos and _pathMapping, and timed work is brought back
 * through UiPost when that is set.
 */
using System.Diagnostics;
using System.Text;

namespace brimeVel.Client.Core;

/// <summary>
/// The command handlers the dispatch switch names, and the helpers the timers call.
/// </summary>
public sealed partial class ScriptInterpreter
{
    /// <summary>True while #ignore has turned off the kind ("action", "alias", …).</summary>
    private bool IsIgnored(string kind) => _ignoreFlags.TryGetValue(kind, out var on) && on;

    /// <summary>
    /// Runs a fired ticker or delay body with the engine it was created with. Timers fire on pool
    /// threads, so the body is posted through UiPost when that is set.
    /// </summary>
    private void ExecuteEngineScript(string body, TriggerEngine triggers, VariableScope variables, string engine = "TinTin")
    {
        // The local function captures body and engine, so UiPost gets a plain Action; without
        // UiPost the body runs on the calling timer thread.
        void Run() => Dispatch(body, engine);
        if (UiPost is not null) UiPost(Run);
        else Run();
    }

    /// <summary>
    /// Joins the arguments from index from with single spaces, then substitutes once: args {a b}
    /// and {c} give "a b c".
    /// </summary>
    private string JoinArgs(ScriptCommand cmd, int from = 0) =>
        SubstituteAll(string.Join(" ", cmd.Args.Skip(from)));

    // ---- #showme {text} ------------------------------------------------------

    private void ExecShowme(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {text}"); return; }
        // Colour codes are converted after substitution, so a variable's value may carry them too.
        Echo(ConvertTinTinColors(JoinArgs(cmd)));
    }

    // ---- #send {text} — straight to the MUD, no alias expansion -----------------

    private void ExecSend(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {text}"); return; }
        // Goes straight to SendToMud; with no handler set nothing is sent and no warning is shown.
        SendToMud?.Invoke(JoinArgs(cmd));
    }

    // ---- #gmcp {package} {data} ----------------------------------------------

    private void ExecGmcp(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {package} [data]"); return; }
        string package = SubstituteAll(cmd.Args[0]);
        // data is null when no second argument is given, and is passed on that way.
        string? data = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]) : null;
        SendGmcp?.Invoke(package, data!);
    }

    // ---- #all {commands} — one session here, so it runs them as usual ---------

    private void ExecAll(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {commands}"); return; }
        // The argument is not substituted here; Execute parses and runs it as a full script.
        Execute(cmd.Args[0]);
    }

    // ---- #ignore [{actions|aliases}] {on|off} --------------------------------

    private void ExecIgnore(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1)
        {
            Echo($"[Ignore] actions {(IsIgnored("action") ? "on" : "off")}, aliases {(IsIgnored("alias") ? "on" : "off")}");
            return;
        }
        string first = SubstituteAll(cmd.Args[0]).ToLowerInvariant();
        // A lone switch applies to actions: "#ignore on" and "#ignore toggle" both set the action
        // flag.
        bool firstIsSwitch = first is "on" or "off" or "toggle";
        // Unknown kinds are kept as typed, so "#ignore macros on" stores a flag under "macros".
        string kind = firstIsSwitch ? "action" : first switch
        {
            "actions" or "action" or "triggers" or "trigger" or "gags" or "gag" => "action",
            "aliases" or "alias" => "alias",
            _ => first,
        };
        // A missing or unrecognised state toggles the flag.
        string state = firstIsSwitch ? first : cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]).ToLowerInvariant() : "toggle";
        bool on = state switch { "on" => true, "off" => false, _ => !IsIgnored(kind) };
        _ignoreFlags[kind] = on;
        Echo($"[Ignore] {kind} ignoring is now {(on ? "on" : "off")}.");
    }

    // ---- #message {type} {on|off} / #message {type} {text} --------------------

    private void ExecMessage(ScriptCommand cmd)
    {
        string type = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : string.Empty;
        if (type.Length == 0) { Warn(cmd, "requires {type} [text|on|off]"); return; }
        // A type that was never set counts as enabled.
        bool enabled = !_messageEnabled.TryGetValue(type, out var e) || e;
        string text = cmd.Args.Count > 1 ? JoinArgs(cmd, 1) : string.Empty;
        switch (text.ToLowerInvariant())
        {
            // A bare "#message type" flips the type's current state.
            case "":
                _messageEnabled[type] = !enabled;
                Echo($"[Message] {type} messages {(!enabled ? "on" : "off")}.");
                break;
            case "on" or "off":
                _messageEnabled[type] = text.Equals("on", StringComparison.OrdinalIgnoreCase);
                Echo($"[Message] {type} messages {text.ToLowerInvariant()}.");
                break;
            default:
                // Text shows only when both the type and "all" are enabled, with the type
                // capitalised: "#message combat {hit}" shows "[Combat] hit".
                if (enabled && _messageEnabled.GetValueOrDefault("all", true))
                    Echo(ConvertTinTinColors($"[{char.ToUpperInvariant(type[0])}{type[1..]}] {text}"));
                break;
        }
    }

    // ---- #button {name} {commands} / #unbutton {name} -------------------------

    private void ExecButton(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0)
        {
            if (_buttons.Count == 0) { Echo("[Button] No buttons defined."); return; }
            // Listing shows each command as stored, unsubstituted.
            foreach (var (name, (command, _)) in _buttons)
                Echo($"  #button {{{name}}} {{{command}}}");
            return;
        }
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name} {commands}"); return; }
        // The name is substituted but the commands are stored raw, with the class current at
        // definition; reusing a name replaces that button.
        _buttons[SubstituteAll(cmd.Args[0])] = (cmd.Args[1], _currentClass);
        ButtonsChanged?.Invoke();
    }

    /// <summary>The #button buttons, by name, with the commands each runs.</summary>
    public IReadOnlyList<(string Name, string Command)> GetButtons() =>
        _buttons.Select(kv => (kv.Key, kv.Value.Command)).ToList();

    private void ExecUnbutton(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {name}"); return; }
        _buttons.Remove(SubstituteAll(cmd.Args[0]));
        ButtonsChanged?.Invoke();
    }

    // ---- #scan {pattern} — search the whole scrollback ----------------------

    private void ExecScan(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {pattern}"); return; }
        if (GetScrollback == null) { Echo("[Scan] Scrollback not available."); return; }
        string pattern = SubstituteAll(cmd.Args[0]);
        System.Text.RegularExpressions.Regex re;
        // A pattern that fails to convert to a regex is reported and nothing is searched.
        try { re = TtPatternToRegex(pattern); }
        catch { Warn(cmd, "invalid pattern: " + pattern); return; }
        // int.MaxValue asks for the whole scrollback; lines are matched with ANSI codes stripped
        // but echoed with their colours.
        var matches = GetScrollback(int.MaxValue).Where(l => re.IsMatch(StripAnsi(l))).ToList();
        if (matches.Count == 0) { Echo("[Scan] No matches for: " + pattern); return; }
        foreach (var line in matches) Echo(line);
    }

    // ---- #textin {file} — send each line as if typed --------------------------

    private void ExecTextin(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {filename}"); return; }
        var path = ResolvePath(SubstituteAll(cmd.Args[0]));
        if (!File.Exists(path)) { Echo($"[Textin] File not found: {path}"); return; }
        // Each line, blank ones included, goes straight to SendToMud without alias or command
        // processing.
        foreach (var line in File.ReadAllLines(path, Encoding.UTF8))
            SendToMud?.Invoke(line);
    }

    // ---- #system {command} / #script {variable} {command} ---------------------

    private static ProcessStartInfo ShellCommand(string command) =>
        OperatingSystem.IsWindows()
            ? new ProcessStartInfo("cmd.exe", ["/c", command])
            : new ProcessStartInfo("/bin/sh", ["-c", command]);

    /// <summary>
    /// The joined arguments run under cmd /c or /bin/sh -c; the process handle is disposed at once
    /// without waiting, so output is not captured.
    /// </summary>
    private void ExecSystem(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {command}"); return; }
        var info = ShellCommand(JoinArgs(cmd));
        info.UseShellExecute = false;
        try { Process.Start(info)?.Dispose(); }
        catch (Exception ex) { Echo($"[System] Error: {ex.Message}"); }
    }

    private void ExecScript(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {variable} {command}"); return; }
        string variable = SubstituteAll(cmd.Args[0]);
        var info = ShellCommand(JoinArgs(cmd, 1));
        info.UseShellExecute = false;
        info.RedirectStandardOutput = true;
        try
        {
            // Reading all of stdout before WaitForExit keeps a child that fills the pipe from
            // blocking forever.
            using var process = Process.Start(info)!;
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            // Trailing line ends are removed: output "abc\r\n" stores "abc".
            Variables.Set(variable, output.TrimEnd('\r', '\n'), _currentClass);
        }
        catch (Exception ex) { Echo($"[Script] Error: {ex.Message}"); }
    }

    // ---- #path ---------------------------------------------------------------

    private void ExecPath(ScriptCommand cmd)
    {
        // With no arguments, #path shows the path.
        string sub = cmd.Args.Count > 0 ? SubstituteAll(cmd.Args[0]).ToLowerInvariant() : "show";
        // Arg gives "" for a missing index, so later checks need no bounds tests.
        string Arg(int i) => cmd.Args.Count > i ? SubstituteAll(cmd.Args[i]) : string.Empty;

        switch (sub)
        {
            case "create":
                _findPath = [];
                _findPathPos = 0;
                _pathMapping = true;
                Echo("[Path] Path created; moves are now recorded.");
                break;
            case "destroy":
                _findPath = [];
                _findPathPos = 0;
                _pathMapping = false;
                Echo("[Path] Path destroyed.");
                break;
            case "start":
                _pathMapping = true;
                Echo("[Path] Recording moves.");
                break;
            case "stop":
                _pathMapping = false;
                Echo("[Path] Stopped recording.");
                break;
            case "insert":
                if (cmd.Args.Count < 2) { Warn(cmd, "insert requires {forward} [backward]"); return; }
                // The backward step is "" when omitted.
                _findPath.Add(new PathStep(Arg(1), Arg(2)));
                break;
            case "delete":
                if (_findPath.Count > 0) _findPath.RemoveAt(_findPath.Count - 1);
                // Clamps the position so it never points past the shortened path.
                _findPathPos = Math.Min(_findPathPos, _findPath.Count);
                break;
            case "swap":
                // Reverses the order and flips each step: [n/s, e/w] becomes [w/e, s/n], walked
                // from the start.
                _findPath = _findPath.AsEnumerable().Reverse().Select(s => new PathStep(s.Backward, s.Forward)).ToList();
                _findPathPos = 0;
                break;
            case "zip":
                Echo($"[Path] {ZipPath(_findPath.Select(s => s.Forward).ToList())}");
                break;
            case "save":
            {
                if (cmd.Args.Count < 2) { Warn(cmd, "save requires {variable} [forward|backward]"); return; }
                // Any third argument starting with b, such as "b" or "backward", saves the
                // reversed backward steps, which retrace the path.
                bool backward = Arg(2).StartsWith("b", StringComparison.OrdinalIgnoreCase);
                var steps = backward ? _findPath.AsEnumerable().Reverse().Select(s => s.Backward) : _findPath.Select(s => s.Forward);
                Variables.Set(Arg(1), string.Join(";", steps), _currentClass);
                break;
            }
            case "load":
            {
                if (cmd.Args.Count < 2) { Warn(cmd, "load requires {variable}"); return; }
                // If no variable has that name, the text itself is parsed, so "#path load {n;e}"
                // works directly.
                var value = Variables.Get(Arg(1)) ?? Arg(1);
                // Steps that ReverseDir does not know get an empty backward step.
                _findPath = ParsePath(value).Select(d => new PathStep(d, ReverseDir(d) ?? string.Empty)).ToList();
                _findPathPos = 0;
                Echo($"[Path] Loaded {_findPath.Count} steps.");
                break;
            }
            case "get":
                if (cmd.Args.Count < 3) { Warn(cmd, "get requires {length|position} {variable}"); return; }
                // "position" in any case stores the position; any other word stores the length.
                Variables.Set(Arg(2), (Arg(1).ToLowerInvariant() == "position" ? _findPathPos : _findPath.Count).ToString(), _currentClass);
                break;
            case "walk":
                if (Arg(1).StartsWith("b", StringComparison.OrdinalIgnoreCase))
                {
                    if (_findPathPos == 0) { Echo("[Path] At the start of the path."); return; }
                    // Decrements first and then sends that step's Backward: at position 2 it sends
                    // step 1's Backward and leaves position at 1.
                    SendToMud?.Invoke(_findPath[--_findPathPos].Backward);
                }
                else
                {
                    if (_findPathPos >= _findPath.Count) { Echo("[Path] At the end of the path."); return; }
                    SendToMud?.Invoke(_findPath[_findPathPos++].Forward);
                    // END OF PATH fires only when a forward walk reaches the end.
                    if (_findPathPos == _findPath.Count) FireEvent("END OF PATH");
                }
                break;
            case "run":
            {
                var steps = _findPath.Skip(_findPathPos).Select(s => s.Forward).ToList();
                if (steps.Count == 0) { Echo("[Path] Nothing to run."); return; }
                // The position moves to the end before anything is sent, so a later walk reports
                // the end even while a delayed run is still sending.
                _findPathPos = _findPath.Count;
                // A missing or unparsable delay stays 0 and sends every step at once.
                double.TryParse(Arg(1), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double delay);
                if (delay <= 0)
                {
                    foreach (var step in steps) SendToMud?.Invoke(step);
                    FireEndOfRunEvents();
                }
                else _ = RunPathAsync(steps, delay);
                break;
            }
            case "show" or "list":
                if (_findPath.Count == 0) { Echo("[Path] The path is empty."); return; }
                Echo($"[Path] {_findPath.Count} steps, at {_findPathPos}{(_pathMapping ? ", recording" : "")}: {string.Join(";", _findPath.Select(s => s.Forward))}");
                break;
            default:
                Warn(cmd, $"unknown subcommand '{sub}'");
                break;
        }
    }

    /// <summary>Sends the steps one per <paramref name="delay"/> seconds, on the UI thread when there is one.</summary>
    private async Task RunPathAsync(List<string> steps, double delay)
    {
        foreach (var step in steps)
        {
            // ConfigureAwait(false) resumes on a pool thread, hence the ExecuteOnUi around each
            // send; the first step also waits one delay.
            await Task.Delay(TimeSpan.FromSeconds(delay)).ConfigureAwait(false);
            ExecuteOnUi(() => SendToMud?.Invoke(step));
        }
        ExecuteOnUi(FireEndOfRunEvents);
    }

    private void ExecuteOnUi(Action action)
    {
        if (UiPost is not null) UiPost(action);
        else action();
    }

    /// <summary>Writes steps as a speedwalk: n;n;n;e → 3ne (joined with ';' when a step is not a short direction).</summary>
    private static string ZipPath(IReadOnlyList<string> steps)
    {
        var runs = new List<string>();
        string? last = null;
        int count = 0;
        // The appended null is a sentinel that flushes the final run.
        foreach (var step in steps.Append(null))
        {
            // Equal consecutive steps grow the current run instead of starting a new one.
            if (step == last) { count++; continue; }
            if (last is not null) runs.Add(count > 1 ? $"{count}{last}" : last);
            last = step;
            count = 1;
        }
        // Counts are packed without separators only when ReverseDir knows every step: n;n;n;e
        // gives "3ne", while n;n;open door gives "2n;open door", and an empty path gives "".
        bool shortDirections = steps.All(d => ReverseDir(d) is not null);
        return string.Join(shortDirections ? "" : ";", runs);
    }
}
