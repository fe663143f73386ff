/*
 * Adds four groups of interpreter commands: map editing, TinTin-style list variables, a session
 * log file and Lua forwarding. The map-editing methods change rooms and exits in ActiveMap and
 * raise MapUpdated after each successful change. Only digging a room records an undo closure on
 * _mapUndoStack, and UndoMapEdit replays these newest first. Every list operation works on indexed
 * variables: a list named x keeps items in x[1]..x[n] and its count in x[0], read through
 * TtListCount and removed through TtListClear. The log commands share _logWriter, _logPath and
 * _logTimestamp, and OpenLog always closes any open writer before it opens a new one.
 */
using brimeVel.Client.Mapper;

namespace brimeVel.Client.Core;

// ─────────────────────────────────────────────────────────────
//  ScriptInterpreter — Extended TinTin++ support
//
//  Implements list variables, logging, Lua and map-authoring
//  commands. Merged in via partial class.
// ─────────────────────────────────────────────────────────────

public sealed partial class ScriptInterpreter
{
    // ─────────────────────────────────────────────────────────
    //  Public map-authoring API
    //  All mutations fire MapUpdated so the canvas redraws.
    // ─────────────────────────────────────────────────────────

    /// <summary>Update room properties; returns true if the room was found.</summary>
    public bool EditRoom(
        string roomId,
        string name, string description, string area, string vnum, string color,
        IEnumerable<string>? flags = null)
    {
        // A null map and an unknown room both return false before any field changes, and no
        // MapUpdated event fires.
        var room = ActiveMap?.Resolve(roomId);
        if (room is null) return false;
        room.Name        = name;
        room.Description = description;
        room.Area        = area;
        room.Vnum        = vnum;
        room.Color       = color;
        // A null flags argument leaves the existing flags alone, but an empty sequence clears
        // them. For example, {" dark", "Dark", ""} becomes just "dark": entries are trimmed,
        // blanks are dropped, and the case-insensitive Distinct keeps the first spelling.
        if (flags is not null)
        {
            room.Flags.Clear();
            room.Flags.AddRange(
                flags.Select(f => f.Trim())
                     .Where(f => f.Length > 0)
                     .Distinct(StringComparer.OrdinalIgnoreCase));
        }
        // The event fires after all five text fields are overwritten, even when the new values
        // equal the old ones.
        MapUpdated?.Invoke();
        return true;
    }

    /// <summary>Update door state and NoGo flag on an exit; returns false if source room/exit not found.</summary>
    public bool SetExitDoor(string roomId, string direction, DoorState door, bool noGo)
    {
        var room = ActiveMap?.Resolve(roomId);
        // The direction goes to TryGetValue unnormalized, unlike DigRoomFrom, which stores short
        // keys such as "n". A caller passing "north" therefore needs an exit stored under that
        // key.
        if (room is null || !room.Exits.TryGetValue(direction, out var exit)) return false;
        exit.Door  = door;
        exit.NoGo  = noGo;
        MapUpdated?.Invoke();
        return true;
    }

    /// <summary>
    /// Dig a new room in the given direction from the source room.
    /// Places the new room one grid step offset from the source.
    /// Creates a two-way exit pair; returns the new room's ID, or null on failure.
    /// </summary>
    public string? DigRoomFrom(string fromRoomId, string direction, string newRoomName)
    {
        if (ActiveMap is null) return null;
        var src = ActiveMap.Resolve(fromRoomId);
        if (src is null) return null;

        // Normalizing before the duplicate check makes "North", "north" and "n" all test the same
        // key "n".
        var dir = NormalizeDir(direction);
        // Refusing an occupied direction keeps at most one exit per direction and stops a dig from
        // silently relinking an existing exit.
        if (src.Exits.ContainsKey(dir)) return null; // exit already in use

        // The delta is added to the source coordinates. For example, a delta of (1,0,0) on a
        // source at (3,4,0) places the new room at (4,4,0).
        var (dx, dy, dz) = DirDelta(dir);
        var room = new MapRoom
        {
            Id   = ActiveMap.NewId(),
            Name = string.IsNullOrWhiteSpace(newRoomName) ? "(unnamed)" : newRoomName,
            X    = src.X + dx,
            Y    = src.Y + dy,
            Z    = src.Z + dz
        };
        // The room is stored in Rooms before any exit points at it, so both new exits refer to a
        // registered id.
        ActiveMap.Rooms[room.Id] = room;
        src.Exits[dir] = new MapExit { TargetId = room.Id };

        // ReverseDir returns null for names outside the ten compass keys, such as "enter". In that
        // case only the forward exit is created and the link is one-way.
        var rev = ReverseDir(dir);
        if (rev is not null)
            room.Exits[rev] = new MapExit { TargetId = src.Id };

        // capture for undo closure
        var undoFromId = src.Id;
        // The undo closure keeps ids rather than room objects and looks the source up again when
        // it runs. If the source is gone by then, only the new room is removed.
        var undoNewId  = room.Id;
        var undoDir    = dir;
        _mapUndoStack.Push(() =>
        {
            // Comparing with == true also covers a null ActiveMap, because a null result is not
            // equal to true.
            if (ActiveMap?.Rooms.TryGetValue(undoFromId, out var s) == true)
                s.Exits.Remove(undoDir);
            // The reverse exit lives inside the new room, so removing the room also removes that
            // exit.
            ActiveMap?.Rooms.Remove(undoNewId);
        });

        MapUpdated?.Invoke();
        return room.Id;
    }

    /// <summary>Remove a room and all exits (in and out) that reference it.</summary>
    public bool DeleteRoom(string roomId)
    {
        if (ActiveMap is null || !ActiveMap.Rooms.ContainsKey(roomId)) return false;

        // Every room is scanned, including the one being deleted, so all exits that point at it
        // are removed.
        foreach (var room in ActiveMap.Rooms.Values)
        {
            // ToList copies the matching keys first, because removing entries from a Dictionary
            // while enumerating it throws.
            foreach (var dir in room.Exits
                .Where(kv => kv.Value.TargetId == roomId)
                .Select(kv => kv.Key)
                .ToList())
                room.Exits.Remove(dir);
        }

        ActiveMap.Rooms.Remove(roomId);
        // Clearing both ids keeps the current room and the display centre from naming a room that
        // is no longer in Rooms.
        if (ActiveMap.CurrentRoomId == roomId)
        {
            ActiveMap.CurrentRoomId       = null;
            ActiveMap.DisplayCenterRoomId = null;
        }
        // Nothing is pushed onto _mapUndoStack here, so a later UndoMapEdit reverses the most
        // recent dig, not this delete.
        MapUpdated?.Invoke();
        return true;
    }

    public void UndoMapEdit()
    {
        // An empty stack is a silent no-op and raises no event. Two digs in a row are undone
        // newest first.
        if (_mapUndoStack.Count == 0) return;
        _mapUndoStack.Pop().Invoke();
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Long compass words become short keys, and every other input passes through lowercased. For
    /// example, "Enter" becomes "enter" and "N" becomes "n".
    /// </summary>
    private static string NormalizeDir(string d) => d.ToLowerInvariant() switch
    {
        "north" => "n", "south" => "s", "east" => "e", "west" => "w",
        "northeast" => "ne", "northwest" => "nw",
        "southeast" => "se", "southwest" => "sw",
        "up" => "u", "down" => "d",
        var x => x
    };

    /// <summary>
    /// Only the ten short keys have a reverse, so the input must already be normalized. "north"
    /// gives null here.
    /// </summary>
    private static string? ReverseDir(string d) => d.ToLowerInvariant() switch
    {
        "n" => "s", "s" => "n", "e" => "w", "w" => "e",
        "ne" => "sw", "sw" => "ne", "nw" => "se", "se" => "nw",
        "u" => "d", "d" => "u",
        _ => null
    };

    // ─────────────────────────────────────────────────────────
    //  Extended list variable operations
    // ─────────────────────────────────────────────────────────

    private void ExecList(ScriptCommand cmd)
    {
        // Only the variable name is required. Without an operation, op becomes "show", which falls
        // to the default branch and prints the list.
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {variable} {operation} [args]"); return; }

        var name = SubstituteAll(cmd.Args[0]);
        var op   = cmd.Args.Count > 1 ? SubstituteAll(cmd.Args[1]).ToLowerInvariant() : "show";

        switch (op)
        {
            case "create":
                // Clearing first means a shorter new list leaves no stale items above its count.
                TtListClear(name);
                if (cmd.Args.Count > 2)
                {
                    // Empty pieces are dropped, so "a;;b" gives [1]=a, [2]=b and [0]=2.
                    var items = SubstituteAll(cmd.Args[2]).Split(';', StringSplitOptions.RemoveEmptyEntries);
                    for (int i = 0; i < items.Length; i++)
                        Variables.Set($"{name}[{i + 1}]", items[i], _currentClass);
                    Variables.Set($"{name}[0]", items.Length.ToString(), _currentClass);
                }
                else
                    Variables.Set($"{name}[0]", "0", _currentClass);
                break;

            case "add":
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} add {item}"); return; }
                {
                    // The item is appended at count+1. For example, a three-item list gets the new
                    // item in [4], and [0] becomes 4.
                    var count = TtListCount(name) + 1;
                    Variables.Set($"{name}[{count}]", SubstituteAll(cmd.Args[2]), _currentClass);
                    Variables.Set($"{name}[0]", count.ToString(), _currentClass);
                }
                break;

            case "delete":
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} delete {index}"); return; }
                {
                    var len = TtListCount(name);
                    // A non-numeric or out-of-range index does nothing. Otherwise later items
                    // shift down one slot: deleting 2 from [a,b,c] gives [1]=a, [2]=c, removes
                    // [3], and sets [0] to 2.
                    if (!int.TryParse(SubstituteAll(cmd.Args[2]), out var idx) || idx < 1 || idx > len) break;
                    for (int i = idx; i < len; i++)
                        Variables.Set($"{name}[{i}]", Variables.Get($"{name}[{i+1}]") ?? string.Empty, _currentClass);
                    Variables.Unset($"{name}[{len}]");
                    Variables.Set($"{name}[0]", (len - 1).ToString(), _currentClass);
                }
                break;

            case "insert":
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} insert {index} {item}"); return; }
                {
                    var len = TtListCount(name);
                    // The index is clamped to 1..len+1, and a non-numeric index inserts at the
                    // front. For example, inserting at 9 in a three-item list clamps to 4, which
                    // appends.
                    var ins = int.TryParse(SubstituteAll(cmd.Args[2]), out var iv)
                        ? Math.Clamp(iv, 1, len + 1)
                        : 1;
                    // The shift runs from the top down, so each slot is copied upward before it is
                    // overwritten.
                    for (int i = len; i >= ins; i--)
                        Variables.Set($"{name}[{i+1}]", Variables.Get($"{name}[{i}]") ?? string.Empty, _currentClass);
                    Variables.Set($"{name}[{ins}]", SubstituteAll(cmd.Args[3]), _currentClass);
                    Variables.Set($"{name}[0]", (len + 1).ToString(), _currentClass);
                }
                break;

            case "get":
                // #list {name} get {resultvar} {index}
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} get {result} {index}"); return; }
                {
                    // args: [name, "get", resultVar, indexExpr]
                    var rv  = cmd.Args[2];
                    // The result variable name is used unsubstituted. A non-numeric index becomes
                    // 0, which reads the count slot. An index past the end yields an empty string.
                    var idx = int.TryParse(SubstituteAll(cmd.Args[3]), out var iv) ? iv : 0;
                    Variables.Set(rv, Variables.Get($"{name}[{idx}]") ?? string.Empty, _currentClass);
                }
                break;

            case "find":
            case "fnd":
                // #list {name} find {resultvar} {pattern}
                // Sets resultvar to the 1-based index of the first matching item, or 0 if not found.
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} find {result} {item}"); return; }
                {
                    var rv      = cmd.Args[2];
                    var pattern = SubstituteAll(cmd.Args[3]);
                    // The first item that matches wins. Because items are numbered from 1, the
                    // result 0 unambiguously means no match.
                    var regex   = TtPatternToRegex(pattern);
                    var len     = TtListCount(name);
                    var found   = 0;
                    for (int i = 1; i <= len; i++)
                    {
                        var item = Variables.Get($"{name}[{i}]") ?? string.Empty;
                        if (regex.IsMatch(item)) { found = i; break; }
                    }
                    Variables.Set(rv, found.ToString(), _currentClass);
                }
                break;

            case "set":
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} set {index} {value}"); return; }
                {
                    var len = TtListCount(name);
                    // Set only overwrites an existing slot. It cannot grow the list, so an index
                    // outside 1..len does nothing.
                    if (!int.TryParse(SubstituteAll(cmd.Args[2]), out var idx) || idx < 1 || idx > len) break;
                    Variables.Set($"{name}[{idx}]", SubstituteAll(cmd.Args[3]), _currentClass);
                }
                break;

            case "size":
            case "length":
                // #list {name} size {resultvar}
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} size {result}"); return; }
                // The result name is not substituted, and the stored value is the count as
                // TtListCount reports it.
                Variables.Set(cmd.Args[2], TtListCount(name).ToString(), _currentClass);
                break;

            case "copy":
                // #list {source} copy {destination}
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {source} copy {destination}"); return; }
                {
                    // Args[2] names the destination list even though the local is called src. The
                    // destination is cleared, items 1..len are copied from the list named first,
                    // and the count is written last.
                    var src = cmd.Args[2];
                    var len = TtListCount(name);
                    TtListClear(src);
                    for (int i = 1; i <= len; i++)
                        Variables.Set($"{src}[{i}]", Variables.Get($"{name}[{i}]") ?? string.Empty, _currentClass);
                    Variables.Set($"{src}[0]", len.ToString(), _currentClass);
                }
                break;

            case "collapse":
                // #list {name} collapse {resultvar} [separator]
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} collapse {result} [separator]"); return; }
                {
                    // The separator defaults to one space. An empty list gives an empty string.
                    var sep  = cmd.Args.Count > 3 ? SubstituteAll(cmd.Args[3]) : " ";
                    var len  = TtListCount(name);
                    var vals = Enumerable.Range(1, len).Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty);
                    Variables.Set(cmd.Args[2], string.Join(sep, vals), _currentClass);
                }
                break;

            case "explode":
                // #list {name} explode {string} {separator}
                // Splits {string} by {separator} into the list.
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} explode {string} {separator}"); return; }
                {
                    var src  = SubstituteAll(cmd.Args[2]);
                    var sep  = SubstituteAll(cmd.Args[3]);
                    // StringSplitOptions.None keeps empty pieces, so "a,,b" split on "," gives
                    // three items with an empty middle one. An empty separator splits the string
                    // into single characters.
                    var parts = sep.Length > 0
                        ? src.Split(sep, StringSplitOptions.None)
                        : src.Select(c => c.ToString()).ToArray();
                    TtListClear(name);
                    for (int i = 0; i < parts.Length; i++)
                        Variables.Set($"{name}[{i + 1}]", parts[i], _currentClass);
                    Variables.Set($"{name}[0]", parts.Length.ToString(), _currentClass);
                }
                break;

            case "reverse":
                // #list {name} reverse
                {
                    // The items are rewritten in place over slots 1..len. The count does not
                    // change, so [0] is not touched.
                    var len  = TtListCount(name);
                    var arg = Enumerable.Range(1, len)
                                .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                                .Reverse()
                                .ToList();
                    for (int i = 0; i < len; i++)
                        Variables.Set($"{name}[{i + 1}]", arg[i], _currentClass);
                }
                break;

            case "shuffle":
                // #list {name} shuffle
                {
                    var len  = TtListCount(name);
                    var items = Enumerable.Range(1, len)
                                .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                                .ToList();
                    // A new Random is made on every call. The Fisher-Yates loop swaps each
                    // position i, from the end down, with a random j in 0..i.
                    var rng = new Random();
                    // Fisher-Yates
                    for (int i = items.Count - 1; i > 0; i--)
                    {
                        var j = rng.Next(i + 1);
                        (items[i], items[j]) = (items[j], items[i]);
                    }
                    for (int i = 0; i < len; i++)
                        Variables.Set($"{name}[{i + 1}]", items[i], _currentClass);
                }
                break;

            case "swap":
                // #list {name} swap {index1} {index2}
                if (cmd.Args.Count < 4) { Warn(cmd, "requires {variable} swap {index1} {index2}"); return; }
                {
                    var len = TtListCount(name);
                    if (!int.TryParse(SubstituteAll(cmd.Args[2]), out var i1) ||
                        !int.TryParse(SubstituteAll(cmd.Args[3]), out var i2)) break;
                    // Both indices must lie in 1..len, or nothing changes. Equal indices write the
                    // same value back.
                    if (i1 < 1 || i1 > len || i2 < 1 || i2 > len) break;
                    var v1 = Variables.Get($"{name}[{i1}]") ?? string.Empty;
                    var v2 = Variables.Get($"{name}[{i2}]") ?? string.Empty;
                    Variables.Set($"{name}[{i1}]", v2, _currentClass);
                    Variables.Set($"{name}[{i2}]", v1, _currentClass);
                }
                break;

            case "filter":
                // #list {source} filter {result} {regex}
                if (cmd.Args.Count < 4)
                    { Warn(cmd, "requires {source} filter {result} {regex}"); return; }
                {
                    var resultVar = cmd.Args[2];
                    var pattern   = SubstituteAll(cmd.Args[3]);
                    var len       = TtListCount(name);
                    // The source list is only read. The result list is rebuilt from the matches
                    // and always gets an explicit count, which is 0 when nothing matches.
                    var matches   = Enumerable.Range(1, len)
                                        .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                                        .Where(v => TtPatternToRegex(pattern).IsMatch(v))
                                        .ToList();
                    TtListClear(resultVar);
                    for (int i = 0; i < matches.Count; i++)
                        Variables.Set($"{resultVar}[{i + 1}]", matches[i], _currentClass);
                    Variables.Set($"{resultVar}[0]", matches.Count.ToString(), _currentClass);
                }
                break;

            case "clear":
            case "clr":
                // TtListClear also removes [0], so the count is written back as 0 and the list
                // stays defined as empty.
                TtListClear(name);
                Variables.Set($"{name}[0]", "0", _currentClass);
                break;

            case "order":
                // #list {name} order — sort numerically
                {
                    var len  = TtListCount(name);
                    var vals = Enumerable.Range(1, len)
                              .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                              .ToList();
                    // A value that fails to parse is left as 0, so "abc" sorts like 0. List.Sort
                    // is not stable, so items with equal keys may change order.
                    vals.Sort((a, b) =>
                    {
                        double.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var na);
                        double.TryParse(b, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var nb);
                        return na.CompareTo(nb);
                    });
                    for (int i = 0; i < len; i++)
                        Variables.Set($"{name}[{i+1}]", vals[i], _currentClass);
                }
                break;

            case "sort":
            case "srt":
                // #list {name} sort [alpha|numeric] [asc|desc]
                {
                    var len   = TtListCount(name);
                    var items = Enumerable.Range(1, len)
                                .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                                .ToList();
                    // Any mode other than "numeric" sorts alphabetically, ignoring case with an
                    // ordinal comparison. Any direction other than "desc" sorts ascending.
                    var mode  = cmd.Args.Count > 2 ? SubstituteAll(cmd.Args[2]).ToLowerInvariant() : "alpha";
                    var dir   = cmd.Args.Count > 3 ? SubstituteAll(cmd.Args[3]).ToLowerInvariant() : "asc";
                    var desc  = dir == "desc";

                    if (mode == "numeric")
                        items.Sort((a, b) =>
                        {
                            double.TryParse(a, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var na);
                            double.TryParse(b, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out var nb);
                            return desc ? nb.CompareTo(na) : na.CompareTo(nb);
                        });
                    else
                        items.Sort((a, b) => desc
                            ? string.Compare(b, a, StringComparison.OrdinalIgnoreCase)
                            : string.Compare(a, b, StringComparison.OrdinalIgnoreCase));

                    for (int i = 0; i < len; i++)
                        Variables.Set($"{name}[{i+1}]", items[i], _currentClass);
                }
                break;

            case "tokenize":
                // #list {name} tokenize {string} — one char per element
                if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} tokenize {string}"); return; }
                {
                    // Each UTF-16 char becomes one item. An empty string leaves an empty list with
                    // [0]=0.
                    var src = SubstituteAll(cmd.Args[2]);
                    TtListClear(name);
                    for (int i = 0; i < src.Length; i++)
                        Variables.Set($"{name}[{i + 1}]", src[i].ToString(), _currentClass);
                    Variables.Set($"{name}[0]", src.Length.ToString(), _currentClass);
                }
                break;

            case "numerate":
                // #list {name} numerate — strip empty items
                {
                    var len   = TtListCount(name);
                    // Empty items are dropped and the rest renumbered. For example, [a,"",b]
                    // becomes [1]=a, [2]=b and [0]=2.
                    var clean = Enumerable.Range(1, len)
                                .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty)
                                .Where(v => v.Length > 0)
                                .ToList();
                    TtListClear(name);
                    for (int i = 0; i < clean.Count; i++)
                        Variables.Set($"{name}[{i+1}]", clean[i], _currentClass);
                    Variables.Set($"{name}[0]", clean.Count.ToString(), _currentClass);
                }
                break;

            case "simplify":
                // #list {name} simplify — collapse to single semicolon-joined string
                {
                    var len  = TtListCount(name);
                    var vals = Enumerable.Range(1, len)
                               .Select(i => Variables.Get($"{name}[{i}]") ?? string.Empty);
                    // The joined text goes into the plain variable name with no index. The indexed
                    // slots are kept, so both forms coexist afterward.
                    Variables.Set(name, string.Join(";", vals), _currentClass);
                }
                break;

            default:
                // "show" or any unrecognized operation: print the list contents
                {
                    // A missing slot prints as blank after its index.
                    var len = TtListCount(name);
                    Echo($"[List] {name} ({len} items):");
                    for (int i = 1; i <= len; i++)
                        Echo($"  [{i}] {Variables.Get($"{name}[{i}]")}");
                }
                break;
        }
    }

    // ─────────────────────────────────────────────────────────
    //  Ampersand builtins  (&list[], &list[%*], &keys[list])
    // ─────────────────────────────────────────────────────────

    /// <summary>
    /// Evaluate the &amp; part (without the leading &amp;) once the bracket index has been
    /// stripped. <c>explicitList</c> is true for <c>&amp;list[%*]</c> and
    /// <c>&amp;keys[list]</c> so the count is returned even when the source is empty.
    /// </summary>
    private string AmpersandCount(string name, bool explicitList)
    {
        // &list[%*] is equivalent to &list
        if (name.EndsWith("[%*]", StringComparison.Ordinal))
            name = name[..^4];

        var listCount  = TtListCount(name);
        // The associative scan, which walks every variable, runs only when no list count is found.
        // The order of checks is list count, then associative keys, then "0" for an explicit list
        // request, then a 1/0 scalar presence check.
        var assocCount = listCount > 0 ? 0 : AssocKeys(name).Count();

        if (listCount > 0)  return listCount.ToString();
        if (assocCount > 0)  return assocCount.ToString();
        if (explicitList)     return "0";

        // No list, no assoc keys — scalar presence check
        return Variables.Get(name) is null ? "0" : "1";
    }

    private int TtListCount(string name)
    {
        // $list[0] holds the explicit count; use it if present.
        var explicitCount = Variables.Get($"{name}[0]");
        // A parsable [0] is trusted even if the slots disagree with it. Without one, counting
        // stops at the first gap: slots [1], [2] and [4] give 2.
        if (explicitCount is not null && int.TryParse(explicitCount, out var count)) return count;
        // No explicit count — count contiguous slots from $list[1] upward.
        var stored = 0;
        while (Variables.Get($"{name}[{stored + 1}]") is not null) stored++;
        return stored;
    }

    private void TtListClear(string name)
    {
        var len = TtListCount(name);
        // Slots 0..len are removed, including the count. Any slots above the count that were set
        // separately remain.
        for (int i = 0; i <= len; i++)
            Variables.Unset($"{name}[{i}]");
    }

    /// <summary>
    /// Return the distinct keys of the associative array rooted at
    /// <paramref name="baseName"/> — i.e. the bracketed part of every set
    /// variable of the form <c>{baseName}[key]</c>.
    /// </summary>
    private IEnumerable<string> AssocKeys(string baseName)
    {
        // The prefix match and the duplicate check both ignore case, and the first spelling seen
        // is kept. A key ends at the first ']', so "m[a][b]" yields "a". The order follows
        // GetAll's enumeration.
        var prefix = baseName + "[";
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var keys = new List<string>();

        foreach (var raw in Variables.GetAll().Keys)
        {
            if (!raw.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) continue;
            var end = raw.IndexOf(']', prefix.Length);
            if (end < 0) continue;
            var inner = raw[prefix.Length..end];
            if (seen.Add(inner)) keys.Add(inner);
        }
        return keys;
    }

    // ─────────────────────────────────────────────────────────
    //  #log  — session log to file
    // ─────────────────────────────────────────────────────────

    private void ExecLog(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 1) { Warn(cmd, "requires {subcommand|filename}"); return; }
        // The lowercased text is used only to pick a subcommand. The default branch substitutes
        // Args[0] again so the filename keeps its case.
        var arg = SubstituteAll(cmd.Args[0]).ToLowerInvariant();

        switch (arg)
        {
            case "off":
            case "close":
                CloseLog();
                break;

            case "timestamp":
                // Only the flag changes here, and "notimestamp" clears it without echoing
                // anything.
                _logTimestamp = true;
                Echo("[Log] Timestamps enabled.");
                break;

            case "notimestamp":
                _logTimestamp = false;
                break;

            case "info":
                Echo($"[Log] File  : {(_logPath is null ? "(none)" : _logPath)}");
                Echo($"[Log] Stamp : {(_logTimestamp ? "ON" : "OFF")}");
                break;

            case "make":
                if (cmd.Args.Count < 2) { Warn(cmd, "#log make requires {directory}"); return; }
                // CreateDirectory also succeeds when the directory already exists, so "make" can
                // be repeated.
                var dir = ResolvePath(SubstituteAll(cmd.Args[1]));
                try { System.IO.Directory.CreateDirectory(dir); Echo($"[Log] Directory created: {dir}"); }
                catch (Exception ex) { Echo($"[Log] Error creating directory: {ex.Message}"); }
                break;

            case "remove":
                if (cmd.Args.Count < 2) { Warn(cmd, "#log remove requires {path}"); return; }
                var rem = ResolvePath(SubstituteAll(cmd.Args[1]));
                try
                {
                    // A file is checked before a directory. Directory.Delete with recursive false
                    // throws on a non-empty directory, and the catch reports that.
                    if (System.IO.File.Exists(rem)) { System.IO.File.Delete(rem); Echo($"[Log] Removed: {rem}"); }
                    else if (System.IO.Directory.Exists(rem)) { System.IO.Directory.Delete(rem, false); Echo($"[Log] Removed: {rem}"); }
                    else Echo($"[Log] Not found: {rem}");
                }
                catch (Exception ex) { Echo($"[Log] Error removing: {ex.Message}"); }
                break;

            case "move":
                if (cmd.Args.Count < 3) { Warn(cmd, "#log move requires {source} {destination}"); return; }
                var src = ResolvePath(SubstituteAll(cmd.Args[1]));
                var dst = ResolvePath(SubstituteAll(cmd.Args[2]));
                // With overwrite true, an existing destination file is replaced. Errors, such as a
                // missing source, are echoed instead of thrown.
                try { System.IO.File.Move(src, dst, overwrite: true); Echo($"[Log] Moved {src} → {dst}"); }
                catch (Exception ex) { Echo($"[Log] Error moving: {ex.Message}"); }
                break;

            case "overwrite":
                if (cmd.Args.Count < 2) { Warn(cmd, "#log overwrite requires {filename}"); return; }
                OpenLog(ResolvePath(SubstituteAll(cmd.Args[1])), append: false);
                break;

            case "append":
                if (cmd.Args.Count < 2) { Warn(cmd, "#log append requires {filename}"); return; }
                OpenLog(ResolvePath(SubstituteAll(cmd.Args[1])), append: true);
                break;

            default:
                // Plain filename = append (TT++ default)
                OpenLog(ResolvePath(SubstituteAll(cmd.Args[0])), append: true);
                break;
        }
    }

    /// <summary>Starts the session log at <paramref name="path"/>, appending, as #log append does
    /// (with timestamps as #log timestamp sets them); a connection profile's Logging options use it.</summary>
    public void StartLog(string path, bool timestamp)
    {
        // The flag is set before the file opens, so it applies from the first logged line.
        _logTimestamp = timestamp;
        OpenLog(ResolvePath(path), append: true);
    }

    private void OpenLog(string path, bool append)
    {
        // Closing first keeps a single writer open. If the open then fails, the old log is already
        // closed and _logPath stays null.
        CloseLog();
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
            // AutoFlush pushes every write to the file at once, so the log is current even if the
            // writer is never closed.
            _logWriter = new System.IO.StreamWriter(path, append, System.Text.Encoding.UTF8) { AutoFlush = true };
            _logPath = path;
            Echo($"[Log] Logging to {path} ({(append ? "append" : "overwrite")})");
        }
        catch (Exception ex) { Echo($"[Log] Error opening {path}: {ex.Message}"); }
    }

    private void CloseLog()
    {
        // Calling this with no log open does nothing and prints no "stopped" message.
        if (_logWriter is null) return;
        _logWriter.Close();
        _logWriter = null;
        _logPath   = null;
        Echo("[Log] Logging stopped.");
    }

    // ─────────────────────────────────────────────────────────
    //  #lua / #luado  — run a Lua fragment
    // ─────────────────────────────────────────────────────────

    private void ExecLua(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0) { Warn(cmd, "requires {lua script}"); return; }
        // The Lua text is passed without SubstituteAll, so interpreter variables inside it are not
        // expanded here before Dispatch.
        var luaSrc = cmd.Args[0];
        Dispatch(luaSrc, "Lua");
    }
}
