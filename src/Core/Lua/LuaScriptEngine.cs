/*
 * Hosts one NLua state for the script interpreter. The constructor registers every private
 * instance method carrying LuaName as a Lua global, builds a setter that stores whole numbers as
 * Lua integers, and creates the gmcp table and raiseEvent. Calls from the IScriptEngine members
 * into Lua go through Run, which holds _lock and turns any exception into a red echo. Event
 * handlers and link callbacks stay as LuaFunction references until Dispose releases them together
 * with the state.
 */
using System.Reflection;
using System.Text.Json;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using NLua;

namespace brimeVel.Client.Core.Lua;

/// <summary>
/// The Lua engine (NLua). It runs the bodies whose engine is "Lua" and gives Lua code the
/// interpreter's engine-facing members as plain global functions; README lists them.
/// A Lua error is shown as an error line and never leaves this class.
/// </summary>
public sealed class LuaScriptEngine : IScriptEngine, IDisposable
{
    private readonly ScriptInterpreter _interpreter;
    private readonly ILogger<LuaScriptEngine> _log;
    /// <summary>
    /// The one Lua state that every call shares; _lock serialises access to it and to both
    /// dictionaries.
    /// </summary>
    private readonly NLua.Lua _lua = new();
    private readonly object _lock = new();
    /// <summary>
    /// Handlers per event name, matched ignoring case and kept in registration order; registering
    /// the same function twice makes it run twice.
    /// </summary>
    private readonly Dictionary<string, List<LuaFunction>> _eventHandlers = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Link ids from EchoLink map to their callbacks; an entry stays until Dispose, so an old link
    /// still works when clicked later.
    /// </summary>
    private readonly Dictionary<string, LuaFunction> _links = new(StringComparer.Ordinal);
    private readonly LuaTable _gmcp;
    private readonly LuaFunction _setField;

    public string Name => "Lua";

    public LuaScriptEngine(ScriptInterpreter interpreter, ILogger<LuaScriptEngine>? logger = null)
    {
        _interpreter = interpreter;
        _log = logger ?? NullLogger<LuaScriptEngine>.Instance;
        _lua.State.Encoding = System.Text.Encoding.UTF8;

        // Adding a Lua function needs only a private instance method with the attribute; its
        // LuaName becomes the global's name.
        foreach (var method in typeof(LuaScriptEngine).GetMethods(BindingFlags.Instance | BindingFlags.NonPublic))
            if (method.GetCustomAttribute<LuaNameAttribute>() is { } name)
                _lua.RegisterFunction(name.Name, this, method);

        // NLua hands every number over as a float; whole ones are stored as Lua integers.
        _setField = (LuaFunction)_lua.DoString(
            "return function(t, k, v) if type(v) == 'number' then v = math.tointeger(v) or v end t[k] = v end")[0];
        // The engine keeps its own reference to this table, so if Lua code assigns a new table to
        // the global gmcp, incoming packets still go to the old one.
        _gmcp = NewTable();
        _lua["gmcp"] = _gmcp;
        // Packs the varargs into one table for __raiseEvent: raiseEvent("hit", 5) reaches
        // FireEvent as name "hit" with args ["5"].
        _lua.DoString("function raiseEvent(name, ...) __raiseEvent(name, {...}) end");
    }

    // ── IScriptEngine ───────────────────────────────────────────────────────

    public void Execute(string body) => Run(() => _lua.DoString(body, "lua"));

    public void ExecuteTrigger(string? triggerId, string body, string[] captures, string line, bool isPrompt) => Run(() =>
    {
        // The table is 1-based, so captures ["kill orc", "orc"] become matches[1] = "kill orc" and
        // matches[2] = "orc"; disposing releases only the .NET handle, and the table stays
        // reachable from the global.
        using (var matches = NewTable())
        {
            for (int i = 0; i < captures.Length; i++) matches[i + 1] = captures[i];
            _lua["matches"] = matches;
        }
        // These globals keep their values after the body, so later code sees the last trigger's
        // line until the next one overwrites it.
        _lua["line"] = line;
        _lua["isPrompt"] = isPrompt;
        _lua["triggerId"] = triggerId;
        _lua.DoString(body, "trigger");
    });

    public void OnEvent(string name, string[] args)
    {
        List<LuaFunction> handlers;
        lock (_lock)
        {
            if (!_eventHandlers.TryGetValue(name, out var list)) return;
            // Copies the list under the lock, so a handler that calls onEvent does not change the
            // list being iterated; each handler runs in its own Run, so one failing does not stop
            // the rest.
            handlers = list.ToList();
        }
        foreach (var handler in handlers)
            Run(() => handler.Call([name, .. args]));
    }

    public void OnGmcpPacket(string package, string json) => Run(() =>
    {
        // Falls back to the raw text, so empty, whitespace or non-JSON data is stored as a string.
        object? value = json;
        if (!string.IsNullOrWhiteSpace(json))
        {
            try
            {
                using var doc = JsonDocument.Parse(json);
                value = ToLua(doc.RootElement);
            }
            catch (JsonException) { /* not JSON: keep the text */ }
        }
        // The package name is a single key: "Char.Vitals" sets gmcp["Char.Vitals"] rather than a
        // nested table, and each packet replaces that key's previous value.
        Assign(_gmcp, package, value);
    });

    public void OnLinkClicked(string linkId)
    {
        LuaFunction? callback;
        lock (_lock) _links.TryGetValue(linkId, out callback);
        // An unknown id does nothing.
        if (callback is not null) Run(() => callback.Call(linkId));
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // Taking the lock means no Run is inside the state while its handles and the state are
            // freed.
            foreach (var handler in _eventHandlers.Values.SelectMany(h => h).Concat(_links.Values)) handler.Dispose();
            _gmcp.Dispose();
            _setField.Dispose();
            _lua.Dispose();
        }
    }

    // ── Functions Lua code calls ─────────────────────────────────────────────

    [LuaName("echo")]         private void Echo(object? text) => _interpreter.EngineEcho(Text(text));
    [LuaName("send")]         private void Send(object? text) => _interpreter.EngineSend(Text(text));
    [LuaName("sendGmcp")]     private void SendGmcp(string package, object? json) => _interpreter.EngineSendGmcp(package, Text(json));
    [LuaName("disconnect")]   private void Disconnect() => _interpreter.EngineRequestDisconnect();
    [LuaName("gag")]          private void Gag() => _interpreter.RequestGagCurrentLine();
    [LuaName("replaceLine")]  private void ReplaceLine(object? text) => _interpreter.RequestLineOverride(Text(text));
    [LuaName("execute")]      private void ExecuteTinTin(string commands) => _interpreter.Execute(commands);
    [LuaName("getVar")]       private string? GetVar(string name) => _interpreter.Variables.Get(name);
    [LuaName("setVar")]       private void SetVar(string name, object? value) => _interpreter.Variables.Set(name, Text(value));
    [LuaName("delay")]        private string Delay(double seconds, string code) => _interpreter.CreateDelay(null, seconds, code, Name);
    [LuaName("undelay")]      private bool Undelay(string id) => _interpreter.ExecUndelay(id);
    [LuaName("ticker")]       private void Ticker(string name, double seconds, string code) => _interpreter.CreateTicker(name, code, seconds, Name);
    [LuaName("enableTicker")] private bool EnableTicker(string name, bool enabled) => _interpreter.SetTickerEnabled(name, enabled);
    [LuaName("removeTicker")] private bool RemoveTicker(string name) => _interpreter.RemoveTicker(name);
    [LuaName("macro")]        private void Macro(string key, string code) => _interpreter.SetMacro(key, code, Name);
    [LuaName("enableMacro")]  private bool EnableMacro(string key, bool enabled) => _interpreter.SetMacroEnabled(key, enabled);
    [LuaName("trigger")]      private string Trigger(string pattern, string code) => _interpreter.Triggers.Add(pattern, code, engine: Name);
    [LuaName("removeTrigger")] private bool RemoveTrigger(string idOrPattern) => _interpreter.Triggers.Remove(idOrPattern);
    [LuaName("enableTrigger")] private bool EnableTrigger(string id, bool enabled) => _interpreter.Triggers.SetEnabled(id, enabled);
    [LuaName("alias")]        private void Alias(string name, string code) => _interpreter.Aliases.Define(name, code, null, null, Name);
    [LuaName("__raiseEvent")] private void RaiseEvent(string name, LuaTable args) =>
        _interpreter.FireEvent(name, args.Values.Cast<object?>().Select(Text).ToArray());

    [LuaName("onEvent")]
    private void AddEventHandler(string name, LuaFunction handler)
    {
        lock (_lock)
        {
            // The first handler for a name creates its list.
            if (!_eventHandlers.TryGetValue(name, out var list)) _eventHandlers[name] = list = new();
            list.Add(handler);
        }
    }

    /// <summary>Shows text as a link that calls <paramref name="onClick"/> when clicked.</summary>
    [LuaName("echoLink")]
    private void EchoLink(object? text, LuaFunction onClick)
    {
        // The id is "lua:" plus 32 hex digits, unique per call, so the same text echoed twice
        // gives two separate links.
        string id = "lua:" + Guid.NewGuid().ToString("N");
        lock (_lock) _links[id] = onClick;
        // Wraps the text in an OSC 8 hyperlink whose target is the id; OnLinkClicked receives that
        // id and looks up the callback.
        _interpreter.EngineEcho($"\x1b]8;;{id}\x1b\\{Text(text)}\x1b]8;;\x1b\\");
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private void Run(Action action)
    {
        try
        {
            // Monitor locks are re-entrant, so Lua calling execute, which leads back into a Lua
            // body on the same thread, does not deadlock.
            lock (_lock) action();
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Lua error");
            // Only the message is echoed, in red through SGR 31; the full exception goes to the
            // log.
            _interpreter.EngineEcho($"\x1b[31m[Lua] {ex.Message}\x1b[0m");
        }
    }

    /// <summary>
    /// Nil becomes "", booleans are written as Lua spells them, and doubles use the invariant
    /// culture, so 1.5 is never written as "1,5".
    /// </summary>
    private static string Text(object? value) => value switch
    {
        null => string.Empty,
        bool b => b ? "true" : "false",
        double d => d.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? string.Empty,
    };

    private LuaTable NewTable()
    {
        // Reuses the scratch global "__new"; each call overwrites it and returns a fresh table
        // handle.
        _lua.NewTable("__new");
        return _lua.GetTable("__new");
    }

    /// <summary>Stores the value, then releases the reference a nested table held, so no finalizer calls into Lua.</summary>
    private void Assign(LuaTable table, object key, object? value)
    {
        // Goes through the Lua setter, so 3.0 is stored as integer 3 while 2.5 stays a float.
        _setField.Call(table, key, value);
        (value as LuaTable)?.Dispose();
    }

    private object? ToLua(JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
            {
                var table = NewTable();
                foreach (var prop in element.EnumerateObject()) Assign(table, prop.Name, ToLua(prop.Value));
                return table;
            }
            case JsonValueKind.Array:
            {
                var table = NewTable();
                // Arrays become 1-based tables: [10, 20] gives t[1] = 10 and t[2] = 20.
                long index = 1;
                foreach (var item in element.EnumerateArray()) Assign(table, index++, ToLua(item));
                return table;
            }
            // Numbers arrive as doubles and become integers in Assign when whole; null and other
            // kinds give nil, which leaves that key unset.
            case JsonValueKind.Number: return element.GetDouble();
            case JsonValueKind.True: return true;
            case JsonValueKind.False: return false;
            case JsonValueKind.String: return element.GetString();
            default: return null;
        }
    }

    [AttributeUsage(AttributeTargets.Method)]
    private sealed class LuaNameAttribute(string name) : Attribute
    {
        public string Name { get; } = name;
    }
}
