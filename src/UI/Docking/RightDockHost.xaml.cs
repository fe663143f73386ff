/*
 * Hosts the right-hand dock, which holds session info, a map panel and a character panel in grid
 * rows with a splitter between them. InitializeSession wires the map panel's requests into the
 * session's interpreter, either as #map commands or as direct edit calls, and refreshes the panel
 * whenever the map adapter reports an update. The toggle methods hide a panel by collapsing its
 * row to zero height, and the splitter is shown only while both panels are visible. The pop-out
 * map window is kept single, so a second click activates the window that is already open.
 */
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core;
using brimeVel.Client.Mapper;

namespace brimeVel.Client.UI.Docking;

public partial class RightDockHost : UserControl
{
    private SessionManager? _session;
    private MapWindow? _openMapWindow;
    private bool _mapVisible      = true;
    private bool _characterVisible = true;

    public RightDockHost()
    {
        InitializeComponent();
    }

    public void InitializeSession(SessionManager session)
    {
        _session = session;
        SessionInfoPanel.Initialize(session);
        MapPanel.Initialize(session.MapAdapter.Map);
        session.MapAdapter.OnMapUpdated += MapPanel.Refresh;

        // Room ids are wrapped in literal braces, so id 42 becomes "#map travel {42}"; each
        // tripled brace in the interpolated string emits one brace.
        MapPanel.WalkRequested          += id => session.Interpreter.Execute($"#map travel {{{id}}}");
        MapPanel.SpeedwalkRequested     += id => session.Interpreter.Execute($"#map run {{{id}}}");
        MapPanel.SetCurrentRoomRequested += id => session.Interpreter.Execute($"#map room {{{id}}}");
        MapPanel.ImportMapRequested     += p  => session.Interpreter.ImportMapFile(p);
        MapPanel.RoomEditRequested += args =>
        {
            session.Interpreter.EditRoom(args.RoomId, args.Name, args.Description,
                                          args.Area, args.Vnum, args.Color, args.Flags);
            // Door changes are applied after the room edit, with one SetExitDoor call per edited
            // exit.
            foreach (var (dir, state, locked) in args.ExitEdits)
                session.Interpreter.SetExitDoor(args.RoomId, dir, state, locked);
        };
        MapPanel.DigRequested += args =>
            session.Interpreter.DigRoomFrom(args.FromRoomId, args.Direction, args.NewRoomName);
        MapPanel.DeleteRoomRequested += id => session.Interpreter.DeleteRoom(id);
        MapPanel.UndoRequested += session.Interpreter.UndoMapEdit;
    }

    public void ToggleMap(bool visible)
    {
        _mapVisible = visible;
        MapBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        // Star sizing splits the leftover height 3:2 between map and character rows, so 500 px
        // becomes 300 and 200.
        MapRow.Height = visible ? new GridLength(3, GridUnitType.Star) : new GridLength(0);
        UpdateSplitter();
    }

    public void ToggleCharacter(bool visible)
    {
        _characterVisible = visible;
        CharacterBorder.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
        CharacterRow.Height = visible ? new GridLength(2, GridUnitType.Star) : new GridLength(0);
        UpdateSplitter();
    }

    private void PopOutMap_Click(object sender, RoutedEventArgs e)
    {
        // Before InitializeSession has run, the click does nothing.
        if (_session is null) return;
        if (_openMapWindow is not null) { _openMapWindow.Activate(); return; }
        _openMapWindow = new MapWindow(_session);
        // Clearing the field on close lets the next click create a fresh window.
        _openMapWindow.Closed += (_, _) => _openMapWindow = null;
        _openMapWindow.Show();
    }

    private void UpdateSplitter()
    {
        // The 5 px splitter row is kept only when both panels show, so it never sits beside a
        // collapsed row.
        bool both = _mapVisible && _characterVisible;
        PanelSplitter.Visibility = both ? Visibility.Visible : Visibility.Collapsed;
        SplitterRow.Height = both ? new GridLength(5) : new GridLength(0);
    }
}
