/*
 * Holds a map as rooms keyed by string id, with landmark and terrain lookups, the current room,
 * and display state that is never saved. LoadFromFile looks at the first character to pick the
 * JSON, Mudlet XML or TinTin text loader. The TinTin loader splits brace-delimited fields and
 * decodes flag bits, then derives coordinates by a breadth-first walk. FindPath runs Dijkstra over
 * exits and returns the commands to send. NewId hands out unused numeric ids, and every loader
 * that reads rooms finishes with RebuildNextId so new ids start past the loaded ones.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Xml.Linq;

namespace brimeVel.Client.Mapper;

public class MapModel
{
    /// <summary>
    /// WhenWritingDefault leaves out properties that hold their type's default, such as a null
    /// CurrentRoomId, so on load those keep their initializer values.
    /// </summary>
    private static readonly JsonSerializerOptions _jsonOpts = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingDefault,
    };

    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public string Filename { get; set; } = "";
    /// <summary>
    /// Keys compare case-sensitively, and every MapExit.TargetId is looked up against these keys.
    /// </summary>
    public Dictionary<string, MapRoom> Rooms { get; set; } = new();
    public Dictionary<string, string> Landmarks { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, string> Terrains { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public string? CurrentRoomId { get; set; } = null;
    /// <summary>
    /// JsonIgnore keeps this display state and GlobalFlags out of saved files; neither Reset nor
    /// ReplaceWith touches DisplayZoom or GlobalFlags.
    /// </summary>
    [JsonIgnore] public string? DisplayCenterRoomId { get; set; } = null;
    [JsonIgnore] public double DisplayZoom { get; set; } = 1.0;
    [JsonIgnore] public int DisplayZ { get; set; } = 0;
    [JsonIgnore] public HashSet<string> GlobalFlags { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// LIFO trail of room ids, cleared by Reset and ReplaceWith and never serialized.
    /// </summary>
    [JsonIgnore] private readonly Stack<string> _history = new();
    /// <summary>
    /// Next id NewId will try; not saved, so each loader and ReplaceWith recompute it through
    /// RebuildNextId.
    /// </summary>
    [JsonIgnore] private int _nextId = 1;

    /// <summary>
    /// Null both when no room is current and when CurrentRoomId names a room that is no longer in
    /// Rooms.
    /// </summary>
    [JsonIgnore]
    public MapRoom? CurrentRoom
        => CurrentRoomId != null && Rooms.TryGetValue(CurrentRoomId, out var r) ? r : null;

    // ------------------------------------------------------------------

    public string NewId()
    {
        while (Rooms.ContainsKey(_nextId.ToString())) _nextId++;
        // Post-increment returns the free id and moves the counter past it: with rooms "1" and "2"
        // and _nextId 1, the loop reaches 3, "3" is returned and _nextId becomes 4.
        return (_nextId++).ToString();
    }

    public void RebuildNextId()
    {
        // Only keys that parse as integers count. Rooms "3", "abc" and "10" give _nextId 11, and
        // an empty map gives 1.
        int max = 0;
        foreach (var id in Rooms.Keys)
            if (int.TryParse(id, out var n) && n > max) max = n;
        _nextId = max + 1;
    }

    public void PushHistory(string roomId) => _history.Push(roomId);
    /// <summary>
    /// Returns null on an empty stack instead of throwing.
    /// </summary>
    public string? PopHistory() => _history.Count > 0 ? _history.Pop() : null;
    public void ClearHistory() => _history.Clear();

    // ------------------------------------------------------------------
    // Pathfinding (Dijkstra, weight-aware, respects avoid/block flags)

    public IReadOnlyList<string>? FindPath(string fromId, string toId)
    {
        // An empty list means no commands are needed, unlike null, which means no route or an
        // unknown room; this check comes before the existence check, so equal ids return empty
        // even if absent.
        if (fromId == toId) return new List<string>();
        if (!Rooms.ContainsKey(fromId) || !Rooms.ContainsKey(toId)) return null;

        // PriorityQueue has no decrease-key, so a room can be queued several times; stale entries
        // are dequeued later and relaxed again with the already better dist value, costing only
        // extra work.
        var dist = new Dictionary<string, int> { [fromId] = 0 };
        var prev = new Dictionary<string, (string from, string cmd)>();
        var queue = new PriorityQueue<string, int>();
        queue.Enqueue(fromId, 0);

        while (queue.Count > 0)
        {
            var cur = queue.Dequeue();
            // Once the target is dequeued its cost is final, so the search stops early.
            if (cur == toId) break;
            if (!Rooms.TryGetValue(cur, out var room)) continue;
            int curDist = dist[cur];

            foreach (var (cmd, exit) in room.Exits)
            {
                if (exit.NoGo) continue;
                // An exit is not followed when it is NoGo or carries either flag. A destination
                // room flagged avoid or block in any case is never entered, so such a toId always
                // yields null.
                if (exit.Flags.Contains("AVOID") || exit.Flags.Contains("BLOCK")) continue;
                if (!Rooms.TryGetValue(exit.TargetId, out var target)) continue;
                if (target.Flags.Contains("avoid", StringComparer.OrdinalIgnoreCase)
                    || target.Flags.Contains("block", StringComparer.OrdinalIgnoreCase)) continue;
                // Weights below 1 count as 1, which keeps every edge positive as Dijkstra
                // requires: weights 0, 1 and 5 cost 1, 1 and 5.
                int newDist = curDist + Math.Max(1, exit.Weight);
                // Only a strictly shorter cost replaces a route, so among equal-cost routes the
                // first one found is kept.
                if (!dist.TryGetValue(exit.TargetId, out int oldDist) || newDist < oldDist)
                {
                    dist[exit.TargetId] = newDist;
                    // An exit's Command, when set, is what gets sent; else its direction.
                    prev[exit.TargetId] = (cur, exit.Command.Length > 0 ? exit.Command : cmd);
                    queue.Enqueue(exit.TargetId, newDist);
                }
            }
        }

        // No prev entry means toId was never reached.
        if (!prev.ContainsKey(toId)) return null;

        var path = new List<string>();
        var step = toId;
        // Walks back from the target and inserts each command at the front so the list is in
        // travel order: A -n-> B -e-> C stores prev[C]=(B,"e") and prev[B]=(A,"n"), giving
        // ["n","e"].
        while (step != fromId)
        {
            var (from, cmd) = prev[step];
            path.Insert(0, cmd);
            step = from;
        }
        return path;
    }

    // ------------------------------------------------------------------
    // Lookup helpers

    /// <summary>Find a room by exact name (case-insensitive).</summary>
    public MapRoom? FindByName(string name)
        => Rooms.Values.FirstOrDefault(r => r.Name.Equals(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Find a room by exact internal ID.</summary>
    public MapRoom? FindById(string id)
        => Rooms.TryGetValue(id, out var r) ? r : null;

    /// <summary>
    /// Resolve a landmark candidate to a single room.
    /// Checks: internal ID → Landmarks dictionary → MUD VNUM → room name (first match).
    /// </summary>
    public MapRoom? Resolve(string idOrName)
    {
        // 1. Exact internal ID
        if (FindById(idOrName) is { } byId) return byId;
        // 2. Landmarks dictionary (case-insensitive)
        if (Landmarks.TryGetValue(idOrName, out var lmId) && FindById(lmId) is { } byLm) return byLm;
        // 3. VNUM stored on the room (imported from TinTin/Mudlet/brimeVel format)
        if (Rooms.Values.FirstOrDefault(r =>
                string.Equals(r.Vnum, idOrName, StringComparison.OrdinalIgnoreCase)) is { } byVnum)
            return byVnum;
        // 4. Name fallback
        return FindByName(idOrName);
    }

    public void SaveToFile(string path)
    {
        // Only public properties are written; JsonIgnore members and the private history and id
        // counter are omitted.
        var json = JsonSerializer.Serialize(this, _jsonOpts);
        File.WriteAllText(path, json, Encoding.UTF8);
        // Set only after a successful write, so a failed write leaves Filename unchanged.
        Filename = path;
    }

    public static MapModel LoadFromFile(string path)
    {
        // Sniff the first character: '<' = Mudlet XML, '{' or '[' = JSON,
        // anything else = TinTin++ plain text.
        int firstChar;
        // Reads a single character; StreamReader skips a UTF-8 byte order mark. An empty file
        // gives -1 and leading whitespace gives a space, so both go to the TinTin loader.
        using (var s = new System.IO.StreamReader(path, Encoding.UTF8))
            firstChar = s.Read();

        if (firstChar == '<')
            return LoadFromMudletXmlFile(path);
        if (firstChar == '{' || firstChar == '[')
        {
            // A null result is replaced by an empty model so the fix-ups below always have an
            // object.
            var loaded = JsonSerializer.Deserialize<MapModel>(File.ReadAllText(path, Encoding.UTF8), _jsonOpts)
                         ?? new MapModel();
            loaded.Filename = path;
            // The serializer fills new dictionaries that compare case-sensitively; landmarks and
            // terrains are looked up ignoring case.
            loaded.Landmarks = new(loaded.Landmarks, StringComparer.OrdinalIgnoreCase);
            loaded.Terrains  = new(loaded.Terrains, StringComparer.OrdinalIgnoreCase);
            // _nextId is not serialized, so it must be recomputed from the loaded keys.
            loaded.RebuildNextId();
            return loaded;
        }
        return LoadFromTinTinFile(path);
    }

    /// <summary>
    /// Load a TinTin++ text map file. Coordinates are derived from the exit directions.
    /// </summary>
    public static MapModel LoadFromTinTinFile(string path)
    {
        var model = new MapModel { Filename = path };
        var lines = File.ReadAllLines(path, Encoding.UTF8);
        string? currentId = null;

        foreach (var line in lines)
        {
            // A record needs at least its tag letter and a space.
            if (line.Length < 2) continue;

            // Only a positive integer sets the current room; otherwise CurrentRoomId stays null.
            if (line[0] == 'I' && line[1] == ' ')
            {
                // I {vnum} — room the player is in
                if (int.TryParse(line.Substring(2).Trim(), out var startVnum) && startVnum > 0)
                    model.CurrentRoomId = startVnum.ToString();
            }
            else if (line[0] == 'R' && line[1] == ' ')
            {
                // R {vnum} {flags} {color} {name} {symbol} {desc} {area} {note} {terrain} ...
                var f = ParseBraceFields(line, 2);
                // Fields 0 to 3 (vnum, flags, color, name) are required; shorter records are
                // dropped.
                if (f.Count < 4) continue;
                // currentId tracks the latest room record so the E lines that follow attach their
                // exits to it.
                currentId = f[0].Trim();
                if (string.IsNullOrEmpty(currentId)) continue;

                var room = new MapRoom
                {
                    Id          = currentId,
                    Name        = f[3],
                    Symbol      = f.Count > 4 ? f[4] : "",
                    Description = f.Count > 5 ? f[5].Replace("\\n", "\n") : "",
                    Area        = f.Count > 6 ? f[6] : "",
                    Vnum        = currentId,
                    Color       = f[2],
                };

                if (f.Count > 1 && int.TryParse(f[1], out var roomFlags))
                    DecodeRoomFlags(roomFlags, room);
                if (f.Count > 7 && !string.IsNullOrEmpty(f[7]))
                    room.Data["note"] = f[7];
                if (f.Count > 8 && !string.IsNullOrEmpty(f[8]))
                    room.Data["terrain"] = f[8];

                // A repeated vnum replaces the earlier room along with its exits.
                model.Rooms[currentId] = room;
            }
            else if (line[0] == 'E' && line[1] == ' ' && currentId != null)
            {
                // E {target} {direction} {command} {dir bits} {flags} {data} {weight} ...
                var f = ParseBraceFields(line, 2);
                // Target, direction and command are required.
                if (f.Count < 3) continue;

                string targetId = f[0].Trim();
                string dir = f[1].Trim();
                string cmd = f[2].Trim();

                int weight = 1;
                // The weight is read culture-independently, truncated and clamped to at least 1:
                // "2.7" gives 2, "0.5" gives 1, and a missing or unparsable field keeps 1.
                if (f.Count > 6 && double.TryParse(f[6], NumberStyles.Any, CultureInfo.InvariantCulture, out var w))
                    weight = Math.Max(1, (int)w);

                if (!model.Rooms.TryGetValue(currentId, out var room)) continue;

                var exit = new MapExit
                {
                    TargetId = targetId,
                    Command  = string.Equals(cmd, dir, StringComparison.OrdinalIgnoreCase) ? "" : cmd,
                    Weight   = weight,
                };
                if (f.Count > 4 && int.TryParse(f[4], out var exitFlags))
                    DecodeExitFlags(exitFlags, exit);

                // Exits are keyed by direction, so a later exit in the same direction overwrites
                // the earlier one.
                room.Exits[dir] = exit;
            }
        }

        // Runs only after every record is read, because the walk follows exits into rooms defined
        // later in the file.
        AssignCoordinates(model);
        model.RebuildNextId();
        return model;
    }

    private static void DecodeRoomFlags(int flags, MapRoom room)
    {
        // Each set bit adds one flag name, e.g. 17 adds avoid and static; FindPath reads only
        // avoid and block.
        if ((flags & 1)     != 0) room.Flags.Add("avoid");
        if ((flags & 2)     != 0) room.Flags.Add("hide");
        if ((flags & 4)     != 0) room.Flags.Add("leave");
        if ((flags & 8)     != 0) room.Flags.Add("void");
        if ((flags & 16)    != 0) room.Flags.Add("static");
        if ((flags & 32)    != 0) room.Flags.Add("curved");
        if ((flags & 256)   != 0) room.Flags.Add("invis");
        if ((flags & 16384) != 0) room.Flags.Add("block");
    }

    private static void DecodeExitFlags(int flags, MapExit exit)
    {
        if ((flags & 1) != 0) exit.Flags.Add("hide");
        // Avoid and block exits are also marked NoGo, which is the check FindPath makes first.
        if ((flags & 2) != 0) { exit.Flags.Add("avoid"); exit.NoGo = true; }
        if ((flags & 4) != 0) exit.Flags.Add("invis");
        if ((flags & 8) != 0) { exit.Flags.Add("block"); exit.NoGo = true; }
    }

    // ------------------------------------------------------------------
    // TinTin++ text-format parser

    private static List<string> ParseBraceFields(string line, int startPos)
    {
        // Jumps to each '{' and collects text up to its matching '}', keeping nested braces and
        // ignoring text between fields: "{1} {a{b}c}" gives ["1", "a{b}c"]. An unclosed last field
        // is added with whatever text remains.
        var fields = new List<string>();
        int i = startPos, n = line.Length;

        while (i < n)
        {
            while (i < n && line[i] != '{') i++;
            if (i >= n) break;
            i++; // consume '{'

            // Depth counting lets a '}' inside a nested pair stay in the field rather than end it.
            int depth = 1;
            var sb = new StringBuilder();
            while (i < n && depth > 0)
            {
                char c = line[i];
                if (c == '{') { depth++; sb.Append(c); }
                else if (c == '}') { if (--depth > 0) sb.Append(c); }
                else sb.Append(c);
                i++;
            }
            fields.Add(sb.ToString());
        }
        return fields;
    }

    private static void AssignCoordinates(MapModel model)
    {
        // Required because First() below throws on an empty dictionary.
        if (model.Rooms.Count == 0) return;

        var dirOffsets = new Dictionary<string, (int x, int y, int z)>(StringComparer.OrdinalIgnoreCase)
        {
            ["n"] = (0, -1, 0), ["north"] = (0, -1, 0),
            ["s"] = (0, 1, 0),  ["south"] = (0, 1, 0),
            ["e"] = (1, 0, 0),  ["east"] = (1, 0, 0),
            ["w"] = (-1, 0, 0), ["west"] = (-1, 0, 0),
            ["ne"] = (1, -1, 0), ["northeast"] = (1, -1, 0),
            ["nw"] = (-1, -1, 0), ["northwest"] = (-1, -1, 0),
            ["se"] = (1, 1, 0),  ["southeast"] = (1, 1, 0),
            ["sw"] = (-1, 1, 0), ["southwest"] = (-1, 1, 0),
            ["u"] = (0, 0, 1),   ["up"] = (0, 0, 1),
            ["d"] = (0, 0, -1),  ["down"] = (0, 0, -1),
        };

        var visited = new HashSet<string>();
        var queue = new Queue<string>();

        // Whichever key the dictionary enumerates first becomes the origin, so all coordinates are
        // relative to that room.
        var startId = model.Rooms.Keys.First();
        model.Rooms[startId].X = 0;
        model.Rooms[startId].Y = 0;
        model.Rooms[startId].Z = 0;
        visited.Add(startId);
        queue.Enqueue(startId);

        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!model.Rooms.TryGetValue(id, out var room)) continue;

            foreach (var (cmd, exit) in room.Exits)
            {
                // The first placement wins; a room reached again along a different path is never
                // moved.
                if (visited.Contains(exit.TargetId)) continue;
                if (!model.Rooms.TryGetValue(exit.TargetId, out var neighbor)) continue;
                // Only compass and up/down keys give an offset; other exits are left for the pass
                // below.
                if (!dirOffsets.TryGetValue(cmd, out var off)) continue;

                neighbor.X = room.X + off.x;
                neighbor.Y = room.Y + off.y;
                neighbor.Z = room.Z + off.z;
                visited.Add(exit.TargetId);
                queue.Enqueue(exit.TargetId);
            }
        }

        // Rooms reached only through non-directional exits of a placed room share its position
        foreach (var (_, room) in model.Rooms)
        {
            // A single pass: rooms placed here are not queued, so their own exits are expanded
            // only if enumeration reaches them later. Rooms not connected to the origin keep their
            // existing coordinates.
            if (visited.Contains(room.Id))
            {
                foreach (var (_, exit) in room.Exits)
                {
                    if (!visited.Contains(exit.TargetId) &&
                        model.Rooms.TryGetValue(exit.TargetId, out var t))
                    {
                        t.X = room.X; t.Y = room.Y; t.Z = room.Z;
                        visited.Add(exit.TargetId);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Load a Mudlet .xml map file.
    /// Coordinates are native (x, y, z from Mudlet room records).
    /// </summary>
    public static MapModel LoadFromMudletXmlFile(string path)
    {
        var model = new MapModel { Filename = path };
        var xml = XDocument.Load(path);
        // The map element may sit at any depth; without one, an empty model carrying only Filename
        // is returned.
        var mapEl = xml.Descendants("map").FirstOrDefault();
        if (mapEl == null) return model;

        // Build area id → name lookup
        var areaNames = new Dictionary<int, string>();
        // A missing areas element yields an empty sequence instead of null. An (int) cast of an
        // attribute that is not an integer throws and ends the whole load.
        foreach (var area in mapEl.Element("areas")?.Elements("area") ?? [])
        {
            if (area.Attribute("id") is { } areaId)
                areaNames[(int)areaId] = (string?)area.Attribute("name") ?? "";
        }

        // Build environment id → color index lookup
        var envColors = new Dictionary<int, int>();
        foreach (var env in mapEl.Element("environments")?.Elements("environment") ?? [])
        {
            if (env.Attribute("id") is { } envId && env.Attribute("color") is { } colIdx)
                envColors[(int)envId] = (int)colIdx;
        }

        foreach (var room in mapEl.Element("rooms")?.Elements("room") ?? [])
        {
            if (room.Attribute("id") is not { } idAttr) continue;
            int numericId = (int)idAttr;
            // Non-positive ids are skipped, which matches the TinTin loader's rule for the current
            // room.
            if (numericId <= 0) continue;
            string id = numericId.ToString();

            var r = new MapRoom
            {
                Id    = id,
                Vnum  = id,
                Name  = (string?)room.Attribute("title") is { Length: > 0 } t ? t : "(unnamed)",
            };

            if (room.Attribute("area") is { } areaAttr && (int)areaAttr != 0)
                r.Area = areaNames.TryGetValue((int)areaAttr, out var aName) ? aName : ((int)areaAttr).ToString();

            if (room.Attribute("environment") is { } envAttr)
            {
                int envId = (int)envAttr;
                // For unknown ids fall back to treating env value as direct color index
                int colorIdx = envColors.TryGetValue(envId, out int ci) ? ci : envId;
                // Index 0 is the empty name and is excluded along with anything past the table.
                if (colorIdx >= 1 && colorIdx < _mudletEnvColorNames.Length)
                    r.Color = _mudletEnvColorNames[colorIdx];
            }

            if (room.Element("coord") is { } coord)
            {
                // Missing coordinate attributes default to 0.
                r.X = (int?)coord.Attribute("x") ?? 0;
                r.Y = (int?)coord.Attribute("y") ?? 0;
                r.Z = (int?)coord.Attribute("z") ?? 0;
            }

            foreach (var feature in room.Element("features")?.Elements("feature") ?? [])
            {
                string? ftype = (string?)feature.Attribute("type");
                // Each feature type becomes a "feature-" key in Data with the value "true".
                if (!string.IsNullOrEmpty(ftype)) r.Data[$"feature-{ftype}"] = "true";
            }

            foreach (var exit in room.Elements("exit"))
            {
                // A missing target counts as -1, so the exit is dropped.
                int target = (int)(exit.Attribute("target") ?? new XAttribute("target", -1));
                if (target < 0) continue;

                // Normal exits have a 'direction' attribute.
                // Special exits (special=1) have no direction — their action is in 'command'.
                string dirName = (string?)exit.Attribute("direction") ?? "";
                int isSpecial = (int)(exit.Attribute("special") ?? new XAttribute("special", 0));
                string specialCmd = (string?)exit.Attribute("command") ?? "";

                string dir;
                if (string.IsNullOrEmpty(dirName))
                {
                    // Special exit: use command as the direction key (e.g. "enter", "study")
                    if (isSpecial != 1 || string.IsNullOrEmpty(specialCmd)) continue;
                    dir = specialCmd;
                }
                else
                {
                    // Direction names not in the table are skipped; a match is always non-null,
                    // hence the null-forgiving operator.
                    if (!_mudletDirToShort.TryGetValue(dirName, out dir!)) continue;
                }

                // door: 0=open, 1=closed, 2=locked, 3=no-pass/hidden-wall
                int door = (int)(exit.Attribute("door") ?? new XAttribute("door", 0));
                int hidden = (int)(exit.Attribute("hidden") ?? new XAttribute("hidden", 0));
                // The hidden attribute overrides door. Door values 0 to 3 are cast straight to
                // DoorState, and any other value falls back to Open.
                DoorState ds = hidden == 1 ? DoorState.Hidden
                             : door >= 0 && door <= 3 ? (DoorState)door : DoorState.Open;

                // Only Locked sets NoGo, so FindPath routes through closed or hidden doors but not
                // locked ones.
                r.Exits[dir] = new MapExit
                {
                    TargetId = target.ToString(),
                    Door = ds,
                    NoGo = ds == DoorState.Locked,
                };
            }

            // A repeated room id replaces the earlier room.
            model.Rooms[id] = r;
        }

        model.RebuildNextId();
        return model;
    }

    // ------------------------------------------------------------------
    // Mudlet color index → named color (indices 1–16)
    private static readonly string[] _mudletEnvColorNames =
    {
        "", "red", "green", "yellow", "blue", "magenta", "cyan", "white", "black",
        "light red", "light green", "light yellow", "light blue",
        "light magenta", "light cyan", "light white", "light black"
    };

    // Mudlet direction name → brimeVel/TinTin short code
    private static readonly Dictionary<string, string> _mudletDirToShort = new(StringComparer.OrdinalIgnoreCase)
    {
        ["north"] = "n",  ["south"] = "s",  ["east"] = "e",  ["west"]  = "w",
        ["northeast"] = "ne", ["northwest"] = "nw", ["southeast"] = "se",
        ["southwest"] = "sw", ["up"] = "u", ["down"] = "d",
        ["in"] = "in", ["out"] = "out",
    };

    // ------------------------------------------------------------------

    public void Reset()
    {
        // Version, Name, Filename, DisplayZoom and GlobalFlags are left as they are.
        Rooms.Clear();
        Landmarks.Clear();
        Terrains.Clear();
        CurrentRoomId = null;
        DisplayCenterRoomId = null;
        DisplayZ = 0;
        _history.Clear();
        _nextId = 1;
    }

    public void ReplaceWith(MapModel other)
    {
        // Entries are copied into the existing dictionaries, so Landmarks and Terrains keep their
        // case-insensitive comparers whatever other's dictionaries use.
        Rooms.Clear();
        foreach (var (k, v) in other.Rooms) Rooms[k] = v;
        Landmarks.Clear();
        foreach (var (k, v) in other.Landmarks) Landmarks[k] = v;
        Terrains.Clear();
        foreach (var (k, v) in other.Terrains) Terrains[k] = v;
        CurrentRoomId = other.CurrentRoomId;
        DisplayCenterRoomId = other.DisplayCenterRoomId;
        // DisplayZoom and GlobalFlags are not taken from other.
        DisplayZ = other.DisplayZ;
        Version = other.Version;
        Name = other.Name;
        Filename = other.Filename;
        _history.Clear();
        // The id counter is recomputed from the new keys, because other's counter is private state
        // that is not copied.
        RebuildNextId();
    }
}
