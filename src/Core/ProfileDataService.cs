using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace brimeVel.Client.Core;

// ── Plain-old DTOs (JSON-serializable) ───────────────────────────────────────

public class ProfileData
{
    public List<AliasRecord>    Aliases    { get; set; } = [];
    public List<TriggerRecord>  Triggers   { get; set; } = [];
    public Dictionary<string, string> Variables { get; set; } = [];
    public Dictionary<string, string> Macros     { get; set; } = [];
    public Dictionary<string, string> MacroEngines { get; set; } = []; // non-TinTin engine overrides
    public List<EventRecord>    Events     { get; set; } = [];
    public List<TickerDefinition> Tickers  { get; set; } = [];
}

public record AliasRecord(string Name, string Body, string Class, string Engine = "TinTin");
/// <summary>Regex is the pattern as compiled, so a reloaded trigger matches the lines it matched before.</summary>
public record TriggerRecord(string Pattern, string Action, bool IsGag, double Priority, string Class, string Engine = "TinTin", string? Regex = null);
public record EventRecord(string Name, string Body, string Class);

// ── Service ───────────────────────────────────────────────────────────────────

public static class ProfileDataService
{
    private static string Dir =>
        EnsureDir(Path.Combine(AppPaths.DataDir, "profiles"));

    private static readonly JsonSerializerOptions _opts =
        new() { WriteIndented = true };

    // ── Path helpers ─────────────────────────────────────────────────────────

    public static string GetPath(Guid id) =>
        Path.Combine(Dir, $"{id}.json");

    // ── Load / Save ───────────────────────────────────────────────────────────

    public static ProfileData Load(Guid id)
    {
        // Any read or parse failure yields empty data rather than an error, so a corrupt file
        // looks like a new profile; the file is first copied to .bak, so a later Save cannot lose it.
        try
        {
            var path = GetPath(id);
            if (!File.Exists(path)) return new ProfileData();
            // A file holding the JSON literal null deserializes to null and is replaced by empty
            // data.
            return JsonSerializer.Deserialize<ProfileData>(File.ReadAllText(path), _opts) ?? new ProfileData();
        }
        catch
        {
            try { File.Copy(GetPath(id), GetPath(id) + ".bak", overwrite: true); } catch { }
            return new ProfileData();
        }
    }

    // Save all runtime (user-created) definitions — skips file-sourced ones.
    public static void Save(Guid id, ScriptInterpreter interpreter)
    {
        // Variables, macros and events are saved whatever their source; only aliases and triggers
        // filter out file-sourced entries.
        var data = new ProfileData
        {
            Aliases = interpreter.Aliases.GetAll()
                .Where(a => a.SourceFile is null)
                .Select(a => new AliasRecord(a.Name, a.Body, a.Class, a.Engine))
                .ToList(),

            Triggers = interpreter.Triggers.GetAll()
                .Where(t => t.SourceFile is null)
                .Select(t => new TriggerRecord(t.PatternSource, t.Action, t.IsGag, t.Priority, t.Class, t.Engine, t.Pattern.ToString()))
                .ToList(),

            Variables = interpreter.Variables.GetAll()
                .ToDictionary(kv => kv.Key, kv => kv.Value),

            Macros = interpreter.GetMacros()
                .ToDictionary(m => m.Key, m => m.Body),

            MacroEngines = interpreter.GetMacros()
                .Where(m => !string.Equals(m.Engine, "TinTin", StringComparison.OrdinalIgnoreCase))
                .ToDictionary(m => m.Key, m => m.Engine),

            Events = interpreter.GetEvents()
                .Select(e => new EventRecord(e.Name, e.Body, e.Class))
                .ToList(),

            Tickers = interpreter.GetTickers().ToList(),
        };

        // Overwrites the whole file; a failure midway can leave it truncated, which Load then
        // treats as empty.
        File.WriteAllText(GetPath(id), JsonSerializer.Serialize(data, _opts));
    }

    // ── Apply on connect ──────────────────────────────────────────────────────

    public static void Apply(ProfileData data, ScriptInterpreter interpreter)
    {
        // Passing null as the source marks restored definitions as user-created, so a later Save
        // writes them back. Triggers and events the session already holds (a reconnect in the same
        // tab) are not added again; aliases, variables and macros are keyed and replace themselves.
        foreach (var a in data.Aliases)
            interpreter.Aliases.Define(a.Name, a.Body, a.Class, null, a.Engine);

        var heldTriggers = interpreter.Triggers.GetAll();
        foreach (var t in data.Triggers)
            if (heldTriggers.Any(h => h.PatternSource == t.Pattern && h.Action == t.Action && h.Class == t.Class)) continue;
            else if (t.Regex is null)
                interpreter.Triggers.Add(t.Pattern, t.Action, t.IsGag, t.Priority, t.Class, null, t.Engine);
            else
                interpreter.Triggers.Add(t.Pattern, new System.Text.RegularExpressions.Regex(t.Regex,
                    System.Text.RegularExpressions.RegexOptions.IgnoreCase | System.Text.RegularExpressions.RegexOptions.Compiled),
                    t.Action, t.IsGag, t.Priority, t.Class, null, t.Engine);

        foreach (var kv in data.Variables)
            interpreter.Variables.Set(kv.Key, kv.Value, null);

        // Macros are keyed by name; an engine entry whose key has no macro is ignored.
        foreach (var kv in data.Macros)
        {
            var engine = data.MacroEngines.TryGetValue(kv.Key, out var e) ? e : "TinTin";
            interpreter.SetMacro(kv.Key, kv.Value, engine);
        }

        // Events go through the interpreter so subscriptions are set up correctly
        var heldEvents = interpreter.GetEvents();
        foreach (var e in data.Events)
            if (!heldEvents.Any(h => h.Name == e.Name && h.Body == e.Body))
                interpreter.Execute($"#event {{{e.Name}}} {{{e.Body}}}");

        // A ticker replaces the one of the same name; a paused one stays paused.
        foreach (var t in data.Tickers)
        {
            interpreter.CreateTicker(t.Name, t.Body, t.Seconds, t.Engine, t.Class);
            if (!t.Enabled) interpreter.SetTickerEnabled(t.Name, false);
        }
    }

    // ── Helpers ───────────────────────────────────────────────────────────────

    private static string EnsureDir(string path)
    {
        Directory.CreateDirectory(path);
        return path;
    }
}
