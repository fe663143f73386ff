/*
 * Tests the #map commands through the interpreter in Harness. Wired joins h.I to a MapAdapter by
 * setting ActiveMap and forwarding MapUpdated to the adapter, and returns a counter of
 * OnMapUpdated calls. The tests build and walk maps with custom exit commands, write and read JSON
 * and TinTin map files, and track redraws on door and flag changes. They also follow GMCP
 * Room.Info and check the messages for unknown rooms, missing routes and no active map.
 */
using brimeVel.Client.Core;

namespace brimeVel.Client.Tests;

public class MapTests
{
    /// <summary>The interpreter joined to a session map as SessionManager joins them.</summary>
    private static (Harness, MapAdapter, Func<int>) Wired()
    {
        var h = new Harness();
        var adapter = new MapAdapter();
        int updates = 0;
        // Counts redraw notices for the updates function returned below.
        adapter.OnMapUpdated += () => updates++;
        h.I.ActiveMap = adapter.Map;
        h.I.MapUpdated += adapter.RaiseUpdated;
        return (h, adapter, () => updates);
    }

    private static string TempFile(string ext) => Path.Combine(Path.GetTempPath(), $"brimevel-{Guid.NewGuid():N}{ext}");

    [Fact]
    public void BuiltMapIsWalkedWithExitCommands()
    {
        var (h, adapter, updates) = Wired();
        // create makes room 1, the move north makes room 2, and digging east makes room 3, Gate.
        // The east exit of room 2 is then given the command "open gate" in place of "e".
        h.I.Execute("#map create {town};#map move {n};#map dig {e} {Gate};#map exit {e} {command} {open gate}");
        h.I.Execute("#map goto {1};#map run {Gate}");

        Assert.Equal(["n", "open gate"], h.TakeSent());
        Assert.Equal(3, adapter.Map.Rooms.Count);
        Assert.True(updates() >= 4);

        // Finding the room fills the path again, and #path run sends the same two commands.
        h.I.Execute("#map find {Gate};#path run");
        Assert.Equal(["n", "open gate"], h.TakeSent());

        // In a braced pattern '$' anchors the end of the name.
        h.I.Execute("#map list {roomname} {{Gate$}} {variable} {found}");
        Assert.Equal(("1", "3"), (h.I.Variables.Get("found[0]"), h.I.Variables.Get("found[1]")));
    }

    [Fact]
    public void SavedMapReadsBackWithLandmarkAndLevel()
    {
        var path = TempFile(".json");
        var (first, _, _) = Wired();
        // Digging up puts Attic one level above; the landmark home is set on it before going back
        // to room 1.
        first.I.Execute("#map create {tower};#map dig {u} {Attic};#map goto {2};#map landmark {home};#map goto {1}");
        first.I.Execute($"#map terrain {{stone}} {{grey}};#map write {{{path}}}");

        var (h, adapter, _) = Wired();
        // A second interpreter reads the file and goes to the landmark by name.
        h.I.Execute($"#map read {{{path}}};#map goto {{home}}");

        Assert.Equal("Attic", adapter.Map.CurrentRoom!.Name);
        Assert.Equal(1, adapter.Map.CurrentRoom.Z);
        Assert.Equal(0, adapter.Map.DisplayZ);
        Assert.Equal("2", adapter.Map.DisplayCenterRoomId);
        Assert.Equal("grey", adapter.Map.Terrains["stone"]);

        // Read with no map open, the landmark is still found in any letter case.
        var bare = new Harness();
        bare.I.Execute($"#map read {{{path}}};#map goto {{HOME}}");
        Assert.Equal("Attic", bare.I.ActiveMap!.CurrentRoom!.Name);

        // A new map keeps none of the old one's landmarks and terrains.
        h.I.Execute("#map create {Fresh};#map dig {n} {A};#map dig {s} {B};#map goto {home}");
        Assert.Empty(adapter.Map.Landmarks);
        Assert.Empty(adapter.Map.Terrains);
        Assert.Equal("1", adapter.Map.CurrentRoomId);
    }

    [Fact]
    public void DoorsFlagsAndMapAtRedrawWithTheCurrentRoom()
    {
        var (h, adapter, _) = Wired();
        h.I.Execute("#map create {keep};#map dig {e} {Yard}");
        var drawnAt = new List<string?>();
        // Subscribed after setup, so only the redraws from the next two commands are recorded.
        adapter.OnMapUpdated += () => drawnAt.Add(adapter.Map.CurrentRoomId);

        h.I.Execute("#map exit {e} {door} {closed}");
        h.I.Execute("#map at {2} {#map flag {water}}");

        Assert.Equal(Mapper.DoorState.Closed, adapter.Map.Rooms["1"].Exits["e"].Door);
        Assert.Contains("water", adapter.Map.Rooms["2"].Flags);
        // The three redraws come at room 1 for the door, at room 2 for the flag set inside #map
        // at, and at room 1 again afterwards.
        Assert.Equal(["1", "2", "1"], drawnAt);
    }

    [Fact]
    public void TinTinMapFileLoads()
    {
        var path = TempFile(".tin");
        File.WriteAllLines(path,
        [
            "I 10",
            "R {10} {0} {} {Hall} {} {A hall} {Keep}",
            "E {11} {n} {n}",
            "R {11} {0} {} {Stair} {} {} {Keep}",
            "E {12} {u} {climb}",
            "E {10} {s} {s}",
            "R {12} {0} {} {Roof} {} {} {Keep}",
        ]);
        var (h, adapter, _) = Wired();
        h.I.Execute($"#map read {{{path}}};#map path {{route}} {{Roof}}");

        Assert.Equal(3, adapter.Map.Rooms.Count);
        Assert.Equal("Hall", adapter.Map.CurrentRoom!.Name);
        // The route joins the commands with semicolons.
        Assert.Equal("n;climb", h.I.Variables.Get("route"));
    }

    [Fact]
    public void GmcpRoomInfoMakesItsRoomCurrent()
    {
        var (h, adapter, updates) = Wired();
        // This first packet's north exit points at 1002 before that room is known. The second
        // packet makes room 1002, and the exit is stored under n.
        h.I.HandleGmcpPacket("Room.Info", "{\"num\":1001,\"name\":\"Square\",\"area\":\"Town\",\"exits\":{\"north\":1002}}");
        var square = adapter.Map.CurrentRoom!;
        h.I.HandleGmcpPacket("Room.Info", "{\"num\":1002,\"name\":\"Road\",\"area\":\"Town\",\"exits\":{\"s\":1001}}");

        Assert.Equal(("Square", "Town"), (square.Name, square.Area));
        Assert.Equal(("Road", "1002"), (adapter.Map.CurrentRoom!.Name, adapter.Map.CurrentRoom.Vnum));
        Assert.Equal(adapter.Map.CurrentRoomId, square.Exits["n"].TargetId);
        Assert.Equal(2, adapter.Map.Rooms.Count);
        // One redraw for each packet.
        Assert.Equal(2, updates());
        h.I.Execute("#map path {back} {Square}");
        // Road's exit s leads back, so the path is "s".
        Assert.Equal("s", h.I.Variables.Get("back"));
    }

    [Fact]
    public void UnknownRoomAndMissingRouteAreReported()
    {
        var (h, adapter, _) = Wired();
        // create with no name still makes room 1, which stays current after the failed goto.
        h.I.Execute("#map create;#map goto {nowhere}");
        // Room 99 is added straight into Rooms with no exits, so no path can reach it.
        adapter.Map.Rooms["99"] = new Mapper.MapRoom { Id = "99", Name = "Island" };
        h.I.Execute("#var {route} {old};#map path {route} {Island}");

        var shown = h.TakeShown();
        Assert.Contains("[Map] Room 'nowhere' not found.", shown);
        Assert.Contains(shown, s => s.StartsWith("[Map] No path found to room 99"));
        // A failed path empties the route variable, replacing "old".
        Assert.Equal("", h.I.Variables.Get("route"));
        Assert.Equal("1", adapter.Map.CurrentRoomId);

        var none = new Harness();
        none.I.Execute("#map landmark {gate};#map unlandmark {gate};#map terrain {mud} {brown};#map unterrain {mud}");
        // With no active map, each of the four commands reports that.
        Assert.Equal(4, none.TakeShown().Count(s => s.StartsWith("[Map] No active map.")));
    }
}
