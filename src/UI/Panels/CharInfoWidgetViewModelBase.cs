using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using brimeVel.Client.Core;

namespace brimeVel.Client.UI.Panels;

/// <summary>
/// Base class for all CharInfo widget view-models.
/// Implements INotifyPropertyChanged so WPF data-binding works.
/// Subclasses override UpdateFromJson() to refresh their display
/// when a matching GMCP package arrives.
/// </summary>
public abstract class CharInfoWidgetViewModelBase : INotifyPropertyChanged
{
    private bool _visible = true;

    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Widget type discriminator, e.g. "StatBar".</summary>
    public abstract string WidgetType { get; }

    /// <summary>
    /// Controls whether the WPF framework renders this widget.
    /// Mirrors CharInfoWidget.Visible so the viewmodel can
    /// be shown/hidden immediately when the panel is toggled.
    /// </summary>
    public bool Visible
    {
        get => _visible;
        // VisibilityState has no field of its own, so its change is raised here, and only when
        // Visible actually changed.
        set { if (Set(ref _visible, value)) Notify(nameof(VisibilityState)); }
    }

    /// <summary>
    /// Framework <see cref="System.Windows.Visibility"/> derived from
    /// <see cref="Visible"/>; a hidden widget is collapsed.
    /// </summary>
    public Visibility VisibilityState => Visible ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>The accent colour picked for the widget; a Stat Bar draws its bar with BarBrush.</summary>
    public Brush? AccentBrush { get; init; }

    /// <summary>
    /// Return true when this widget should handle a GMCP package with
    /// the given lowercased package name.
    /// </summary>
    public virtual bool HandlesPackage(string package) => false;

    /// <summary>
    /// Called when this widget owns a matching package.
    /// Default implementation is a no-op.
    /// </summary>
    public virtual void UpdateFromJson(string json) { }

    /// <summary>
    /// Return true when this widget should handle a variable/stat pool update
    /// with the given (lowercased) variable name.
    /// </summary>
    public virtual bool HandlesVariable(string varName) => false;

    /// <summary>
    /// Called to push a variable value directly.
    /// Default implementation is a no-op.
    /// </summary>
    public virtual void UpdateFromVariable(string varName, string value) { }

    /// <summary>Clear the widget back to its empty state.</summary>
    public virtual void Clear() { }

    /// <summary>
    /// Raises PropertyChanged only when the value differs by the default equality comparer. It
    /// returns whether it did, so callers can chain notifications for dependent properties.
    /// </summary>
    protected bool Set<T>(ref T field, T value,
        [System.Runtime.CompilerServices.CallerMemberName] string name = "")
    {
        // Assigning an equal value is a no-op, which keeps repeated packets from re-rendering
        // bindings.
        if (EqualityComparer<T>.Default.Equals(field, value)) return false;
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
        return true;
    }

    protected void Notify(string name)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    protected static string[] SplitAliases(string field)
        => CharInfoJsonHelpers.SplitAliases(field);

    protected static bool TryGetInt(JsonElement r, string k, out int v)
        => CharInfoJsonHelpers.TryGetInt(r, k, out v);

    protected static Brush ParseBrush(string hex)
        => CharInfoJsonHelpers.ParseBrush(hex);
}

// ── Concrete implementations ─────────────────────────────────────────

/// <summary>
/// Character identity widget — displays character name and level.
/// Checks both package-based GMCP updates and variable injection.
/// </summary>
public class CharIdentityWidgetViewModel : CharInfoWidgetViewModelBase
{
    private readonly string   _package;
    private readonly string[] _nameAliases;
    private readonly string[] _levelAliases;
    private readonly string?  _nameVar;
    private readonly string?  _levelVar;

    private string _characterName = "";
    private string _level         = "";

    public override string WidgetType => "CharIdentity";

    public string CharacterName { get => _characterName; set => Set(ref _characterName, value); }
    public string Level         { get => _level;         set => Set(ref _level, value); }

    /// <summary>
    /// An empty nameField or levelField falls back to the keys "name" and "level". Empty or
    /// whitespace variable names become null, so HandlesVariable never matches them.
    /// </summary>
    public CharIdentityWidgetViewModel(string package,
        string nameField, string levelField,
        string nameVar = "", string levelVar = "")
    {
        _package      = package.ToLowerInvariant();
        _nameAliases  = SplitAliases(nameField.Length  > 0 ? nameField  : "name");
        _levelAliases = SplitAliases(levelField.Length > 0 ? levelField : "level");
        _nameVar      = nameVar.ToLowerInvariant().Trim()  is { Length: > 0 } nv ? nv : null;
        _levelVar     = levelVar.ToLowerInvariant().Trim() is { Length: > 0 } lv ? lv : null;
    }

    /// <summary>
    /// The package is compared exactly, so callers must pass it already lowercased, as the
    /// constructor stores it.
    /// </summary>
    public override bool HandlesPackage(string package) => package == _package;

    /// <summary>
    /// A null _nameVar or _levelVar never equals a real variable name, so unset bindings match
    /// nothing.
    /// </summary>
    public override bool HandlesVariable(string varName)
        => varName == _nameVar || varName == _levelVar;

    public override void UpdateFromVariable(string varName, string value)
    {
        // An empty name is ignored so the last known name stays on screen. An empty level is still
        // applied.
        if (varName == _nameVar && value.Length > 0)
            CharacterName = value;
        // A numeric level is formatted, e.g. "25" gives "Lv 25". Any other text is shown as it
        // stands.
        if (varName == _levelVar)
            Level = int.TryParse(value, out var lv) ? $"Lv {lv}" : value;
    }

    public override void UpdateFromJson(string json)
    {
        try
        {
            // Malformed JSON, or a non-object root, throws and leaves every field unchanged.
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            // Aliases are tried in order. The first one holding a non-empty string wins.
            foreach (var alias in _nameAliases)
            {
                if (r.TryGetProperty(alias, out var n))
                {
                    var s = n.GetString();
                    if (!string.IsNullOrEmpty(s)) { CharacterName = s; break; }
                }
            }
            foreach (var alias in _levelAliases)
            {
                // TryGetInt accepts both 25 and "25". The first alias that parses to an int sets
                // the level.
                if (TryGetInt(r, alias, out var lv))
                { Level = $"Lv {lv}"; break; }
            }
        }
        catch { }
    }

    public override void Clear()
    {
        CharacterName = "";
        Level = "";
    }
}

/// <summary>
/// StatBar widget — a labelled progress bar showing current/max values
/// such as HP, Mana, or Moves.  Updated from GMCP packages or by
/// variable name injection.
/// </summary>
public class StatBarWidgetViewModel : CharInfoWidgetViewModelBase
{
    private readonly string   _package;
    private readonly string[] _valueAliases;
    private readonly string[] _maxAliases;
    private readonly string?  _valueVar;
    private readonly string?  _maxVar;
    private int               _value;
    private int _max = 1;

    public override string WidgetType => "StatBar";
    public string Label    { get; }
    public Brush  BarBrush { get; }

    public int Value
    {
        get => _value;
        set { if (Set(ref _value, value)) Notify(nameof(Text)); }
    }

    public int Max
    {
        get => _max;
        // Max is clamped to at least 1. For example, 0 or -5 stores 1, so a bar fraction derived
        // from Value/Max never divides by zero.
        set { if (Set(ref _max, value < 1 ? 1 : value)) Notify(nameof(Text)); }
    }

    public string Text => $"{_value}/{_max}";

    public StatBarWidgetViewModel(string label, string package,
        string valueField, string maxField, string barColor,
        string valueVar = "", string maxVar = "")
    {
        Label       = label;
        _package    = package.ToLowerInvariant();
        _valueAliases = SplitAliases(valueField);
        _maxAliases   = SplitAliases(maxField);
        BarBrush      = ParseBrush(barColor);
        // Blank variable names become null so they match no incoming variable.
        _valueVar   = valueVar.ToLowerInvariant().Trim() is { Length: > 0 } v ? v : null;
        _maxVar     = maxVar.ToLowerInvariant().Trim()   is { Length: > 0 } m ? m : null;
    }

    public override bool HandlesPackage(string package) => package == _package;

    public override bool HandlesVariable(string varName)
        => varName == _valueVar || varName == _maxVar;

    public override void UpdateFromVariable(string varName, string value)
    {
        // Non-numeric values are ignored. Max additionally ignores values of 0 or below instead of
        // relying on the clamp.
        if (varName == _valueVar && int.TryParse(value, out var v)) Value = v;
        if (varName == _maxVar   && int.TryParse(value, out var m) && m > 0) Max = m;
    }

    public override void UpdateFromJson(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            // The first alias that yields an int wins. Value and Max are searched independently,
            // so a packet may update only one of them.
            foreach (var alias in _valueAliases)
                if (TryGetInt(r, alias, out var v)) { Value = v; break; }
            foreach (var alias in _maxAliases)
                if (TryGetInt(r, alias, out var m) && m > 0) { Max = m; break; }
        }
        catch { }
    }

    /// <summary>
    /// This resets to 0/1 rather than 0/0, matching the Max lower bound.
    /// </summary>
    public override void Clear()
    {
        Value = 0;
        Max   = 1;
    }
}

/// <summary>
/// TextField widget — a labelled single-line label+value pair.
/// Updated from GMCP packages or by variable injection.
/// </summary>
public class TextFieldWidgetViewModel : CharInfoWidgetViewModelBase
{
    private readonly string   _package;
    private readonly string[] _valueAliases;
    private readonly string?  _valueVar;
    private string _value = "";

    public override string WidgetType => "TextField";
    public string Label { get; }

    public string Value { get => _value; set => Set(ref _value, value); }

    public TextFieldWidgetViewModel(string label, string package,
        string valueField, string valueVar = "")
    {
        Label         = label;
        _package      = package.ToLowerInvariant();
        _valueAliases = SplitAliases(valueField);
        _valueVar     = valueVar.ToLowerInvariant().Trim() is { Length: > 0 } v ? v : null;
    }

    public override bool HandlesPackage(string package) => package == _package;

    public override bool HandlesVariable(string varName) => varName == _valueVar;

    /// <summary>
    /// Every call overwrites Value with the raw text, including an empty string.
    /// </summary>
    public override void UpdateFromVariable(string varName, string value)
        => Value = value;

    public override void UpdateFromJson(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;
            foreach (var alias in _valueAliases)
            {
                if (r.TryGetProperty(alias, out var v))
                {
                    // Numbers keep their JSON text, e.g. 12.50 stays "12.50". For a bool, object
                    // or array, GetString throws, and the catch leaves Value unchanged.
                    Value = v.ValueKind == JsonValueKind.Number
                        ? v.GetRawText()
                        : v.GetString() ?? "";
                    break;
                }
            }
        }
        catch { }
    }

    public override void Clear() => Value = "";
}

/// <summary>
/// BadgeList widget — a pill row displaying active buffs or debuffs.
/// Updated from GMCP packages or by variable injection.
/// Handles both string-array and object-map payloads.
/// Items can be plain strings or objects with a "name" property.
/// </summary>
public class BadgeListWidgetViewModel : CharInfoWidgetViewModelBase
{
    private readonly string  _package;
    private readonly string? _valueVar;

    public override string WidgetType => "BadgeList";
    public string Label { get; }

    public ObservableCollection<string> Items { get; } = new();

    public BadgeListWidgetViewModel(string label, string package,
        string valueVar = "")
    {
        Label    = label;
        _package = package.ToLowerInvariant();
        _valueVar = valueVar.ToLowerInvariant().Trim() is { Length: > 0 } v ? v : null;
    }

    public override bool HandlesPackage(string package) => package == _package;

    public override bool HandlesVariable(string varName) => varName == _valueVar;

    /// <summary>
    /// A plain non-JSON variable fails to parse, and the catch leaves the current badges untouched.
    /// </summary>
    public override void UpdateFromVariable(string varName, string value)
    {
        // Variable is parsed as a JSON array / object.
        UpdateFromJson(value);
    }

    public override void UpdateFromJson(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            // Items is cleared only after the parse succeeds, so a malformed payload keeps the
            // previous list. An exception thrown later can leave the list partly filled.
            Items.Clear();
            var r = d.RootElement;
            if (r.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in r.EnumerateArray())
                {
                    // Package format: objects with a "name" property (e.g. [{name:"armor"}])
                    var name = el.ValueKind == JsonValueKind.String
                        ? el.GetString()
                        : el.ValueKind == JsonValueKind.Object && el.TryGetProperty("name", out var nv)
                            ? nv.GetString()
                            : el.ToString();
                    if (!string.IsNullOrWhiteSpace(name)) Items.Add(name);
                }
            }
            else if (r.ValueKind == JsonValueKind.Object)
            {
                // Object map: each property becomes a "key: value" item.
                foreach (var p in r.EnumerateObject())
                {
                    // An object map gives "key: value" items, e.g. {"str":"18"} gives "str: 18".
                    // Blank values are skipped.
                    var val = p.Value.ValueKind == JsonValueKind.String
                        ? p.Value.GetString()
                        : p.Value.ToString();
                    if (!string.IsNullOrWhiteSpace(val))
                        Items.Add($"{p.Name}: {val}");
                }
            }
        }
        catch { }
    }

    public override void Clear() => Items.Clear();
}

/// <summary>
/// Single entry in a <see cref="TimerListWidgetViewModel"/> display.
/// Name is the buff/effect name; Duration is the formatted duration string.
/// </summary>
public class TimerEntry
{
    public string Name     { get; }
    public string Duration { get; }

    public TimerEntry(string name, string duration)
    {
        Name     = name;
        Duration = duration;
    }
}

/// <summary>
/// TimerList widget — displays buff/effect data like a BadgeList,
/// but each entry is paired with its remaining duration
/// (e.g. "faerie fire — 12").
/// </summary>
public class TimerListWidgetViewModel : CharInfoWidgetViewModelBase
{
    private readonly string  _package;
    private readonly string? _valueVar;

    public override string WidgetType => "TimerList";
    public string Label { get; }

    public ObservableCollection<TimerEntry> Entries { get; } = new();

    public TimerListWidgetViewModel(string label, string package,
        string valueVar = "")
    {
        Label    = label;
        _package = package.ToLowerInvariant();
        _valueVar = valueVar.ToLowerInvariant().Trim() is { Length: > 0 } v ? v : null;
    }

    public override bool HandlesPackage(string package) => package == _package;

    public override bool HandlesVariable(string varName) => varName == _valueVar;

    /// <summary>
    /// An object such as {"affects":[...]} is reduced to its first array-valued property. Objects
    /// without one, and parse failures, fall through to UpdateFromJson with the whole text.
    /// </summary>
    public override void UpdateFromVariable(string varName, string value)
    {
        // A JSON object wrapping an array property is unwrapped to its first
        // array; anything else is parsed as-is.
        if (value.TrimStart().StartsWith('{'))
        {
            try
            {
                using var doc = JsonDocument.Parse(value);
                foreach (var prop in doc.RootElement.EnumerateObject())
                {
                    if (prop.Value.ValueKind == JsonValueKind.Array)
                    {
                        UpdateFromJson(prop.Value.GetRawText());
                        return;
                    }
                }
            }
            catch { }
        }
        UpdateFromJson(value);
    }

    public override void UpdateFromJson(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            // Entries is cleared only after a successful parse, so bad input keeps the current
            // timers.
            Entries.Clear();
            var r = d.RootElement;

            // Object form: { "armor": 12, "haste": 5 } → name + duration per entry.
            if (r.ValueKind == JsonValueKind.Object)
            {
                foreach (var p in r.EnumerateObject())
                {
                    // Number durations keep their JSON text. String values use the string itself.
                    // Any other kind uses its JSON text.
                    var duration = p.Value.ValueKind == JsonValueKind.Number
                        ? p.Value.GetRawText()
                        : p.Value.ValueKind == JsonValueKind.String ? p.Value.GetString()! : p.Value.ToString();
                    Entries.Add(new TimerEntry(p.Name, duration));
                }
                return;
            }

            // Array form: [{ name, duration }] or [{ name, ticks }] or [{ name, time }]
            // Each entry may carry its own expiry field — pick whichever is present.
            // String form: "armor 12" → split on first space.
            if (r.ValueKind == JsonValueKind.Array)
            {
                foreach (var el in r.EnumerateArray())
                {
                    if (el.ValueKind == JsonValueKind.Object)
                    {
                        var effectName = el.TryGetProperty("name", out var nv)
                            ? nv.GetString() ?? ""
                            : "";

                        // Determine which expiry field the object uses, preferring
                        // duration > ticks > time > value.
                        string duration;
                        // Only "time" is treated as seconds and reformatted. "duration", "ticks"
                        // and "value" are shown as they arrive.
                        if (el.TryGetProperty("duration", out var duv))
                            duration = duv.ValueKind == JsonValueKind.Number
                                ? duv.GetRawText()
                                : duv.GetString() ?? "";
                        else if (el.TryGetProperty("ticks", out var tv))
                            duration = tv.GetRawText();
                        else if (el.TryGetProperty("time", out var timev))
                            duration = SecondsToHuman(timev);
                        else if (el.TryGetProperty("value", out var valv))
                            duration = valv.GetRawText();
                        else
                            duration = "";

                        // Objects without a non-blank "name" are dropped, even when they carry a
                        // duration.
                        if (!string.IsNullOrWhiteSpace(effectName))
                            Entries.Add(new TimerEntry(effectName, duration));
                    }
                    else if (el.ValueKind == JsonValueKind.String)
                    {
                        var raw = el.GetString();
                        if (raw != null)
                        {
                            // The string is split at the first space only, so "faerie fire 12"
                            // gives name "faerie" and duration "fire 12".
                            var parts = raw.Trim().Split(' ', 2);
                            Entries.Add(parts.Length == 2
                                ? new TimerEntry(parts[0], parts[1])
                                : new TimerEntry(raw, ""));
                        }
                    }
                }
            }
        }
        catch { }
    }

    public override void Clear() => Entries.Clear();

    /// <summary>
    /// Convert a raw seconds value to a human-readable string like
    /// "26m 28s" or "0s".  Returns the raw number text if conversion
    /// is not possible.
    /// </summary>
    private static string SecondsToHuman(JsonElement el)
    {
        // Non-integer or out-of-range numbers are returned as their raw JSON text.
        if (!el.TryGetInt32(out var sec)) return el.GetRawText();
        // For example, 1588 seconds gives 26 minutes and 28 seconds, shown as "26m 28s". Under a
        // minute shows only seconds, e.g. "45s".
        var m = sec / 60;
        var s = sec % 60;
        return m > 0 ? $"{m}m {s}s" : $"{s}s";
    }
}

/// <summary>
/// Header widget — a single section label.
/// </summary>
public class HeaderWidgetViewModel : CharInfoWidgetViewModelBase
{
    public override string WidgetType => "Header";
    public string Label { get; }

    public HeaderWidgetViewModel(string label)
    {
        Label = label;
    }
}

/// <summary>
/// Separator widget — carries no data.
/// </summary>
public class SeparatorWidgetViewModel : CharInfoWidgetViewModelBase
{
    public override string WidgetType => "Separator";
    public SeparatorWidgetViewModel() { }
}

/// <summary>
/// FightBox widget — looks up "fighting_name"/"fighting_health" and the
/// "watching_*" keys from GMCP package payloads (char.vitals, char.prompt).
/// </summary>
public class FightBoxWidgetViewModel : CharInfoWidgetViewModelBase
{
    private Visibility _fightVis  = Visibility.Collapsed;
    private string     _fightName    = "";
    private string     _fightHealth  = "";
    private Visibility _watchVis  = Visibility.Collapsed;
    private string     _watchHP      = "";
    private string     _watchMana    = "";
    private string     _watchMove    = "";

    public override string WidgetType => "FightBox";

    public Visibility FightingVisibility { get => _fightVis;  set => Set(ref _fightVis, value); }
    public string     FightingName       { get => _fightName;   set => Set(ref _fightName, value); }
    public string     FightingHealth     { get => _fightHealth; set => Set(ref _fightHealth, value); }

    public Visibility WatchingVisibility { get => _watchVis;  set => Set(ref _watchVis, value); }
    public string     WatchHP            { get => _watchHP;   set => Set(ref _watchHP, value); }
    public string     WatchMana          { get => _watchMana; set => Set(ref _watchMana, value); }
    public string     WatchMove          { get => _watchMove; set => Set(ref _watchMove, value); }

    /// <summary>
    /// This box takes no package or field settings. It listens only to these two fixed lowercased
    /// package names.
    /// </summary>
    public override bool HandlesPackage(string package)
        => package is "char.vitals" or "char.prompt";

    public override void UpdateFromJson(string json)
    {
        try
        {
            using var d = JsonDocument.Parse(json);
            var r = d.RootElement;

            // Fighting target — may not be present in all packages.
            if (r.TryGetProperty("fighting_name", out var fn))
            {
                var name    = fn.GetString() ?? "";
                // "no one" is treated the same as an empty name and collapses the fighting row.
                var present = !string.IsNullOrEmpty(name) && name != "no one";
                FightingVisibility = present ? Visibility.Visible : Visibility.Collapsed;
                // When the target goes away, only visibility changes. The old name and health stay
                // stored until the next target or Clear.
                if (present)
                {
                    FightingName   = name;
                    FightingHealth = r.TryGetProperty("fighting_health", out var fh)
                        ? fh.GetString() ?? "" : "";
                }
            }

            // Watching — shown when any watching value is present.
            var wHP   = r.TryGetProperty("watching_hp",   out var wv) ? wv.GetString() ?? "" : "";
            var wMana = r.TryGetProperty("watching_mana", out var wm) ? wm.GetString() ?? "" : "";
            var wMove = r.TryGetProperty("watching_move", out var ww) ? ww.GetString() ?? "" : "";
            // Unlike fighting, watching is re-evaluated on every packet, so a packet without
            // watching keys collapses it.
            var watchPresent = wHP.Length > 0 || wMana.Length > 0 || wMove.Length > 0;
            WatchingVisibility = watchPresent ? Visibility.Visible : Visibility.Collapsed;
            if (watchPresent) { WatchHP = wHP; WatchMana = wMana; WatchMove = wMove; }
        }
        catch { }
    }

    public override void Clear()
    {
        FightingVisibility = WatchingVisibility = Visibility.Collapsed;
        FightingName = FightingHealth = WatchHP = WatchMana = WatchMove = "";
    }
}

/// <summary>
/// Shared JSON/widget parsing helpers used by all CharInfoWidgetViewModelBase subclasses.
/// </summary>
internal static class CharInfoJsonHelpers
{
    /// <summary>
    /// Split a widget's <c>ValueField</c> into its pipe-separated alias list (e.g.
    /// <c>"hp|health"</c> → <c>["hp","health"]</c>).
    /// </summary>
    internal static string[] SplitAliases(string field)
        => field.Split('|', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

    /// <summary>
    /// Try to read an integer value for <paramref name="key"/> from a GMCP JSON element.
    /// Handles both JSON numbers and string-encoded numbers.
    /// </summary>
    internal static bool TryGetInt(System.Text.Json.JsonElement root, string key, out int value)
    {
        if (root.TryGetProperty(key, out var el))
        {
            // Non-integer numbers such as 12.5, and values outside the int range, fail here rather
            // than being rounded.
            if (el.ValueKind == System.Text.Json.JsonValueKind.Number)
                return el.TryGetInt32(out value);
            if (el.ValueKind == System.Text.Json.JsonValueKind.String
                && int.TryParse(el.GetString(), out value))
                return true;
        }
        // On any failure the out value is 0 and false is returned.
        value = 0;
        return false;
    }

    /// <summary>Parse a hex colour string (e.g. "#4a7a4a") into a frozen <see cref="SolidColorBrush"/>.</summary>
    internal static System.Windows.Media.Brush ParseBrush(string hex)
    {
        try
        {
            var brush = new SolidColorBrush(
                (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
            // A frozen brush is immutable and can be shared across threads.
            brush.Freeze();
            return brush;
        }
        catch { return new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4a, 0x7a, 0x4a)); }
    }
}
