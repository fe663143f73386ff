/*
 * Hosts a MapPanel bound to the session's map and turns each panel request into an interpreter
 * call. Travel, run and set-room requests become "#map" command strings, while edits, digging,
 * deletion, import and undo call interpreter methods directly. Adapter map updates re-centre the
 * panel. Every handler is a named local function, so the same delegate instance can later be
 * removed by the _unwire closure that runs on Closed.
 */
using System.Windows;
using brimeVel.Client.Core;
using brimeVel.Client.UI;

namespace brimeVel.Client.Mapper;

/// <summary>The floating Mapper window — a MapPanel driven by a live session's map,
/// that drops its change subscriptions when closed so a reopened window doesn't leak.</summary>
public partial class MapWindow : ThemedWindow
{
    /// <summary>
    /// Detaches every handler added in the constructor; it is a closure because the local functions
    /// it removes exist only in constructor scope.
    /// </summary>
    private readonly System.Action _unwire;

    public MapWindow(SessionManager session)
    {
        InitializeComponent();
        Title = "brimeVel Mapper — " + (session.ActiveProfile?.Name ?? "Untitled");

        MapPanelControl.ShowEditingTools = true;
        MapPanelControl.Initialize(session.MapAdapter.Map);

        // The room id is wrapped in braces to form one command argument, e.g. id 42 gives "#map
        // travel {42}".
        void OnWalk(string id) => session.Interpreter.Execute("#map travel {" + id + "}");
        void OnSpeedwalk(string id) => session.Interpreter.Execute("#map run {" + id + "}");
        void OnSetCurrentRoom(string id) => session.Interpreter.Execute("#map room {" + id + "}");
        void OnImportMap(string path) => session.Interpreter.ImportMapFile(path);
        void OnRoomEdit(MapPanel.RoomEditArgs args)
        {
            session.Interpreter.EditRoom(args.RoomId, args.Name, args.Description,
                args.Area, args.Vnum, args.Color, args.Flags);
            // Door and nogo changes are applied with one call per exit, after the room's own
            // fields are saved.
            foreach (var (direction, door, nogo) in args.ExitEdits)
                session.Interpreter.SetExitDoor(args.RoomId, direction, door, nogo);
        }
        void OnDig(MapPanel.DigArgs args) =>
            session.Interpreter.DigRoomFrom(args.FromRoomId, args.Direction, args.NewRoomName);
        void OnDeleteRoom(string id) => session.Interpreter.DeleteRoom(id);
        void OnUndo() => session.Interpreter.UndoMapEdit();

        MapPanelControl.WalkRequested += OnWalk;
        MapPanelControl.SpeedwalkRequested += OnSpeedwalk;
        MapPanelControl.SetCurrentRoomRequested += OnSetCurrentRoom;
        MapPanelControl.ImportMapRequested += OnImportMap;
        MapPanelControl.RoomEditRequested += OnRoomEdit;
        MapPanelControl.DigRequested += OnDig;
        MapPanelControl.DeleteRoomRequested += OnDeleteRoom;
        MapPanelControl.UndoRequested += OnUndo;

        // Reads DisplayCenterRoomId afresh on each update instead of capturing it once, so the
        // panel follows the latest centre.
        void OnMapUpdated() => MapPanelControl.CenterOn(session.MapAdapter.Map.DisplayCenterRoomId);
        session.MapAdapter.OnMapUpdated += OnMapUpdated;
        _unwire = () =>
        {
            MapPanelControl.WalkRequested -= OnWalk;
            MapPanelControl.SpeedwalkRequested -= OnSpeedwalk;
            MapPanelControl.SetCurrentRoomRequested -= OnSetCurrentRoom;
            MapPanelControl.ImportMapRequested -= OnImportMap;
            MapPanelControl.RoomEditRequested -= OnRoomEdit;
            MapPanelControl.DigRequested -= OnDig;
            MapPanelControl.DeleteRoomRequested -= OnDeleteRoom;
            MapPanelControl.UndoRequested -= OnUndo;
            session.MapAdapter.OnMapUpdated -= OnMapUpdated;
        };
        Closed += (_, _) => _unwire();
    }
}
