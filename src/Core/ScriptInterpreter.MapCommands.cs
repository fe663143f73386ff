/*
 * Implements the #map script command family against the interpreter's ActiveMap. That map is a
 * graph of MapRoom objects joined by direction-keyed MapExit entries. ExecMap substitutes and
 * lower-cases the first argument, then routes to one handler per subcommand. Handlers read further
 * arguments through SubstituteAll, change rooms, exits, history, landmarks or terrains, echo a
 * status line and usually raise MapUpdated so views can redraw. Dig and link push closures onto
 * _mapUndoStack for #map undo, movement-style handlers record the room left via PushHistory for
 * #map return, and travel and path turn a FindPath route into direction strings.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Media;
using System.Net.Sockets;
using brimeVel.Client.Mapper;
using NLua;
using Microsoft.Extensions.Logging;

namespace brimeVel.Client.Core;

/// <summary>
/// Executes <see cref="ScriptCommand"/> instances against live client state.
/// </summary>
public sealed partial class ScriptInterpreter
{
    // ── Map ──────────────────────────────────────────────────────────────────

    /// <summary>Maps a direction token to a (dx, dy, dz) unit vector.</summary>
    private static (int dx, int dy, int dz) DirDelta(string d) => d.ToLowerInvariant() switch
    {
        "n"  => ( 0, -1,  0),
        "s"  => ( 0,  1,  0),
        "e"  => ( 1,  0,  0),
        "w"  => (-1,  0,  0),
        "ne" => ( 1, -1,  0),
        "nw" => (-1, -1,  0),
        "se" => ( 1,  1,  0),
        "sw" => (-1,  1,  0),
        "u"  => ( 0,  0,  1),
        "d"  => ( 0,  0, -1),
        _    => ( 0,  0,  0)
    };

    /// <summary>
    /// Dispatches a #map command by its first argument after substitution and lower-casing, so
    /// CREATE and create route the same way. With no arguments it prints help and returns.
    /// </summary>
    private void ExecMap(ScriptCommand cmd)
    {
        if (cmd.Args.Count == 0) { MapShowHelp(); return; }
        string sub = SubstituteAll(cmd.Args[0]).ToLowerInvariant();

        // Subcommands tested before the ActiveMap null check run even with no map: create and
        // rename build one, read loads one, and reset, write and destroy handle the null case
        // themselves. Every handler reached after the check can dereference ActiveMap with the
        // null-forgiving operator.
        if (sub == "create")               { ExecMapCreate(cmd);    return; }
        if (sub is "read" or "load")       { ExecMapRead(cmd);      return; }
        if (sub == "reset")                { ExecMapReset();        return; }
        if (sub == "rename")               { ExecMapRename(cmd);    return; }
        if (sub == "zoom")                 { ExecMapZoom(cmd);      return; }
        if (sub == "list")                 { ExecMapList(cmd);      return; }
        if (sub == "find")                 { ExecMapFind(cmd);      return; }
        if (sub is "write" or "save")      { ExecMapWrite(cmd);     return; }
        // info with an id argument is dispatched here, ahead of the null check; bare info falls
        // through to the switch and so needs an active map.
        if (sub == "info" && cmd.Args.Count > 1) { ExecMapInfo(cmd); return; }
        if (sub == "destroy")              { ExecMapDestroy();      return; }

        // From here on, a missing map ends the command with a hint instead of a null dereference.
        if (ActiveMap is null)
        { Echo("[Map] No active map. Use #map create to start one."); return; }

        if (sub == "landmark")             { ExecMapLandmark(cmd);  return; }
        if (sub == "unlandmark")           { ExecMapUnlandmark(cmd); return; }
        if (sub == "terrain")              { ExecMapTerrain(cmd);   return; }
        if (sub == "unterrain")            { ExecMapUnterrain(cmd); return; }

        switch (sub)
        {
            case "move":      ExecMapMove(cmd);      break;
            case "dig":       ExecMapDig(cmd);       break;
            case "undig":     ExecMapUndig(cmd);     break;
            case "link":      ExecMapLink(cmd);      break;
            case "unlink":    ExecMapUnlink(cmd);    break;
            case "goto":      ExecMapGoto(cmd);      break;
            case "room":      ExecMapRoom(cmd);      break;
            case "return":    ExecMapReturn();        break;
            case "run":       ExecMapRun(cmd);       break;
            case "path":      ExecMapPath(cmd);      break;
            case "name":      ExecMapName(cmd);      break;
            case "desc":      ExecMapDesc(cmd);      break;
            case "area":      ExecMapArea(cmd);      break;
            case "color":     ExecMapColor(cmd);     break;
            case "vnum":      ExecMapVnum(cmd);      break;
            case "flag":      ExecMapFlag(cmd);      break;
            case "set":       ExecMapSet(cmd);       break;
            case "get":       ExecMapGet(cmd);       break;
            case "weight":    ExecMapWeight(cmd);    break;
            case "delete":    ExecMapDelete(cmd);    break;
            case "info":      ExecMapInfo(cmd);      break;
            case "search":    ExecMapSearch(cmd);    break;
            case "center":    ExecMapCenter(cmd);    break;
            case "at":        ExecMapAt(cmd);        break;
            case "exit":      ExecMapExit(cmd);      break;
            case "exitflag":  ExecMapExitFlag(cmd);  break;
            case "roomflag":  ExecMapRoomFlag(cmd);  break;
            case "jump":      ExecMapJump(cmd);      break;
            case "travel":    ExecMapTravel(cmd);    break;
            case "undo":      ExecMapUndo();         break;
            // update changes nothing and only raises MapUpdated, forcing a redraw.
            case "update":    MapUpdated?.Invoke();  break;
            case "leave":     ExecMapLeave();         break;
            case "sync":      ExecMapSync();          break;
            case "entrance":  ExecMapEntrance(cmd);   break;
            case "global":    ExecMapGlobal(cmd);     break;
            // These subcommands are recognised, so they avoid the unknown-subcommand message, but
            // this switch performs no action for them.
            case "map":       break;
            case "debug":     break;
            case "resize":    break;
            case "offset":    break;
            case "insert":    break;
            case "legend":    break;
            case "uninsert":  break;
            case "explore":   break;
            default:          Echo($"[Map] Unknown subcommand: {sub}. Type #map for help."); break;
        }
    }

    /// <summary>
    /// Echoes a fixed usage list, one literal line per subcommand; the list is separate from the
    /// dispatch in ExecMap, so adding a case there does not add a line here.
    /// </summary>
    private void MapShowHelp()
    {
        Echo("[Map] Subcommands:");
        Echo("  create [{name}]           — start a new map");
        Echo("  reset                     — clear all rooms");
        Echo("  read/write {file}         — load/save map (JSON)");
        Echo("  move {dir}                — record movement, auto-create room");
        Echo("  dig {dir} [{name}]        — create room in direction");
        Echo("  undig {dir}               — remove exit");
        Echo("  link {dir} {roomid}       — link exit to existing room");
        Echo("  unlink {dir}              — unlink exit (keep both rooms)");
        Echo("  goto {id/name}            — teleport to room");
        Echo("  room [{id}]               — show / set current room");
        Echo("  return                    — go back to previous room");
        Echo("  path {var} {id/name}      — find path, store dirs in variable");
        Echo("  run {dirs}                — send movement commands to MUD");
        Echo("  name {name}               — rename current room");
        Echo("  desc {text}               — set room description");
        Echo("  area {area}               — set room area");
        Echo("  vnum {vnum}               — set room vnum");
        Echo("  flag {flag} [{on|off}]    — toggle room flag");
        Echo("  set {field} {value}       — set custom field");
        Echo("  get {var} {field}         — get field into variable");
        Echo("  weight {dir} {n}          — set exit weight for pathfinding");
        Echo("  delete [{id}]             — delete room");
        Echo("  info [{id}]               — show room info");
        Echo("  list [{pattern}]          — list rooms");
        Echo("  find {pattern}            — search by name");
        Echo("  search {field} {pattern}  — search by field");
        Echo("  center [{id}]             — center view on room");
        Echo("  zoom {level}              — set display zoom (0.25–4)");
    }

    private void ExecMapCreate(ScriptCommand cmd)
    {
        // An existing map is reset in place rather than replaced, so the same ActiveMap instance
        // stays referenced.
        if (ActiveMap is null) { ActiveMap = new MapModel(); }
        else { ActiveMap.Reset(); }

        if (cmd.Args.Count > 1)
            ActiveMap.Name = SubstituteAll(cmd.Args[1]);

        // Every new map starts with one room named (start), which becomes both current room and
        // display centre so commands needing a current room work straight away.
        MapRoom start = new() { Id = ActiveMap.NewId(), Name = "(start)" };
        ActiveMap.Rooms[start.Id] = start;
        ActiveMap.CurrentRoomId   = start.Id;
        ActiveMap.DisplayCenterRoomId = start.Id;

        Echo($"[Map] Created map '{ActiveMap.Name}' — starting room {start.Id}.");
        MapUpdated?.Invoke();
    }

    private void ExecMapReset()
    {
        // With no active map this still echoes and raises MapUpdated, but changes nothing.
        ActiveMap?.Reset();
        Echo("[Map] Map cleared.");
        MapUpdated?.Invoke();
    }

    private void ExecMapRename(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name}"); return; }
        // Renaming with no map creates an empty one to hold the name.
        ActiveMap ??= new MapModel();
        ActiveMap.Name = SubstituteAll(cmd.Args[1]);
        Echo($"[Map] Map renamed to '{ActiveMap.Name}'.");
    }

    private void ExecMapRead(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {filename}"); return; }
        // The file name is substituted and then resolved by ResolvePath; ImportMapFile below takes
        // the same route without substitution.
        string path = ResolvePath(SubstituteAll(cmd.Args[1]));
        LoadMapFromPath(path);
    }

    public void ImportMapFile(string path) =>
        LoadMapFromPath(ResolvePath(path));

    /// <summary>
    /// Shared loader for #map read and ImportMapFile. A missing file is echoed and leaves the
    /// current map untouched. Any exception from MapModel.LoadFromFile is caught and echoed, and
    /// ActiveMap is also left as it was because it is only assigned after a successful load.
    /// </summary>
    private void LoadMapFromPath(string path)
    {
        if (!System.IO.File.Exists(path))
        { Echo($"[Map] File not found: {path}"); return; }
        try
        {
            MapModel loaded = MapModel.LoadFromFile(path);
            // The loaded map's view is centred on its saved current room before it is installed.
            loaded.DisplayCenterRoomId = loaded.CurrentRoomId;
            // When a map already exists its contents are taken over through ReplaceWith on the
            // existing object, instead of swapping the ActiveMap reference.
            if (ActiveMap is not null)
                ActiveMap.ReplaceWith(loaded);
            else
                ActiveMap = loaded;
            Echo($"[Map] Loaded {ActiveMap.Rooms.Count} rooms from {path}.");
            MapUpdated?.Invoke();
        }
        catch (Exception ex) { Echo($"[Map] Error loading {path}: {ex.Message}"); }
    }

    private void ExecMapWrite(ScriptCommand cmd)
    {
        if (ActiveMap is null) { Echo("[Map] No active map."); return; }
        // An explicit argument is substituted and resolved; without one the map's own Filename is
        // used exactly as stored, not passed through ResolvePath.
        string path = cmd.Args.Count >= 2
            ? ResolvePath(SubstituteAll(cmd.Args[1]))
            : ActiveMap.Filename;
        // Only the fallback path can be empty, so the warning applies just when no file argument
        // was given.
        if (cmd.Args.Count < 2 && string.IsNullOrEmpty(path))
        { Warn(cmd, "requires {filename}"); return; }
        // Save failures are echoed rather than propagated to the running script.
        try
        {
            ActiveMap.SaveToFile(path);
            Echo($"[Map] Saved {ActiveMap.Rooms.Count} rooms to {path}.");
        }
        catch (Exception ex) { Echo($"[Map] Error saving {path}: {ex.Message}"); }
    }

    /// <summary>
    /// Records one step in a direction. It follows an existing exit when the target room still
    /// exists. Otherwise it creates a room one grid step away with a reverse exit, unless the map
    /// has the static global flag. Either way the room left goes onto history, the view recentres
    /// and MAP ENTER ROOM is raised.
    /// </summary>
    private void ExecMapMove(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {direction}"); return; }
        string dir = NormalizeDir(SubstituteAll(cmd.Args[1]));

        // On the very first move with no active room, create a starting room automatically.
        if (ActiveMap!.CurrentRoom is null)
        {
            MapRoom first = new() { Id = ActiveMap.NewId(), Name = "(start)" };
            ActiveMap.Rooms[first.Id] = first;
            ActiveMap.CurrentRoomId   = first.Id;
            Echo($"[Map] Auto-created starting room {first.Id}.");
        }

        MapRoom current = ActiveMap.CurrentRoom!;

        // An exit whose TargetId is no longer in Rooms counts as missing, so the else branch
        // overwrites it with a link to a fresh room.
        if (current.Exits.TryGetValue(dir, out MapExit? me) && ActiveMap.Rooms.ContainsKey(me.TargetId))
        {
            ActiveMap.PushHistory(current.Id);
            ActiveMap.CurrentRoomId = me.TargetId;

            Echo($"[Map] {dir} → room {ActiveMap.CurrentRoomId} ({ActiveMap.CurrentRoom!.Name})");
        }
        else
        {
            // No existing exit — stop if globally STATIC.
            if (ActiveMap.GlobalFlags.Contains("static"))
            { Echo($"[Map] No exit {dir} from room {current.Id} (map is STATIC)."); return; }

            // No existing exit — auto-create a room in that direction.
            var (dx, dy, dz) = DirDelta(dir);
            // Coordinates come from DirDelta: north is -1 on Y, south +1, up +1 on Z. Example:
            // from (2, 3, 0), moving ne gives (3, 2, 0). A direction DirDelta does not know yields
            // (0, 0, 0), which places the new room on the source room's coordinates.
            MapRoom newRoom = new()
            {
                Id = ActiveMap.NewId(),
                X  = current.X + dx,
                Y  = current.Y + dy,
                Z  = current.Z + dz,
            };
            ActiveMap.Rooms[newRoom.Id] = newRoom;
            current.Exits[dir] = new MapExit { TargetId = newRoom.Id };

            // Link reverse direction back to origin.
            string? rev = ReverseDir(dir);
            // When ReverseDir returns null, the new room gets no exit back and only the forward
            // link exists.
            if (rev is not null)
                newRoom.Exits[rev] = new MapExit { TargetId = current.Id };

            ActiveMap.PushHistory(current.Id);
            ActiveMap.CurrentRoomId = newRoom.Id;
            Echo($"[Map] New room {newRoom.Id} auto-created via {dir}.");
        }

        // The view follows the current room and shows its level (DisplayZ is relative to the room
        // the view centres on).
        ActiveMap.DisplayCenterRoomId = ActiveMap.CurrentRoomId;
        // DisplayZ is relative to the centred room, so it is zeroed; keeping an old offset would
        // show the wrong level after the move.
        ActiveMap.DisplayZ = 0;
        MapUpdated?.Invoke();

        // Raise MAP ENTER ROOM event.
        MapRoom entered = ActiveMap!.CurrentRoom!;
        // The payload order is id, name, area, vnum, and MAP ENTER ROOM handlers read these by
        // position; ExecMapGoto raises the same event with the same order.
        FireEvent("MAP ENTER ROOM", [entered.Id, entered.Name, entered.Area, entered.Vnum]);
    }

    private void ExecMapDig(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {direction} [{name}]"); return; }
        // Unlike move, dig needs an existing current room, never auto-creates one and does not
        // change which room is current.
        if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room. Use #map room {id} first."); return; }

        string dir  = NormalizeDir(SubstituteAll(cmd.Args[1]));
        string name = cmd.Args.Count > 2 ? SubstituteAll(cmd.Args[2]) : "(unnamed)";
        MapRoom source = ActiveMap.CurrentRoom;

        // An existing exit in that direction blocks the dig, so dig never overwrites a link.
        if (source.Exits.ContainsKey(dir))
        { Echo($"[Map] Exit '{dir}' already exists. Use #map undig to remove it first."); return; }

        var (dx, dy, dz) = DirDelta(dir);
        MapRoom newRoom  = new() { Id = ActiveMap.NewId(), Name = name, X = source.X + dx, Y = source.Y + dy, Z = source.Z + dz };
        ActiveMap.Rooms[newRoom.Id] = newRoom;

        source.Exits[dir]   = new MapExit { TargetId = newRoom.Id };
        string? rev = ReverseDir(dir);
        if (rev is not null) newRoom.Exits[rev] = new MapExit { TargetId = source.Id };

        // Push undo entry: remove the dug exit and the created room.
        string undoFromId = source.Id, undoNewId = newRoom.Id, undoDir = dir;
        _mapUndoStack.Push(() =>
        {
            if (ActiveMap?.Rooms.TryGetValue(undoFromId, out MapRoom? fromRoom) == true)
                fromRoom.Exits.Remove(undoDir);
            ActiveMap?.Rooms.Remove(undoNewId);
        });

        Echo($"[Map] Dug {dir}: created room {newRoom.Id} '{name}'. Reverse '{rev}' also linked.");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Removes an exit from the current room while keeping both rooms in the map; no undo entry is
    /// pushed.
    /// </summary>
    private void ExecMapUndig(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {direction}"); return; }
        if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }

        string dir = NormalizeDir(SubstituteAll(cmd.Args[1]));
        MapRoom current = ActiveMap.CurrentRoom;

        if (!current.Exits.TryGetValue(dir, out MapExit? me))
        { Echo($"[Map] No exit '{dir}' from current room."); return; }

        string targetId = me.TargetId;
        current.Exits.Remove(dir);

        // Remove the reverse link only if it points back here.
        string? rev = ReverseDir(dir);
        // The reverse exit goes only if it points back here. Example: room 5 has n to 7 and room 7
        // has s to 5, so both are removed; if room 7's s leads to room 9, it is kept.
        if (rev is not null && ActiveMap.Rooms.TryGetValue(targetId, out MapRoom? target)
            && target.Exits.TryGetValue(rev, out MapExit? rme) && rme.TargetId == current.Id)
        {
            target.Exits.Remove(rev);
            Echo($"[Map] Removed exit '{dir}' and reverse '{rev}'.");
        }
        else
        {
            Echo($"[Map] Removed exit '{dir}'.");
        }

        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Points the current room's exit in a direction at an existing room resolved by id or name,
    /// replacing any exit already there.
    /// </summary>
    private void ExecMapLink(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {direction} {roomid}"); return; }
        if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }

        string dir    = NormalizeDir(SubstituteAll(cmd.Args[1]));
        string idExpr = SubstituteAll(cmd.Args[2]);
        MapRoom? dest = ActiveMap.Resolve(idExpr);

        if (dest is null) { Echo($"[Map] Room '{idExpr}' not found."); return; }

        // The previous MapExit object itself is kept, so undo puts back the same exit with
        // whatever state it carried.
        MapExit? prevExit = ActiveMap.CurrentRoom.Exits.TryGetValue(dir, out MapExit? pe) ? pe : null;
        ActiveMap.CurrentRoom.Exits[dir] = new MapExit { TargetId = dest.Id };

        // Push undo entry: restore the old exit or remove it entirely.
        string undoFromId = ActiveMap.CurrentRoom.Id, undoDir = dir;
        var undoPrev = prevExit;
        _mapUndoStack.Push(() =>
        {
            if (ActiveMap?.Rooms.TryGetValue(undoFromId, out MapRoom? fromRoom) == true)
            {
                if (undoPrev is not null) fromRoom.Exits[undoDir] = undoPrev;
                else fromRoom.Exits.Remove(undoDir);
            }
        });

        // Optional fourth arg "both" creates the reverse link.
        bool createReverse = cmd.Args.Count > 3 &&
            SubstituteAll(cmd.Args[3]).Equals("both", StringComparison.OrdinalIgnoreCase);

        // A reverse exit is added only when the fourth argument is both and ReverseDir gives a
        // direction; it overwrites whatever dest already had that way.
        string? rev = ReverseDir(dir);
        if (createReverse && rev is not null)
            dest.Exits[rev] = new MapExit { TargetId = ActiveMap.CurrentRoom.Id };

        Echo($"[Map] Linked '{dir}' → room {dest.Id} '{dest.Name}'" +
             (createReverse && rev is not null ? $" (and reverse '{rev}')" : "") + ".");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Removes the exit but keeps both rooms. With both as the third argument it also removes the
    /// target room's exit in the reverse direction, and unlike undig it does this without checking
    /// where that exit points.
    /// </summary>
    private void ExecMapUnlink(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {direction}"); return; }
        if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }

        string dir = NormalizeDir(SubstituteAll(cmd.Args[1]));
        bool removeReverse = cmd.Args.Count > 2 &&
            SubstituteAll(cmd.Args[2]).Equals("both", StringComparison.OrdinalIgnoreCase);

        if (ActiveMap.CurrentRoom.Exits.TryGetValue(dir, out MapExit? me))
        {
            ActiveMap.CurrentRoom.Exits.Remove(dir);
            if (removeReverse)
            {
                string? rev = ReverseDir(dir);
                if (rev is not null && ActiveMap.Rooms.TryGetValue(me.TargetId, out MapRoom? target))
                {
                    target.Exits.Remove(rev);
                    Echo($"[Map] Unlinked exit '{dir}' and reverse '{rev}'.");
                }
                else Echo($"[Map] Unlinked exit '{dir}'.");
            }
            else Echo($"[Map] Unlinked exit '{dir}'.");
        }
        else Echo($"[Map] No exit '{dir}' to unlink.");

        // MapUpdated is raised even when there was no exit to remove.
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Makes a room resolved by id or name current, pushing the old room onto history for return
    /// and raising MAP ENTER ROOM as a real move does. The not-found message shows the raw
    /// argument, before substitution.
    /// </summary>
    private void ExecMapGoto(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {id or name}"); return; }
        MapRoom? dest = ActiveMap!.Resolve(SubstituteAll(cmd.Args[1]));
        if (dest is null) { Echo($"[Map] Room '{cmd.Args[1]}' not found."); return; }

        if (ActiveMap.CurrentRoomId is not null)
            ActiveMap.PushHistory(ActiveMap.CurrentRoomId);

        ActiveMap.CurrentRoomId = dest.Id;
        ActiveMap.DisplayCenterRoomId = dest.Id;
        ActiveMap.DisplayZ = 0;
        // The confirmation is echoed only in verbose mode.
        if (VerboseMode) Echo($"[Map] Teleported to room {dest.Id} '{dest.Name}'.");
        MapUpdated?.Invoke();
        FireEvent("MAP ENTER ROOM", [dest.Id, dest.Name, dest.Area, dest.Vnum]);
    }

    /// <summary>
    /// With no argument it prints the current room. With an argument it sets the current room, but
    /// unlike goto it writes no history entry and raises no MAP ENTER ROOM.
    /// </summary>
    private void ExecMapRoom(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2)
        {
            // No arg: show current room.
            if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }
            PrintRoomInfo(ActiveMap.CurrentRoom);
            return;
        }

        MapRoom? target = ActiveMap!.Resolve(SubstituteAll(cmd.Args[1]));
        if (target is null) { Echo($"[Map] Room '{cmd.Args[1]}' not found."); return; }

        ActiveMap.CurrentRoomId       = target.Id;
        ActiveMap.DisplayCenterRoomId = target.Id;
        ActiveMap.DisplayZ            = 0;
        Echo($"[Map] Current room set to {target.Id} '{target.Name}'.");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Pops the last history entry and makes it current. The room being left is not pushed, so
    /// repeated returns walk further back instead of toggling between two rooms.
    /// </summary>
    private void ExecMapReturn()
    {
        string? prev = ActiveMap!.PopHistory();
        if (prev is null) { Echo("[Map] No history to return to."); return; }
        ActiveMap.CurrentRoomId = prev;
        ActiveMap.DisplayCenterRoomId = prev;
        // DisplayZ is reset only if the popped id still names a room; otherwise the echoed name
        // comes out empty.
        if (ActiveMap.CurrentRoom is not null)
            ActiveMap.DisplayZ = 0;
        Echo($"[Map] Returned to room {prev} '{ActiveMap.CurrentRoom?.Name}'.");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Empties rooms, current and display ids, history and the undo stack, so no earlier dig or
    /// link can be undone afterwards. The name, landmarks and terrains are not cleared by these
    /// lines.
    /// </summary>
    private void ExecMapDestroy()
    {
        if (ActiveMap is null) { Echo("[Map] No active map."); return; }
        ActiveMap.Rooms.Clear();
        ActiveMap.CurrentRoomId     = null;
        ActiveMap.DisplayCenterRoomId = null;
        ActiveMap.ClearHistory();
        _mapUndoStack.Clear();
        Echo("[Map] Map destroyed — all rooms deleted.");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// #map exitflag &lt;dir&gt; &lt;flag&gt; [on|off]
    /// Sets or clears a flag on the named exit of the current room.
    /// Special flags BLOCK and AVOID also set NoGo on the MapExit.
    /// </summary>
    private void ExecMapExitFlag(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {direction} {flag} [{on|off}]"); return; }
        if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }

        string dir  = NormalizeDir(SubstituteAll(cmd.Args[1]));
        // Exit flags are stored upper-cased, so block and BLOCK name the same flag.
        string flag = SubstituteAll(cmd.Args[2]).ToUpperInvariant();

        if (!ActiveMap.CurrentRoom.Exits.TryGetValue(dir, out MapExit? me))
        { Echo($"[Map] No exit '{dir}' from current room."); return; }

        // A missing fourth argument means on; any other value except on, 1 or true turns the flag
        // off.
        string onOff = cmd.Args.Count > 3 ? SubstituteAll(cmd.Args[3]).ToLowerInvariant() : "on";
        bool set = onOff is "on" or "1" or "true";

        if (set)
        {
            me.Flags.Add(flag);
            if (flag is "BLOCK" or "AVOID") me.NoGo = true;
        }
        else
        {
            me.Flags.Remove(flag);
            // NoGo is cleared only when neither BLOCK nor AVOID remains. Example: with both set,
            // turning BLOCK off keeps NoGo true because AVOID is present; turning AVOID off
            // afterwards clears it.
            if (flag is "BLOCK" or "AVOID" && !me.Flags.Contains("BLOCK") && !me.Flags.Contains("AVOID")) me.NoGo = false;
        }

        Echo($"[Map] Exit '{dir}' flag {flag} = {(set ? "on" : "off")}.");
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// #map roomflag &lt;flag&gt; [on|off] [id]
    /// Sets or clears a flag on the current room (or specified room by id).
    /// </summary>
    private void ExecMapRoomFlag(ScriptCommand cmd)
    {
        // With no flag argument, the current room's flags are listed instead.
        if (cmd.Args.Count < 2)
        {
            if (ActiveMap!.CurrentRoom is null) { Echo("[Map] No current room."); return; }
            Echo(ActiveMap.CurrentRoom.Flags.Count > 0
                ? $"[Map] Room {ActiveMap.CurrentRoom.Id} flags: {string.Join(", ", ActiveMap.CurrentRoom.Flags)}"
                : $"[Map] Room {ActiveMap.CurrentRoom.Id} has no flags.");
            return;
        }

        // Room flags are lower-cased, unlike exit flags, and compared case-insensitively on add
        // and remove, so stored mixed-case entries still match and are not duplicated.
        string flag  = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
        
        // Normalize flag names: map "invisible" to "invis"
        if (flag == "invisible") flag = "invis";

        string onOff = cmd.Args.Count > 2 ? SubstituteAll(cmd.Args[2]).ToLowerInvariant() : "on";
        bool set = onOff is "on" or "1" or "true";

        // The room id is the fourth argument, so on or off must be given to target another room. A
        // failed lookup is also reported as No current room.
        MapRoom? room = cmd.Args.Count > 3
            ? ActiveMap!.Resolve(SubstituteAll(cmd.Args[3]))
            : ActiveMap!.CurrentRoom;

        if (room is null) { Echo("[Map] No current room."); return; }

        if (set)
        {
            if (!room.Flags.Contains(flag, StringComparer.OrdinalIgnoreCase))
                room.Flags.Add(flag);
        }
        else
        {
            room.Flags.RemoveAll(f => f.Equals(flag, StringComparison.OrdinalIgnoreCase));
        }

        Echo($"[Map] Room {room.Id} flag '{flag}' = {(set ? "on" : "off")}.");
        MapUpdated?.Invoke();
    }

    private void ExecMapLandmark(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name} [{roomid}]"); return; }
        string lname = SubstituteAll(cmd.Args[1]);
        // With an id argument the landmark stores the resolved room's Id, not the typed text, and
        // an unresolved id stops the command. A landmark with the same name is overwritten.
        string? roomId = cmd.Args.Count > 2
            ? ActiveMap!.Resolve(SubstituteAll(cmd.Args[2]))?.Id
            : ActiveMap!.CurrentRoomId;

        if (roomId is null) { Echo("[Map] No room to landmark."); return; }
        ActiveMap.Landmarks[lname] = roomId;
        Echo($"[Map] Landmark '{lname}' set to room {roomId}.");
    }

    private void ExecMapUnlandmark(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name}"); return; }
        string lname = SubstituteAll(cmd.Args[1]);
        // Remove reports whether the name existed, which picks the echo.
        if (ActiveMap!.Landmarks.Remove(lname)) Echo($"[Map] Landmark '{lname}' removed.");
        else Echo($"[Map] Landmark '{lname}' not found.");
    }

    private void ExecMapTerrain(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {name} {color}"); return; }
        string tname  = SubstituteAll(cmd.Args[1]);
        string tcolor = SubstituteAll(cmd.Args[2]);
        // The colour text is stored as given, and reusing a terrain name replaces its colour.
        ActiveMap!.Terrains[tname] = tcolor;
        Echo($"[Map] Terrain '{tname}' = '{tcolor}'.");
    }

    private void ExecMapUnterrain(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {name}"); return; }
        string tname = SubstituteAll(cmd.Args[1]);
        if (ActiveMap!.Terrains.Remove(tname)) Echo($"[Map] Terrain '{tname}' removed.");
        else Echo($"[Map] Terrain '{tname}' not found.");
    }

    private void ExecMapUndo()
    {
        // The count check keeps Pop from running on an empty stack. Each entry is a closure pushed
        // by dig or link, and it acts on the current ActiveMap.
        if (_mapUndoStack.Count == 0) { Echo("[Map] Nothing to undo."); return; }
        _mapUndoStack.Pop()();
        MapUpdated?.Invoke();
        Echo("[Map] Last map change undone.");
    }

    /// <summary>
    /// Has the same effect as #map room with an id, but is silent: no history entry, no echo and no
    /// MAP ENTER ROOM event.
    /// </summary>
    private void ExecMapJump(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {id or name}"); return; }
        MapRoom? dest = ActiveMap!.Resolve(SubstituteAll(cmd.Args[1]));
        if (dest is null) { Echo($"[Map] Room '{cmd.Args[1]}' not found."); return; }

        ActiveMap.CurrentRoomId       = dest.Id;
        ActiveMap.DisplayCenterRoomId = dest.Id;
        ActiveMap.DisplayZ            = 0;
        MapUpdated?.Invoke();
    }

    /// <summary>
    /// Computes a route with FindPath from the current room and sends each direction to the MUD,
    /// waiting delayMs after each send. The map's current room is not changed here.
    /// </summary>
    private void ExecMapTravel(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 2) { Warn(cmd, "requires {id or name} [{delay_ms}]"); return; }
        if (ActiveMap!.CurrentRoomId is null) { Echo("[Map] No current room."); return; }

        MapRoom? dest = ActiveMap.Resolve(SubstituteAll(cmd.Args[1]));
        if (dest is null) { Echo($"[Map] Room '{cmd.Args[1]}' not found."); return; }

        IReadOnlyList<string>? path = ActiveMap.FindPath(ActiveMap.CurrentRoomId, dest.Id);
        // A null or empty route ends the command, so nothing is sent when the target is
        // unreachable.
        if (path is null || path.Count == 0)
        { Echo($"[Map] No path found to '{dest.Name}'."); return; }

        // The delay defaults to 500 ms and falls back to 500 when the third argument does not
        // parse as an integer.
        int delayMs = cmd.Args.Count > 2 && int.TryParse(SubstituteAll(cmd.Args[2]), out int d) ? d : 500;
        Echo($"[Map] Travelling to '{dest.Name}' ({path.Count} steps, {delayMs}ms delay)...");

        // Run the movement loop asynchronously so the UI stays responsive.
        _ = Task.Run(async () =>
        {
            // The loop runs on a thread-pool task that is not awaited, so the command returns at
            // once and SendToMud is called from that task.
            foreach (string dir in path)
            {
                SendToMud(dir);
                await Task.Delay(delayMs).ConfigureAwait(false);
            }
        });
    }

    private void ExecMapPath(ScriptCommand cmd)
    {
        if (cmd.Args.Count < 3) { Warn(cmd, "requires {variable} {target}"); return; }
        if (ActiveMap!.CurrentRoomId is null) { Echo("[Map] No current room."); return; }

        // The variable name is used exactly as written without substitution, while the target
        // argument is substituted.
        string varName  = cmd.Args[1];
        MapRoom? target = ActiveMap.Resolve(SubstituteAll(cmd.Args[2]));
        if (target is null) { Echo($"[Map] Room '{cmd.Args[2]}' not found."); return; }

        IReadOnlyList<string>? path = ActiveMap.FindPath(ActiveMap.CurrentRoomId, target.Id);
        // When no path exists the variable is still set, to an empty string, so a script testing
        // it does not read a stale route.
        if (path is null) { Echo($"[Map] No path found to room {target.Id} '{target.Name}'."); Variables.Set(varName, string.Empty, _currentClass); return; }

        // Steps are joined with semicolons, so a route of n, e, u is stored as n;e;u.
        string dirs = string.Join(";", path);
        Variables.Set(varName, dirs, _currentClass);
        Echo($"[Map] Path to '{target.Name}' ({path.Count} steps): {dirs}");
    }
}
