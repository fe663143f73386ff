/*
 * Handles the #map script commands that act on single rooms of the active map. These commands run
 * to a room or along typed directions, edit the current room's fields, flags and exits, copy room
 * data into script variables, run a command as if at another room, delete rooms and print room
 * details. Most handlers check the argument count, pass arguments through SubstituteAll, then work
 * on ActiveMap.CurrentRoom or on a room found with ActiveMap.Resolve. Several raise MapUpdated
 * after changes to names, colors, flags, coordinates or exits. ExecMapAt depends on the other
 * handlers reading CurrentRoom: it swaps CurrentRoomId, runs a nested command through Execute,
 * then puts the old id back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using brimeVel.Client.Mapper;

namespace brimeVel.Client.Core
{
    public sealed partial class ScriptInterpreter
    {
        /// <summary>
        /// The target in Args[1] is first tried as a room, but only when a map with a current room
        /// exists. If the map has no current room, or Resolve finds nothing, the text is parsed as
        /// directions instead. Either way, every step is sent to the MUD at once, without waiting
        /// for the game to respond between moves.
        /// </summary>
        private void ExecMapRun(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2)
            {
                Warn(cmd, "requires {room name/id or directions}");
                return;
            }

            string target = SubstituteAll(cmd.Args[1]);

            // Try to resolve as a map destination first
            if (ActiveMap != null && ActiveMap.CurrentRoomId != null)
            {
                var destRoom = ActiveMap.Resolve(target);
                if (destRoom is not null)
                {
                    // Pathfind from current room to destination room
                    _findPath = ActiveMap.FindPath(ActiveMap.CurrentRoomId, destRoom.Id)?.Select(s => new PathStep(s, "")).ToList() ?? [];
                    if (_findPath.Count == 0)
                    {
                        Echo($"[Map] No path found to '{destRoom.Name}'.");
                        return;
                    }
                    // Send all at once
                    foreach (var step in _findPath)
                        SendToMud?.Invoke(step.Forward);
                    Echo($"[Map] Running {_findPath.Count} steps to '{destRoom.Name}'.");
                    // _findPath is a field, so it is emptied here once the steps are sent; it does
                    // not keep a finished route.
                    _findPath.Clear();
                    return;
                }
            }

            // Fallback: treat target as raw directions, supporting 2n3e style repeats
            var dirs = ParsePath(target);
            if (dirs.Count == 0)
            {
                Echo("[Map] No valid room or directions found.");
                return;
            }

            // Send all at once
            foreach (var d in dirs)
                SendToMud?.Invoke(d);
            // The echo shows the expanded steps, for example "n;n;e;e;e" for the input "2n3e".
            Echo($"[Map] Running {dirs.Count} steps: {string.Join(";", dirs)}");
        }

        /// <summary>
        /// Parses a direction string that may include MUSHclient-style repeat prefixes:
        /// "2n3e" → ["n","n","e","e","e"], "ne" → ["ne"], "n;e" → ["n","e"]
        /// </summary>
        private static List<string> ParsePath(string raw)
        {
            var result = new List<string>();

            // In semicolon form, each part is trimmed and lowercased and empty parts are dropped,
            // but repeat prefixes are not expanded. So "3n;;e" gives "3n" and "e".
            if (raw.Contains(';'))
            {
                foreach (var part in raw.Split(';', StringSplitOptions.RemoveEmptyEntries))
                    result.Add(part.Trim().ToLowerInvariant());
                return result;
            }

            // Parse tokens like "2n", "3ne", "ne", "n"
            ReadOnlySpan<string> dirPatterns = ["ne", "nw", "se", "sw", "n", "s", "e", "w", "u", "d"];
            int i = 0;
            while (i < raw.Length)
            {
                // A leading run of digits sets the repeat count for the direction that follows.
                // With "0n", the "n" is consumed but nothing is added.
                int repeat = 1;
                int repeatStart = i;
                while (i < raw.Length && char.IsDigit(raw[i])) i++;
                if (i > repeatStart)
                    repeat = int.Parse(raw[repeatStart..i]);

                bool matched = false;
                foreach (var pattern in dirPatterns)
                {
                    if (i + pattern.Length <= raw.Length &&
                        raw.AsSpan(i, pattern.Length).Equals(pattern.AsSpan(), StringComparison.OrdinalIgnoreCase))
                    {
                        for (int r = 0; r < repeat; r++) result.Add(pattern);
                        i += pattern.Length;
                        matched = true;
                        break;
                    }
                }
                // Parsing stops at the first character that is not a known direction, and the
                // steps already parsed are kept. So "2nx3e" yields ["n","n"], and a lone "3"
                // yields an empty list.
                if (!matched) break;
            }
            return result;
        }

        /// <summary>
        /// Name and color changes raise MapUpdated. Description, area and vnum changes are stored
        /// without it.
        /// </summary>
        private void ExecMapName(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {name}"); return; }
            if (ActiveMap.CurrentRoom is null) return;
            ActiveMap.CurrentRoom.Name = SubstituteAll(cmd.Args[1]);
            MapUpdated?.Invoke();
        }

        private void ExecMapDesc(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {description}"); return; }
            if (ActiveMap.CurrentRoom is null) return;
            ActiveMap.CurrentRoom.Description = SubstituteAll(cmd.Args[1]);
        }

        private void ExecMapArea(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {area}"); return; }
            if (ActiveMap.CurrentRoom is null) return;
            ActiveMap.CurrentRoom.Area = SubstituteAll(cmd.Args[1]);
        }

        private void ExecMapColor(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {color}"); return; }
            if (ActiveMap.CurrentRoom is null) return;
            ActiveMap.CurrentRoom.Color = SubstituteAll(cmd.Args[1]);
            MapUpdated?.Invoke();
        }

        private void ExecMapVnum(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {vnum}"); return; }
            if (ActiveMap.CurrentRoom is null) return;
            ActiveMap.CurrentRoom.Vnum = SubstituteAll(cmd.Args[1]);
        }

        private void ExecMapFlag(ScriptCommand cmd)
        {
            // #map flag {flag_name} {on|off}  — sets a named flag on the current room
            if (cmd.Args.Count < 2) { Warn(cmd, "requires {flag} [{on|off}]"); return; }
            // Global flags listed in _globalMapFlags are stored in ActiveMap.GlobalFlags, not on a
            // room, so they work even with no current room.
            if (ActiveMap is null) { Echo("[Map] No active map."); return; }

            string flag = SubstituteAll(cmd.Args[1]).ToLowerInvariant();

            // Known global (map-level) flags: handle without room resolution
            if (_globalMapFlags.Contains(flag))
            {
                bool globalSet;
                // With a value, only "on", "1" or "true" turn the flag on; anything else, such as
                // "off" or "yes", turns it off. With no value, the flag is toggled.
                if (cmd.Args.Count > 2)
                {
                    string val = SubstituteAll(cmd.Args[2]).ToLowerInvariant();
                    globalSet = val is "on" or "1" or "true";
                }
                else
                {
                    globalSet = !ActiveMap.GlobalFlags.Contains(flag);
                }
                if (globalSet)
                    ActiveMap.GlobalFlags.Add(flag);
                else
                    ActiveMap.GlobalFlags.Remove(flag);
                Echo($"[Map] Global flag '{flag}' {(globalSet ? "enabled" : "disabled")}.");
                // Of the global flags, only "vtmap" triggers a redraw.
                if (flag == "vtmap") MapUpdated?.Invoke();
                return;
            }

            if (ActiveMap.CurrentRoom is null) return;
            var room = ActiveMap.CurrentRoom;

            bool set;
            if (cmd.Args.Count > 2)
            {
                string val = SubstituteAll(cmd.Args[2]).ToLowerInvariant();
                set = val is "on" or "1" or "true";
            }
            else
            {
                // The flag name is already lowercased, but matches ignore case so that stored
                // flags in other cases still count.
                set = !room.Flags.Contains(flag, StringComparer.OrdinalIgnoreCase);
            }

            if (set)
            {
                // The add step skips the flag if any case variant is present, which prevents
                // duplicates. The remove step deletes every case variant.
                if (!room.Flags.Contains(flag, StringComparer.OrdinalIgnoreCase))
                    room.Flags.Add(flag);
            }
            else
            {
                room.Flags.RemoveAll(f => f.Equals(flag, StringComparison.OrdinalIgnoreCase));
            }

            Echo($"[Map] Flag '{flag}' {(set ? "set" : "unset")} on room {room.Id}.");
            MapUpdated?.Invoke();
        }

        /// <summary>
        /// The direction passes through NormalizeDir before the Exits lookup. A weight of 0, a
        /// negative weight or non-numeric text is rejected with a warning. MapUpdated is not raised
        /// here.
        /// </summary>
        private void ExecMapWeight(ScriptCommand cmd)
        {
            // #map weight {direction} {weight}
            if (cmd.Args.Count < 3) { Warn(cmd, "requires {direction} {weight}"); return; }
            if (ActiveMap.CurrentRoom is null) return;

            string dir = NormalizeDir(SubstituteAll(cmd.Args[1]));
            if (!int.TryParse(SubstituteAll(cmd.Args[2]), out int weight) || weight < 1)
            {
                Warn(cmd, "weight must be a positive integer");
                return;
            }

            if (!ActiveMap.CurrentRoom.Exits.TryGetValue(dir, out var exit))
            {
                Echo($"[Map] No exit '{dir}'.");
                return;
            }
            exit.Weight = weight;
            Echo($"[Map] Exit '{dir}' weight set to {weight}.");
        }

        /// <summary>
        /// The field name is lowercased. Any name outside the fixed cases is stored in room.Data
        /// under that lowercased key, so "#map set Note hi" sets Data["note"]. A non-integer x, y
        /// or z is ignored without a message.
        /// </summary>
        private void ExecMapSet(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 3) { Warn(cmd, "requires {field} {value}"); return; }
            if (ActiveMap.CurrentRoom is null) return;

            string field = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
            string value = SubstituteAll(cmd.Args[2]);
            var room = ActiveMap.CurrentRoom;

            switch (field)
            {
                case "name": room.Name = value; MapUpdated?.Invoke(); break;
                case "desc": room.Description = value; break;
                case "area": room.Area = value; break;
                case "color": room.Color = value; MapUpdated?.Invoke(); break;
                case "vnum": room.Vnum = value; break;
                case "x": if (int.TryParse(value, out int x)) { room.X = x; MapUpdated?.Invoke(); } break;
                case "y": if (int.TryParse(value, out int y)) { room.Y = y; MapUpdated?.Invoke(); } break;
                case "z": if (int.TryParse(value, out int z)) { room.Z = z; MapUpdated?.Invoke(); } break;
                default: room.Data[field] = value; break;
            }
        }
        /// <summary>
        /// The variable name in Args[2] is used as written, without substitution. SetSub writes
        /// elements named varName[key].
        /// </summary>
        private void ExecMapGet(ScriptCommand cmd)
        {
            if (cmd.Args.Count < 3) { Warn(cmd, "requires {field} {variable} [{roomid}]"); return; }
            string field = SubstituteAll(cmd.Args[1]).ToLowerInvariant();
            string varName = cmd.Args[2];

            void SetSub(string key, string text)
                => Variables.Set(varName + "[" + key + "]", text, _currentClass);

            // If the optional room argument resolves to nothing, the command falls back to the
            // current room rather than failing.
            MapRoom? room = cmd.Args.Count >= 4
                ? ActiveMap.Resolve(SubstituteAll(cmd.Args[3]))
                : ActiveMap.CurrentRoom;
            room ??= ActiveMap.CurrentRoom;
            if (room is null) return;

            if (field == "all")
            {
                // The fixed fields are written first. The roomname, roomdesc and roomarea entries
                // use values from Data when present, else the room's own fields. The Data loop
                // then runs, so a Data entry with the same key as a fixed field overwrites it.
                SetSub("id", room.Id);
                SetSub("name", room.Name);
                SetSub("desc", room.Description);
                SetSub("area", room.Area);
                SetSub("color", room.Color);
                SetSub("vnum", room.Vnum);
                SetSub("x", room.X.ToString());
                SetSub("y", room.Y.ToString());
                SetSub("z", room.Z.ToString());
                SetSub("flags", string.Join(";", room.Flags));
                SetSub("note", room.Data.TryGetValue("note", out var note) ? note : string.Empty);
                SetSub("roomname", room.Data.TryGetValue("roomname", out var rn) ? rn : room.Name);
                SetSub("roomdesc", room.Data.TryGetValue("roomdesc", out var rd) ? rd : room.Description);
                SetSub("roomarea", room.Data.TryGetValue("roomarea", out var ra) ? ra : room.Area);
                foreach (var kvp in room.Data) SetSub(kvp.Key, kvp.Value);
                // Exits are numbered from 1, and the count goes in index 0. For exits n and e this
                // writes varName[exits[1]]=n, varName[exits[2]]=e and varName[exits[0]]=2.
                int exitCount = 1;
                foreach (string dir in room.Exits.Keys)
                    SetSub($"exits[{exitCount++}]", dir);
                SetSub("exits[0]", (exitCount - 1).ToString());
                // The plain variable itself receives the room id.
                Variables.Set(varName, room.Id, _currentClass);
                return;
            }
            if (field == "roomexits")
            {
                // The same numbering is used here, directly under the variable. For example,
                // var[1]=n, var[2]=e, var[0]=2.
                int exitCount = 1;
                foreach (string dir in room.Exits.Keys)
                    Variables.Set($"{varName}[{exitCount++}]", dir, _currentClass);
                Variables.Set($"{varName}[0]", (exitCount - 1).ToString(), _currentClass);
                return;
            }

            // A field with no fixed meaning is read from room.Data and gives an empty string when
            // absent.
            string value = field switch
            {
                "id" => room.Id,
                "name" => room.Name,
                "desc" => room.Description,
                "area" => room.Area,
                "vnum" => room.Vnum,
                "color" => room.Color,
                "x" => room.X.ToString(),
                "y" => room.Y.ToString(),
                "z" => room.Z.ToString(),
                "exits" => string.Join(";", room.Exits.Keys),
                "exitcount" => room.Exits.Count.ToString(),
                "flags" => string.Join(";", room.Flags),
                _ => room.Data.TryGetValue(field, out var v) ? v : string.Empty,
            };

            Variables.Set(varName, value, _currentClass);
        }


        /// <summary>
        /// Handlers called by the nested command see the target as the current room until Execute
        /// returns. After that, the saved id, which may be null, is restored.
        /// </summary>
        private void ExecMapAt(ScriptCommand cmd)
        {
            // #map at {roomid} {command}
            if (cmd.Args.Count < 3) { Warn(cmd, "requires {roomid} {command}"); return; }
            if (ActiveMap is null) return;

            var target = ActiveMap.Resolve(SubstituteAll(cmd.Args[1]));
            if (target is null)
            {
                Echo($"[Map] Room '{cmd.Args[1]}' not found.");
                return;
            }

            // Temporarily set the current room so #map commands operate on it
            string? saved = ActiveMap.CurrentRoomId;
            ActiveMap.CurrentRoomId = target.Id;
            Execute(SubstituteAll(cmd.Args[2]));
            ActiveMap.CurrentRoomId = saved;
            MapUpdated?.Invoke();
        }


        /// <summary>
        /// Missing exits produce a message. MapUpdated is raised after the switch for every
        /// property, including unknown ones.
        /// </summary>
        private void ExecMapExit(ScriptCommand cmd)
        {
            // #map exit {dir} {command|weight|nogo|door} {value}
            if (cmd.Args.Count < 4) { Warn(cmd, "requires {dir} {command|weight|nogo} {value}"); return; }
            if (ActiveMap?.CurrentRoom is null) { Echo("[Map] No current room."); return; }

            string dir = NormalizeDir(SubstituteAll(cmd.Args[1]));
            string prop = SubstituteAll(cmd.Args[2]).ToLowerInvariant();
            string value = SubstituteAll(cmd.Args[3]);

            if (!ActiveMap.CurrentRoom.Exits.TryGetValue(dir, out var exit))
            {
                Echo($"[Map] No exit '{dir}' on current room.");
                return;
            }

            switch (prop)
            {
                case "command" or "cmd":
                    exit.Command = value;
                    Echo($"[Map] Exit '{dir}' command set to '{value}'.");
                    break;
                case "weight":
                    // A bad or non-positive weight is ignored without a message, unlike #map weight.
                    if (int.TryParse(value, out int w) && w >= 1) { exit.Weight = w; }
                    break;
                case "nogo":
                    // The nogo value is not lowercased here, so "ON" turns NoGo off.
                    exit.NoGo = value is "on" or "1" or "true";
                    break;
                case "door":
                    // A door state can be given as a name or as a digit from 0 to 3.
                    var state = value.ToLowerInvariant() switch
                    {
                        "none" or "0" => DoorState.None,
                        "open" or "1" => DoorState.Open,
                        "closed" or "2" => DoorState.Closed,
                        "locked" or "3" => DoorState.Locked,
                        _ => (DoorState?)null
                    };
                    if (state is null) { Echo($"[Map] Unknown door state '{value}' — expected none|open|closed|locked."); break; }
                    exit.Door = state.Value;
                    // A locked door also sets NoGo. The other states leave NoGo as it was.
                    if (state == DoorState.Locked) exit.NoGo = true;
                    Echo($"[Map] Exit '{dir}' door set to {state}.");
                    break;
                default:
                    Echo($"[Map] Unknown exit property '{prop}'.");
                    break;
            }
            MapUpdated?.Invoke();
        }

        private void ExecMapDelete(ScriptCommand cmd)
        {
            if (ActiveMap is null) return;

            // With an argument that does not resolve, the command reports "not found" rather than
            // falling back to the current room. With no argument, the current room is deleted.
            string? roomId = cmd.Args.Count >= 2
                ? ActiveMap.Resolve(SubstituteAll(cmd.Args[1]))?.Id
                : ActiveMap.CurrentRoomId;

            if (roomId is null || !ActiveMap.Rooms.ContainsKey(roomId))
            {
                Echo("[Map] Room not found.");
                return;
            }

            // Remove any exits pointing to this room from neighbours
            foreach (var room in ActiveMap.Rooms.Values)
            {
                var staleExits = room.Exits
                    .Where(kv => kv.Value.TargetId == roomId)
                    .Select(kv => kv.Key)
                    .ToList();
                foreach (var k in staleExits) room.Exits.Remove(k);
            }

            ActiveMap.Rooms.Remove(roomId);

            // When the current room is deleted, both the position and the display center are
            // cleared.
            if (ActiveMap.CurrentRoomId == roomId)
            {
                ActiveMap.CurrentRoomId = null;
                ActiveMap.DisplayCenterRoomId = null;
            }

            Echo($"[Map] Room {roomId} deleted.");
            MapUpdated?.Invoke();
        }

        private void ExecMapInfo(ScriptCommand cmd)
        {
            // #map info [name_or_id]  — print room details to main output
            MapRoom? room;
            // With fewer than two arguments, the current room is shown. Otherwise Args[1] is
            // resolved as a name or id.
            if (cmd.Args.Count < 2 || (cmd.Args.Count == 1 && cmd.Args[0] == "info"))
            {
                room = ActiveMap?.CurrentRoom;
                if (room is null) { Echo("[Map] No current room."); return; }
            }
            else
            {
                room = ActiveMap?.Resolve(SubstituteAll(cmd.Args.Count > 1 ? cmd.Args[1] : cmd.Args[0]));
                if (room is null) { Echo("[Map] Room not found."); return; }
            }

            PrintRoomInfo(room);
        }

        private void PrintRoomInfo(MapRoom room)
        {
            Echo($"[Map] Room        : {room.Name}");
            Echo($"[Map] Id          : {room.Id}");
            if (!string.IsNullOrEmpty(room.Area)) Echo($"[Map] Area        : {room.Area}");
            if (!string.IsNullOrEmpty(room.Vnum)) Echo($"[Map] Vnum        : {room.Vnum}");
            Echo($"[Map] Coords      : ({room.X}, {room.Y}, {room.Z})");
            if (room.Exits.Count > 0)
            {
                // Each exit is shown as direction→target. A weight tag appears only when the
                // weight differs from 1, and a nogo tag appears only when NoGo is set. For
                // example: "n→12[w:3][nogo]".
                var exits = string.Join("  ", room.Exits.Select(kv =>
                    $"{kv.Key}→{kv.Value.TargetId}{(kv.Value.Weight != 1 ? $"[w:{kv.Value.Weight}]" : "")}{(kv.Value.NoGo ? "[nogo]" : "")}"));
                Echo($"[Map] Exits       : {exits}");
            }
            else Echo("[Map] Exits       : (none)");
            if (room.Flags.Count > 0) Echo($"[Map] Flags       : {string.Join(", ", room.Flags)}");
            if (!string.IsNullOrEmpty(room.Description)) Echo($"[Map] Description : {room.Description}");
            if (room.Data.Count > 0)
                foreach (var kvp in room.Data) Echo($"[Map] {kvp.Key, -12}: {kvp.Value}");
        }

    }
}
