/*
 * Hosts an interactive map view in which a MapRenderer draws a MapModel onto Surface. Mouse
 * handlers turn a left-drag into panning, a left-click into room selection, the wheel into zoom
 * and a right-click into a per-room context menu. Walking, editing, digging, deleting, undoing and
 * importing are not carried out here; they are raised as events carrying room ids or argument
 * records for a host to handle. Until Initialize is called, handlers that need the model or
 * renderer return early or skip their drawing. The renderer's SelectedRoomId is the shared
 * selection that the info strip, edit buttons, search and context menu all read or set.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace brimeVel.Client.Mapper;

public partial class MapPanel : UserControl
{
    /// <summary>
    /// Created in Initialize and null until then, which is why nearly every handler checks it
    /// before use.
    /// </summary>
    private MapRenderer? _renderer;
    private MapModel? _model;
    /// <summary>
    /// Pointer position at the last left-button press on Surface, or null when no press is in
    /// progress. Pans are measured from this point plus _dragStartPan rather than added up per move
    /// event.
    /// </summary>
    private Point? _dragStart;
    private Point _dragStartPan;
    /// <summary>
    /// Becomes true once the pointer has moved more than DragThreshold from the press. While it
    /// stays false, button-up is treated as a click.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Strictly-greater test: a move of (3,4) has length 5 and is still a click.
    /// </summary>
    private const double DragThreshold = 5.0;
    /// <summary>
    /// Current room id seen at the last Refresh, so the displayed level is reset only when the
    /// current room actually changes.
    /// </summary>
    private string? _lastCurrentRoomId;

    /// <summary>
    /// Request events for a host; the panel passes the room id under the pointer and does not act
    /// on the request itself.
    /// </summary>
    public event Action<string>? WalkRequested;
    public event Action<string>? SpeedwalkRequested;
    public event Action<string>? SetCurrentRoomRequested;
    public event Action<RoomEditArgs>? RoomEditRequested;
    public event Action<DigArgs>? DigRequested;
    public event Action<string>? DeleteRoomRequested;
    public event Action? UndoRequested;

    /// <summary>True when editing tools should be visible.</summary>
    public bool ShowEditingTools
    {
        // The full tools column's visibility is the only stored state behind this property.
        get => FullToolsColumn.Visibility == Visibility.Visible;
        set
        {
            // The full and mini toolsets are mutually exclusive, and the button column shrinks to
            // zero width so hidden tools leave no gap.
            FullToolsColumn.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
            MiniToolsOverlay.Visibility = value ? Visibility.Collapsed : Visibility.Visible;
            ButtonColumnDef.Width = value ? GridLength.Auto : new GridLength(0);
        }
    }

    public event Action<string>? ImportMapRequested;

    /// <summary>
    /// One tooltip instance is reused for every hover, and only its content changes; it is placed
    /// at the mouse pointer.
    /// </summary>
    private readonly ToolTip _hoverTip = new() { Placement = System.Windows.Controls.Primitives.PlacementMode.Mouse };

    public MapPanel()
    {
        InitializeComponent();
        // Resizes can arrive before Initialize, hence the null-conditional redraw.
        Surface.SizeChanged += (_, _) => _renderer?.Redraw();
    }

    public void Initialize(MapModel model)
    {
        _model = model;
        _renderer = new MapRenderer(Surface, model);
        _renderer.Redraw();
    }

    public void Refresh()
    {
        // When the current room changes, DisplayZ snaps back to 0. Otherwise a level the user
        // picked is kept across refreshes.
        if (_model != null && _model.CurrentRoomId != _lastCurrentRoomId)
        {
            _lastCurrentRoomId = _model.CurrentRoomId;
            _model.DisplayZ = 0;
            UpdateLevelLabel();
        }
        _renderer?.Redraw();
    }

    /// <summary>Centers the display on a specific room.</summary>
    public void CenterOn(string roomId)
    {
        if (_model == null || _renderer == null) return;
        _model.DisplayCenterRoomId = roomId;
        // The pan offset is cleared so earlier drags do not shift the newly centred room off
        // centre.
        _renderer.PanOffset = new Point(0, 0);
        _renderer.Redraw();
    }

    private void Surface_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        _dragStart = e.GetPosition(Surface);
        // Pan offset at press time; if there is no renderer yet, the origin is used.
        _dragStartPan = _renderer?.PanOffset ?? new Point(0, 0);
        _dragging = false;
        // Capture keeps move and button-up events coming even if the pointer leaves Surface, so a
        // drag always ends here.
        Surface.CaptureMouse();
    }

    private void Surface_MouseMove(object sender, MouseEventArgs e)
    {
        var pos = e.GetPosition(Surface);

        // Pan handling (only while dragging, which starts on left-button-down).
        if (_dragStart is { } start && e.LeftButton == MouseButtonState.Pressed)
        {
            var delta = pos - start;
            // Once the threshold is crossed, _dragging stays true until button-up, so moving back
            // near the start point keeps panning.
            if (!_dragging && delta.Length > DragThreshold)
                _dragging = true;

            if (_dragging && _renderer != null)
            {
                // Offset equals the pan at press plus the total movement: with a pan of (10,0), a
                // press at (100,100) and the pointer at (130,90), the offset becomes (40,-10).
                _renderer.PanOffset = new Point(_dragStartPan.X + delta.X, _dragStartPan.Y + delta.Y);
                _renderer.Redraw();
            }
        }

        // Hover tooltip — always show, even when a button is down.
        if (_model != null)
        {
            var hitId = _renderer?.HitTest(pos);
            // A hit only shows a tooltip if its id is also a key in Rooms.
            if (hitId != null && _model.Rooms.TryGetValue(hitId, out var room))
            {
                _hoverTip.Content = BuildTooltip(room);
                // The tooltip is assigned only when it differs, so repeated moves just refresh its
                // content.
                if (Surface.ToolTip != _hoverTip)
                    Surface.ToolTip = _hoverTip;
            }
            else
            {
                Surface.ToolTip = null;
            }
        }
    }

    private void Surface_MouseLeave(object sender, MouseEventArgs e)
    {
        Surface.ToolTip = null;
    }

    private void Surface_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Surface.ReleaseMouseCapture();

        // Only presses that never crossed the threshold count as clicks. Clicking empty space
        // leaves the current selection unchanged.
        if (_dragStart != null && !_dragging)
        {
            // Click: select room
            var hitId = _renderer?.HitTest(e.GetPosition(Surface));
            if (hitId != null && _renderer != null)
            {
                _renderer.SelectedRoomId = hitId;
                _renderer.Redraw();
                UpdateInfoStrip(_model?.Rooms.GetValueOrDefault(hitId));
                UpdateEditButtonsEnabled();
            }
        }

        // Clears drag state so the next press starts fresh.
        _dragStart = null;
        _dragging = false;
    }

    private void Surface_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_model == null || _renderer == null) return;

        // Only the sign of Delta matters: each event zooms by a factor of 1.15 or 1/1.15. Zoom is
        // clamped to 0.15–4.0, so 3.9×1.15=4.485 becomes 4.0 and 0.16/1.15≈0.139 becomes 0.15.
        var zoomFactor = e.Delta > 0 ? 1.15 : 1.0 / 1.15;
        _model.DisplayZoom = Math.Clamp(_model.DisplayZoom * zoomFactor, 0.15, 4.0);
        _renderer.Redraw();
    }

    private void LevelUp_Click(object sender, RoutedEventArgs e)
    {
        if (_model == null || _renderer == null) return;
        // No bound is applied to the level here.
        _model.DisplayZ += 1;
        UpdateLevelLabel();
        _renderer.Redraw();
    }

    private void LevelDown_Click(object sender, RoutedEventArgs e)
    {
        if (_model == null || _renderer == null) return;
        _model.DisplayZ -= 1;
        UpdateLevelLabel();
        _renderer.Redraw();
    }

    private void UpdateLevelLabel()
    {
        if (_model == null) return;
        // Positive levels get an explicit plus sign: 2 shows "Z:+2" and -1 shows "Z:-1".
        LevelLabel.Text = _model.DisplayZ == 0 ? "Z:0" :
                          _model.DisplayZ > 0 ? $"Z:+{_model.DisplayZ}" : $"Z:{_model.DisplayZ}";
    }

    private void Surface_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (_renderer == null || _model == null) return;

        var pos = e.GetPosition(Surface);
        // Prefer a fresh hit; fall back to the currently selected room.
        var hitId = _renderer.HitTest(pos) ?? _renderer.SelectedRoomId;
        // A fallback id that is no longer in Rooms opens no menu.
        if (hitId == null || !_model.Rooms.TryGetValue(hitId, out var room)) return;

        // Sync selection to the right-clicked room
        _renderer.SelectedRoomId = hitId;
        _renderer.Redraw();
        UpdateInfoStrip(room);
        UpdateEditButtonsEnabled();

        var menu = new ContextMenu();
        // The disabled first item acts as a title showing the room name and its area, if any.
        menu.Items.Add(new MenuItem
        {
            Header = room.Name + (string.IsNullOrEmpty(room.Area) ? "" : $"  ({room.Area})"),
            IsEnabled = false,
            FontWeight = System.Windows.FontWeights.SemiBold,
        });
        menu.Items.Add(new Separator());

        var walkItem = new MenuItem { Header = "Walk here" };
        // Each handler captures hitId, so it acts on the right-clicked room even if the selection
        // changes before the click.
        walkItem.Click += (_, _) => WalkRequested?.Invoke(hitId);
        menu.Items.Add(walkItem);

        var speedwalkItem = new MenuItem { Header = "Speedwalk here" };
        speedwalkItem.Click += (_, _) => SpeedwalkRequested?.Invoke(hitId);
        menu.Items.Add(speedwalkItem);

        var setCurrentItem = new MenuItem { Header = "Set as current room" };
        setCurrentItem.Click += (_, _) => SetCurrentRoomRequested?.Invoke(hitId);
        menu.Items.Add(setCurrentItem);

        menu.Items.Add(new Separator());

        var centerItem = new MenuItem { Header = "Centre map on this room" };
        centerItem.Click += (_, _) => CenterOn(hitId);
        menu.Items.Add(centerItem);

        menu.PlacementTarget = Surface;
        menu.Placement = System.Windows.Controls.Primitives.PlacementMode.MousePoint;
        menu.IsOpen = true;
        // Marked handled so the right-click does not route further once this menu is open.
        e.Handled = true;
    }

    private void ImportMapButton_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Import Map",
            Filter = "Map files|*.xml;*.tin;*.map;*.json|All files|*.*",
        };
        // ShowDialog returns bool?, so only an explicit true passes the chosen path to the host.
        if (dlg.ShowDialog() != true) return;
        ImportMapRequested?.Invoke(dlg.FileName);
    }

    private void SearchButton_Click(object sender, RoutedEventArgs e)
    {
        // Each opening starts with an empty query and empty results.
        SearchOverlay.Visibility = Visibility.Visible;
        SearchBox.Clear();
        SearchResults.Items.Clear();
        SearchBox.Focus();
    }

    private void CloseSearch_Click(object sender, RoutedEventArgs e)
    {
        CloseSearch();
    }

    private void CloseSearch()
    {
        SearchOverlay.Visibility = Visibility.Collapsed;
        SearchBox.Clear();
        SearchResults.Items.Clear();
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Results are rebuilt on every text change; a blank or whitespace-only query leaves the
        // list empty.
        SearchResults.Items.Clear();
        if (_model == null) return;
        var query = SearchBox.Text.Trim();
        if (query.Length == 0) return;

        foreach (var room in SearchRooms(query))
            SearchResults.Items.Add(new SearchResultItem(room));

        // Selecting the first result raises SelectionChanged, which selects and centres that room
        // on the map at once.
        if (SearchResults.Items.Count > 0)
            SearchResults.SelectedIndex = 0;
    }

    private void SearchBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Down && SearchResults.Items.Count > 0)
        {
            SearchResults.Focus();
            // Lifts an unset index (-1) to 0 so focus lands on a selected item.
            SearchResults.SelectedIndex = Math.Max(0, SearchResults.SelectedIndex);
            e.Handled = true;
        }
        else if (e.Key == Key.Enter)
        {
            CommitSearchSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseSearch();
            e.Handled = true;
        }
    }

    private void SearchResults_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            CommitSearchSelection();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseSearch();
            e.Handled = true;
        }
    }

    private void SearchResults_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Arrow keys or the mouse preview each result on the map without closing the search.
        if (SearchResults.SelectedItem is SearchResultItem item)
            SelectAndCenter(item.RoomId);
    }

    private void CommitSearchSelection()
    {
        if (SearchResults.SelectedItem is SearchResultItem item)
        {
            SelectAndCenter(item.RoomId);
        }
        else if (SearchResults.Items.Count == 1 && SearchResults.Items[0] is SearchResultItem only)
        {
            SelectAndCenter(only.RoomId);
        }
        // Search closes even when nothing could be committed.
        CloseSearch();
    }

    private void SelectAndCenter(string roomId)
    {
        if (_model == null || _renderer == null) return;
        _renderer.SelectedRoomId = roomId;
        // CenterOn also redraws, which makes the new selection visible.
        CenterOn(roomId);
        if (_model.Rooms.TryGetValue(roomId, out var room))
            UpdateInfoStrip(room);
        UpdateEditButtonsEnabled();
    }

    private void UpdateEditButtonsEnabled()
    {
        // All three buttons depend only on whether an id is selected, not on whether it is still
        // in Rooms; EditRoomButton_Click checks that separately.
        var enabled = _renderer?.SelectedRoomId != null;
        EditRoomButton.IsEnabled = enabled;
        NewRoomButton.IsEnabled = enabled;
        DeleteRoomButton.IsEnabled = enabled;
    }

    private void EditRoomButton_Click(object sender, RoutedEventArgs e)
    {
        if (_model is null || _renderer?.SelectedRoomId is not { } roomId) return;
        if (!_model.Rooms.TryGetValue(roomId, out var room)) return;

        var dlg = new RoomEditDialog(room, _model) { Owner = Window.GetWindow(this) };
        // Only a confirmed dialog raises the edit request; the values come from the dialog's
        // properties.
        if (dlg.ShowDialog() != true) return;

        RoomEditRequested?.Invoke(new RoomEditArgs(
            roomId, dlg.RoomName, dlg.Description, dlg.Area, dlg.Vnum, dlg.Color, dlg.Flags, dlg.ExitEdits));
    }

    private void NewRoomButton_Click(object sender, RoutedEventArgs e)
    {
        if (_renderer?.SelectedRoomId is not { } fromId) return;
        var dlg = new NewRoomDialog { Owner = Window.GetWindow(this) };   // also pick exit direction
        // A cancelled dialog, or one with no direction, raises nothing.
        if (dlg.ShowDialog() != true || dlg.Direction is null) return;
        DigRequested?.Invoke(new DigArgs(fromId, dlg.Direction, dlg.NewRoomName));
    }

    private void DeleteRoomButton_Click(object sender, RoutedEventArgs e)
    {
        if (_renderer?.SelectedRoomId is not { } roomId) return;
        // The selection is cleared right after the request, whatever the host does with it.
        DeleteRoomRequested?.Invoke(roomId);
        _renderer.SelectedRoomId = null;
        UpdateInfoStrip(null);
        UpdateEditButtonsEnabled();
    }

    private void UndoButton_Click(object sender, RoutedEventArgs e)
    {
        UndoRequested?.Invoke();
    }

    public record RoomEditArgs(
        string RoomId, string Name, string Description, string Area,
        string Vnum, string Color, List<string> Flags,
        List<(string Direction, DoorState Door, bool NoGo)> ExitEdits);

    public record DigArgs(string FromRoomId, string Direction, string NewRoomName);

    /// <summary>
    /// Lazily yields matches in Rooms enumeration order and stops scanning after the 50th.
    /// </summary>
    private IEnumerable<MapRoom> SearchRooms(string query)
    {
        if (_model == null) yield break;
        var q = query.ToLowerInvariant();
        int count = 0;
        foreach (var room in _model.Rooms.Values)
        {
            if (RoomMatchesQuery(room, q))
            {
                yield return room;
                if (++count >= 50) yield break;
            }
        }
    }

    private static bool RoomMatchesQuery(MapRoom room, string q)
    {
        // Tests the name, then the vnum, then the nick, returning on the first case-insensitive
        // substring match.
        if (room.Name.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        if (!string.IsNullOrEmpty(room.Vnum) && room.Vnum.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        var nick = GetRoomNick(room);
        if (!string.IsNullOrEmpty(nick) && nick.Contains(q, StringComparison.OrdinalIgnoreCase)) return true;
        return false;
    }

    private void UpdateInfoStrip(MapRoom? room)
    {
        if (room == null)
        {
            InfoName.Text = "No room selected";
            InfoNick.Visibility = Visibility.Collapsed;
            InfoDesc.Visibility = Visibility.Collapsed;
            return;
        }
        InfoName.Text = string.IsNullOrEmpty(room.Vnum) ? room.Name : $"{room.Name}  [#{room.Vnum}]";
        var nick = GetRoomNick(room);
        if (!string.IsNullOrEmpty(nick))
        {
            InfoNick.Text = $"Nick: {nick}";
            InfoNick.Visibility = Visibility.Visible;
        }
        else InfoNick.Visibility = Visibility.Collapsed;

        // All line-break forms become spaces so the description fits one line. Text longer than
        // 240 characters is cut to its first 240 plus "…", and a null or blank description hides
        // the field.
        var desc = (room.Description ?? string.Empty).Replace("\r\n", " ").Replace("\n", " ").Replace("\r", " ").Trim();
        if (desc.Length > 240) desc = desc[..240] + "…";
        if (desc.Length > 0)
        {
            InfoDesc.Text = desc;
            InfoDesc.Visibility = Visibility.Visible;
        }
        else InfoDesc.Visibility = Visibility.Collapsed;
    }

    private static string BuildTooltip(MapRoom room)
    {
        var sb = new System.Text.StringBuilder();
        // The tooltip shows the vnum line first when there is one, then the name, then the nick on
        // its own line.
        if (!string.IsNullOrEmpty(room.Vnum))
            sb.AppendLine($"Vnum: {room.Vnum}");
        sb.Append(room.Name);
        var nick = GetRoomNick(room);
        if (!string.IsNullOrEmpty(nick))
            sb.AppendLine().Append($"Nick: {nick}");
        return sb.ToString();
    }

    private static string? GetRoomNick(MapRoom room)
    {
        // A "nick" entry takes precedence over "nickname".
        if (room.Data.TryGetValue("nick", out var nick)) return nick;
        if (room.Data.TryGetValue("nickname", out var nickname)) return nickname;
        return null;
    }

    /// <summary>
    /// The results list displays entries through ToString, and the text is built once. For example,
    /// name "Hall", nick "h", vnum "12" and area "Keep" give "Hall (h)  #12  — Keep".
    /// </summary>
    private class SearchResultItem
    {
        public string RoomId { get; }
        private readonly string _display;

        public SearchResultItem(MapRoom room)
        {
            RoomId = room.Id;
            var sb = new System.Text.StringBuilder(room.Name);
            var nick = GetRoomNick(room);
            if (!string.IsNullOrEmpty(nick)) sb.Append($" ({nick})");
            if (!string.IsNullOrEmpty(room.Vnum)) sb.Append($"  #{room.Vnum}");
            if (!string.IsNullOrEmpty(room.Area)) sb.Append($"  — {room.Area}");
            _display = sb.ToString();
        }

        public override string ToString() => _display;
    }
}
