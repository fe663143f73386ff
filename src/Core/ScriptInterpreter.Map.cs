/*
 * Runs the map subcommands that list, find, search, center, zoom, leave, mark and read the active
 * map, plus #math with its dice and function preprocessing. Each command substitutes script
 * variables into its arguments, then filters the active map's rooms or changes its display or
 * position state, and raises MapUpdated after a visible change. The listing and filtering commands
 * share MapFieldMatch and NormalizeMapField, which compare room fields with patterns. Find can
 * store a walking path in _findPath for #path run. #math rolls dice first, then evaluates numeric
 * function calls, and passes the remaining arithmetic to Variables.TryMath.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Microsoft.Extensions.Logging;
using brimeVel.Client.Mapper;

namespace brimeVel.Client.Core;

// #map subcommand execution and #math.
public sealed partial class ScriptInterpreter
{
    private void ExecMapList(ScriptCommand cmd)
    {
        if (ActiveMap == null || ActiveMap.Rooms.Count == 0)
        {
            Echo("[Map] No rooms.");
            return;
        }

        // Arguments from index 1 are variable-substituted once here, so the criteria below see
        // final text.
        var args = cmd.Args.Skip(1).Select(a => SubstituteAll(a)).ToList();
        var criteria = new List<(string field, string value)>();
        string? variableName = null;
        // If the first argument is not a known field name, all the arguments are joined into one
        // room-name pattern, so that an unquoted multi-word name still works.
        if (args.Count >= 1 && !_mapListFields.Contains(args[0].Trim()))
        {
            criteria.Add(("roomname", string.Join(" ", args).Trim()));
        }
        else
        {
            int ai = 0;
            // Arguments are read as field/value pairs, and a trailing field with no value is
            // dropped. A "variable" pair names the output list instead of adding a filter.
            while (ai + 1 < args.Count)
            {
                var key = args[ai].Trim().ToLowerInvariant();
                if (key == "variable")
                {
                    variableName = args[ai + 1].Trim();
                    ai += 2;
                    continue;
                }
                criteria.Add((key, args[ai + 1]));
                ai += 2;
            }
        }

        IEnumerable<MapRoom> rooms = ActiveMap.Rooms.Values;
        // The Where calls chain, so all the criteria must hold together. An unrecognised field
        // name leaves the set unchanged rather than emptying it.
        foreach (var (field, val) in criteria)
        {
            rooms = field switch
            {
                "roomid" => rooms.Where(r => r.Id == val),
                "roomname" => rooms.Where(r =>
                    MapFieldMatch(r.Data.TryGetValue("roomname", out var rn) ? rn : r.Name, val)),
                "roomdesc" => rooms.Where(r =>
                {
                    var desc = r.Data.TryGetValue("roomdesc", out var rd) ? rd : r.Description;
                    // A room with an empty description passes this filter, so a roomdesc criterion
                    // only excludes rooms whose description is present and does not match.
                    return string.IsNullOrEmpty(desc) || MapFieldMatch(desc, val);
                }),
                "roomarea" => rooms.Where(r =>
                {
                    var area = r.Data.TryGetValue("roomarea", out var ra) ? ra : r.Area;
                    return string.IsNullOrEmpty(area) || MapFieldMatch(area, val);
                }),
                "roomnote" => rooms.Where(r =>
                    r.Data.TryGetValue("note", out var n) && MapFieldMatch(n, val)),
                "roomvnum" => rooms.Where(r =>
                    r.Vnum.Equals(val, StringComparison.OrdinalIgnoreCase)),
                "roomboth" => rooms.Where(r =>
                    MapFieldMatch(r.Data.TryGetValue("roomname", out var n2) ? n2 : r.Name, val)
                    || MapFieldMatch(r.Data.TryGetValue("roomarea", out var a2) ? a2 : r.Area, val)),
                _ => rooms
            };
        }

        // Numeric ids sort in number order and non-numeric ids go last, ordered by the id string.
        // For example, ids "10", "2" and "a" come out as "2", "10", "a".
        var sorted = rooms.OrderBy(r => int.TryParse(r.Id, out var n) ? n : int.MaxValue)
            .ThenBy(r => r.Id)
            .ToList();

        if (variableName != null)
        {
            // Clear any stale entries first.
            TtListClear(variableName);
            // Builds a one-based list with the count at index 0. Three matches set name[1] to
            // name[3] to their ids and set name[0] to "3".
            for (int i = 0; i < sorted.Count; i++)
                Variables.Set($"{variableName}[{i + 1}]", sorted[i].Id);
            Variables.Set($"{variableName}[0]", sorted.Count.ToString());
            // With no result, the criteria and one sample room are echoed so the user can see why
            // the patterns missed. The sample's description is cut to 40 characters.
            if (sorted.Count == 0 && criteria.Count > 0)
            {
                _log.LogDebug("[#MAP list] 0 results. Criteria: {Criteria}", string.Join(", ", criteria.Select(c => $"{c.field}={c.value}")));
                Echo($"[Map] 0 results. Searched: {string.Join(", ", criteria.Select(c => $"{c.field}=\"{c.value}\""))}");
                var sample = ActiveMap.Rooms.Values.FirstOrDefault();
                if (sample != null)
                    Echo($"[Map] Sample room #{sample.Id}: name=\"{sample.Name}\" area=\"{sample.Area}\" desc={(!string.IsNullOrEmpty(sample.Description) ? "\"" + sample.Description[..Math.Min(40, sample.Description.Length)] + "...\"" : "(empty)")}");
            }
        }
        else
        {
            foreach (var r in sorted)
            {
                // The current room gets a marker so the user can find it in the listing.
                var marker = r.Id == ActiveMap.CurrentRoomId ? " ◄" : "";
                Echo($"[Map] {r.Id,4}  ({r.X,4},{r.Y,4},{r.Z,2})  {r.Name}{marker}");
            }
            Echo($"[Map] {sorted.Count} room(s) listed.");
        }
    }

    // Match a field value against a #map list/find pattern.
    // - %i{ } body      ? regex, case-insensitive
    // - { } body        ? regex, case-sensitive
    // - anything else   ? case-insensitive substring
    // Escapes stripped (\; ? ;, \\ ? \); whitespace collapsed.
    private static bool MapFieldMatch(string text, string pattern)
    {
        // An empty or whitespace pattern matches everything, which lets a criterion built from an
        // empty variable act as no filter.
        if (string.IsNullOrWhiteSpace(pattern)) return true;
        // Script placeholders ($vars, @aliases) cause pattern/regex problems
        // because characters like [ ] \ inside variable values break regex
        // construction. Treat any unbraced pattern with such placeholders as a match; in a braced
        // regex a '$' is the end anchor.
        if ((pattern.Contains('$') || pattern.Contains('@')) && !(pattern.EndsWith('}') && (pattern.StartsWith('{') || pattern.StartsWith("%i{", StringComparison.OrdinalIgnoreCase))))
            return true;
        bool caseInsensitive = true;
        string body;
        if (pattern.StartsWith("%i{", StringComparison.OrdinalIgnoreCase) && pattern.EndsWith("}"))
        {
            caseInsensitive = true;
            body = pattern[3..^1];
            var normalized = NormalizeMapField(text);
            // If the converted pattern is not a valid regex, the catch falls back to a
            // case-insensitive substring test instead of failing the search.
            try { return Regex.IsMatch(normalized, TtPatternToRegexString(body), caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None); }
            catch { return normalized.Contains(NormalizeMapField(pattern), StringComparison.OrdinalIgnoreCase); }
        }
        if (pattern.StartsWith("{") && pattern.EndsWith("}"))
        {
            caseInsensitive = false;
            body = pattern[1..^1];
            var normalized = NormalizeMapField(text);
            try { return Regex.IsMatch(normalized, TtPatternToRegexString(body), caseInsensitive ? RegexOptions.IgnoreCase : RegexOptions.None); }
            catch { return normalized.Contains(NormalizeMapField(pattern), StringComparison.OrdinalIgnoreCase); }
        }
        // Unbraced patterns are plain substrings compared after the same normalisation on both
        // sides.
        return NormalizeMapField(text).Contains(NormalizeMapField(pattern), StringComparison.OrdinalIgnoreCase);
    }

    // Strip \; ? ;, \\ ? \ and collapse whitespace. Used on both the map
    // field (receiving side) and patterns (so a var value containing these
    // round-trips cleanly through pattern ? field).
    private static string NormalizeMapField(string s)
    {
        // Line breaks become spaces before the whitespace collapse, so a multi-line description
        // can match a single-line pattern.
        s = StripAnsi(s).Replace("\r\n", " ").Replace("\r", " ").Replace("\n", " ");
        var sb = new System.Text.StringBuilder(s.Length);
        for (int i = 0; i < s.Length; i++)
        {
            // Only the escapes for semicolon and backslash are undone, and any other backslash
            // stays. For example, "a\;b\\c  d" becomes "a;b\c d".
            if (s[i] == '\\' && i + 1 < s.Length && (s[i + 1] == ';' || s[i + 1] == '\\'))
            {
                sb.Append(s[i + 1]);
                i++;
                continue;
            }
            sb.Append(s[i]);
        }
        return Regex.Replace(sb.ToString().Trim(), @"\s+", " ");
    }

    private void ExecMapFind(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {pattern} [field value]"); return; }
        if (ActiveMap == null) { Echo("[Map] No active map."); return; }

        string pat;
        int filterStart;
        // If the first token after the pattern is a known field name, assume
        // the {pattern} {field} {value} syntax; otherwise treat the whole
        // remainder as one pattern.
        if (cmd.Args.Count >= 4 && _mapFindFields.Contains(SubstituteAll(cmd.Args[2]).ToLowerInvariant()))
        {
            pat = SubstituteAll(cmd.Args[1]);
            filterStart = 2;
        }
        else
        {
            pat = string.Join(" ", cmd.Args.Skip(1).Select(a => SubstituteAll(a))).Trim();
            // Setting filterStart to the argument count makes the filter test below fail, so the
            // whole remainder is used only as the pattern.
            filterStart = cmd.Args.Count;
        }

        // Apply {field} {value} filter
        IEnumerable<MapRoom> candidates = ActiveMap.Rooms.Values;
        if (filterStart + 1 < cmd.Args.Count)
        {
            var filterField = SubstituteAll(cmd.Args[filterStart]).ToLowerInvariant();
            var filterValue = SubstituteAll(cmd.Args[filterStart + 1]);
            candidates = candidates.Where(r => filterField switch
            {
                "roomarea" => r.Data.TryGetValue("roomarea", out var a) ? MapFieldMatch(a, filterValue) : MapFieldMatch(r.Area, filterValue),
                "roomname" => r.Data.TryGetValue("roomname", out var nm) ? MapFieldMatch(nm, filterValue) : MapFieldMatch(r.Name, filterValue),
                "roomdesc" => r.Data.TryGetValue("roomdesc", out var d) ? MapFieldMatch(d, filterValue) : MapFieldMatch(r.Description, filterValue),
                "roomvnum" => r.Vnum.Equals(filterValue, StringComparison.OrdinalIgnoreCase),
                "roomnote" or "note" => r.Data.TryGetValue("note", out var n) && MapFieldMatch(n, filterValue),
                var f => r.Data.TryGetValue(f, out var v) && MapFieldMatch(v, filterValue)
            });
        }
        // The main pattern is a plain case-insensitive substring of the name, area or vnum, not a
        // MapFieldMatch pattern. An empty pattern keeps every candidate.
        var results = (string.IsNullOrEmpty(pat)
            ? candidates
            : candidates.Where(r =>
                r.Name.Contains(pat, StringComparison.OrdinalIgnoreCase)
                || r.Area.Contains(pat, StringComparison.OrdinalIgnoreCase)
                || r.Vnum.Contains(pat, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        int shown = 0;
        foreach (var r in results)
        {
            Echo($"[Map] {r.Id,4}  {r.Name}  [{r.Area}]");
            shown++;
        }
        if (shown == 0) { Echo("[Map] No rooms matching '" + pat + "'."); return; }
        // A path is worked out only when exactly one room matches and the player is on the map. If
        // FindPath returns null, the previous _findPath is kept.
        if (shown == 1 && ActiveMap.CurrentRoomId != null)
        {
            var steps = ActiveMap.FindPath(ActiveMap.CurrentRoomId, results[0].Id);
            if (steps != null)
            {
                _findPath = steps.Select(s => new PathStep(s, string.Empty)).ToList();
                // The walk position is reset so #path run starts from the first step of the new
                // path.
                _findPathPos = 0;
                Echo($"[Map] Path calculated ({_findPath.Count} steps). Use #path run to walk it.");
            }
        }
    }

    private void ExecMapSearch(ScriptCommand cmd)
    {
        // #map search {field} {pattern}
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {field} {pattern}"); return; }
        if (ActiveMap == null) { Echo("[Map] No active map."); return; }
        var field = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
        var pattern = SubstituteAll(cmd.Args[2]);

        // Any field outside the named ones reads from the room's Data. A room without the key
        // gives null and is skipped by the filter below.
        Func<MapRoom, string?> getter = field switch
        {
            "name" => r => r.Name,
            "area" => r => r.Area,
            "vnum" => r => r.Vnum,
            "desc" => r => r.Description,
            "color" => r => r.Color,
            "flags" => r => string.Join(";", r.Flags),
            _ => r => r.Data.TryGetValue(field, out var v) ? v : null
        };

        int shown = 0;
        // Unlike list and find, search is a plain case-insensitive substring test with no regex or
        // normalisation.
        foreach (var r in ActiveMap.Rooms.Values.Where(r => getter(r) is { } v && v.Contains(pattern, StringComparison.OrdinalIgnoreCase)))
        {
            Echo($"[Map] {r.Id,4}  {r.Name}  {field}={getter(r)}");
            shown++;
        }
        if (shown == 0) Echo($"[Map] No rooms where {field} contains '{pattern}'.");
    }

    private void ExecMapCenter(ScriptCommand cmd)
    {
        if (ActiveMap == null) return;
        // A target that cannot be resolved gives null, which clears the display center rather than
        // keeping the old one.
        var target = cmd.Args.Count > 1 ? ActiveMap.Resolve(SubstituteAll(cmd.Args[1]))?.Id : ActiveMap.CurrentRoomId;
        ActiveMap.DisplayCenterRoomId = target;
        MapUpdated?.Invoke();
    }

    private void ExecMapZoom(ScriptCommand cmd)
    {
        if (ActiveMap == null) return;
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {level}"); return; }
        // Invariant culture makes "1.5" parse the same way under any system locale.
        if (!double.TryParse(SubstituteAll(cmd.Args[1]), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var z))
        {
            Warn(cmd, "zoom must be a number (0.25–4)"); return;
        }
        // Out-of-range levels are clamped, not rejected, so 10 becomes 4.0 and 0.1 becomes 0.25.
        ActiveMap.DisplayZoom = Math.Clamp(z, 0.25, 4.0);
        MapUpdated?.Invoke();
    }

    private void ExecMapLeave()
    {
        if (ActiveMap == null) { Echo("[Map] No active map."); return; }
        // The current room is recorded in the map's history before being cleared.
        if (ActiveMap.CurrentRoomId != null) ActiveMap.PushHistory(ActiveMap.CurrentRoomId);
        ActiveMap.CurrentRoomId = null;
        Echo("[Map] Left the map. Use #map return to come back.");
        MapUpdated?.Invoke();
    }

    private void ExecMapSync()
    {
        FireEvent("MAP SYNC");
    }

    private void ExecMapEntrance(ScriptCommand cmd)
    {
        // A current room is required even when an argument names another room, and a name that
        // does not resolve falls back to the current room.
        if (ActiveMap?.CurrentRoom == null) { Echo("[Map] No current room."); return; }
        var r = cmd.Args.Count > 1
            ? (ActiveMap.Resolve(SubstituteAll(cmd.Args[1])) ?? ActiveMap.CurrentRoom)
            : ActiveMap.CurrentRoom;
        r.Data["entrance"] = "1";
        Echo($"[Map] Room {r.Id} marked as area entrance.");
        MapUpdated?.Invoke();
    }

    private void ExecMapGlobal(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3)
        {
            Warn(cmd, "#map global requires {field} {variable}");
            return;
        }
        if (ActiveMap == null)
        {
            Echo("[Map] No active map.");
            return;
        }
        var field = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
        // Unlike the field, the variable name is used as typed, without substitution.
        var varName = cmd.Args[2];
        var value = field switch
        {
            "name"      => ActiveMap.Name,
            "roomcount" => ActiveMap.Rooms.Count.ToString(),
            "filename"  => ActiveMap.Filename ?? "",
            _           => string.Empty
        };
        // The value is stored under the current class.
        Variables.Set(varName, value, _currentClass);
    }
    /// <summary>
    /// Re-seed the random generator used by math dice and rand().
    /// </summary>
    internal void ReseedRng(int seed) => _rng = new Random(seed);

    // -- math / dice -----------------------------------------------

    private void ExecMath(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {varname} {expression}"); return; }
        // Dice are rolled before function calls, so a roll can be a function's argument, and both
        // run after variable substitution, so the expression reaching TryMath holds only numbers
        // and operators.
        var expr = PreprocessMathFunctions(PreprocessDice(SubstituteAll(cmd.Args[1])));
        // The error echo shows the expression as typed, before substitution and preprocessing.
        if (!Variables.TryMath(cmd.Args[0], expr, out _))
            Echo($"[Script] #math error in: {cmd.Args[1]}");
    }

    private string PreprocessDice(string expr)
    {
        return DiceRx.Replace(expr, m =>
        {
            // A count or side number that does not parse or is below 1 leaves the dice text in
            // place for TryMath to handle.
            if (!int.TryParse(m.Groups[1].Value, out int num) ||
                !int.TryParse(m.Groups[2].Value, out int sides) ||
                num < 1 || sides < 1)
                return m.Value;
            int total = 0;
            // Next's upper bound is exclusive, so each die is 1 to sides. A count of 3 with 6
            // sides gives 3 to 18.
            for (int i = 0; i < num; i++) total += _rng.Next(1, sides + 1);
            return total.ToString();
        });
    }

    private string PreprocessMathFunctions(string expr)
    {
        // Apply iteratively so nested calls (e.g. max(1, rand(1,6))) resolve
        // inside-out within a handful of passes. Cap at 16 to avoid loops.
        for (int pass = 0; pass < 16; pass++)
        {
            var before = expr;
            expr = MathFuncRx.Replace(expr, m =>
            {
                var fn = m.Groups["fn"].Value.ToLowerInvariant();
                // An empty argument list splits into one empty string, which fails to parse, so a
                // call with no arguments stays as text.
                var args = m.Groups["args"].Value.Split(',');
                double[] nums = new double[args.Length];
                // A call whose argument is still a nested call fails to parse and is left
                // unchanged. It is replaced on a later pass once the inner call has become a
                // number.
                for (int i = 0; i < args.Length; i++)
                    if (!double.TryParse(args[i].Trim(), System.Globalization.NumberStyles.Any,
                                        System.Globalization.CultureInfo.InvariantCulture, out nums[i]))
                        return m.Value;
                double result = fn switch
                {
                    "rand"  when args.Length == 1 && nums[0] >= 1 => _rng.Next(1, (int)nums[0] + 1),
                    "rand"  when args.Length == 2 && nums[1] >= nums[0] => _rng.Next((int)nums[0], (int)nums[1] + 1),
                    "abs"   => Math.Abs(nums[0]),
                    "sqrt"  => Math.Sqrt(nums[0]),
                    "pow"   when args.Length == 2 => Math.Pow(nums[0], nums[1]),
                    "floor" => Math.Floor(nums[0]),
                    "ceil"  => Math.Ceiling(nums[0]),
                    "round" => Math.Round(nums[0]),
                    "sin"   => Math.Sin(nums[0]),
                    "cos"   => Math.Cos(nums[0]),
                    "tan"   => Math.Tan(nums[0]),
                    "log"   => Math.Log(nums[0]),
                    "min"   when args.Length == 2 => Math.Min(nums[0], nums[1]),
                    "max"   when args.Length == 2 => Math.Max(nums[0], nums[1]),
                    "mod"   when args.Length == 2 => nums[0] % nums[1],
                    _       => double.NaN
                };
                // A NaN result, whether from an unknown function, a wrong argument count, an empty
                // rand range or an invalid input such as sqrt(-1), leaves the call text in place.
                return double.IsNaN(result) ? m.Value : result.ToString(System.Globalization.CultureInfo.InvariantCulture);
            });
            // Stops early once a pass changes nothing, so expressions without nested calls take
            // one pass.
            if (expr == before) break;
        }
        return expr;
    }

}
