/*
 * Draws a room map onto a drawing surface. Each Redraw lays the rooms out on an integer grid by
 * walking breadth-first from a start room along exit directions. It then paints the background,
 * exit lines, room squares with labels, and a player marker, showing only rooms on the model's
 * displayed Z level. Theme colours come from application resources, with frozen fallbacks, and are
 * resolved once per redraw. Per-room custom fills are parsed from colour strings (xterm tags, ANSI
 * escapes, names, hex) and cached statically. HitTest uses only the rectangles recorded by the
 * most recent Redraw.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;

namespace brimeVel.Client.Mapper;

public class MapRenderer
{
    /// <summary>
    /// Shared brush painted behind rooms flagged "water", covering the whole grid cell including
    /// the gap.
    /// </summary>
    private static readonly Brush WaterFill = MakeFrozenBrush(Color.FromRgb(0xAE, 0xD8, 0xEF));

    /// <summary>
    /// Grid step for each exit direction; y grows downward, so north is -1, and z is the level.
    /// ComputeDisplayPositions never follows exits whose names are not keys here.
    /// </summary>
    private static readonly Dictionary<string, (int dx, int dy, int dz)> _dirDelta =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["n"] = (0, -1, 0), ["s"] = (0, 1, 0),
            ["e"] = (1, 0, 0),  ["w"] = (-1, 0, 0),
            ["ne"] = (1, -1, 0), ["nw"] = (-1, -1, 0),
            ["se"] = (1, 1, 0),  ["sw"] = (-1, 1, 0),
            ["u"] = (0, 0, 1),   ["d"] = (0, 0, -1),
        };

    private static readonly Typeface SegoeUI = new("Segoe UI");

    // (startX, startY, endX, endY) as fractions of sz, relative to room top-left
    private static readonly Dictionary<string, (double sx, double sy, double ex, double ey)> _exitEdge =
        new(StringComparer.OrdinalIgnoreCase)
        {
            ["n"]  = (.5, 0, .5, 1),
            ["s"]  = (.5, 1, .5, 0),
            ["e"]  = (1, .5, 0, .5),
            ["w"]  = (0, .5, 1, .5),
            ["ne"] = (1, 0, 0, 1),
            ["nw"] = (0, 0, 1, 1),
            ["se"] = (1, 1, 0, 0),
            ["sw"] = (0, 1, 1, 0),
        };

    /// <summary>
    /// Static, so it is shared by every renderer instance. It also stores null for strings that
    /// failed to parse, and nothing in this class removes entries.
    /// </summary>
    private static readonly Dictionary<string, Brush> _fillCache =
        new(StringComparer.OrdinalIgnoreCase);

    // ESC[…m sequences and <n> / <n,n,n> colour tags; only the first number of a tag is used.
    private static readonly Regex _ansiRx = new(@"\x1b\[([0-9;]+)m", RegexOptions.Compiled);
    /// <summary>
    /// Matches &lt;n&gt;, &lt;n,n&gt; or &lt;n,n,n&gt; with up to three digits each. A tag such as
    /// &lt;300&gt; matches the pattern but fails the 0–255 check in TryParseToColor.
    /// </summary>
    private static readonly Regex _ttColorRx = new(@"<(\d{1,3})(?:,(\d{1,3})(?:,(\d{1,3}))?)?>");

    private readonly MapDrawingSurface _surface;
    private readonly MapModel _model;

    /// <summary>
    /// Brushes and pens for one redraw, built by ResolvePalette and passed to each draw method.
    /// </summary>
    private readonly record struct MapPalette(
        Brush BgBrush,
        Brush RoomFill,
        Brush CurrentFill,
        Brush SelectedFill,
        Pen RoomPen,
        Pen CurrentPen,
        Pen SelectedPen,
        Pen ExitPen,
        Pen ClosedDoorPen,
        Pen LockedDoorPen,
        Brush LabelBrush,
        Brush PlayerFill,
        Pen PlayerPen);

    /// <summary>
    /// Room square side in DIPs at zoom 1; RoomGap is the space between squares, so the grid pitch
    /// at zoom 1 is 36.
    /// </summary>
    private const double RoomSize = 28;
    private const double RoomGap = 8;

    /// <summary>
    /// Drawn with the selection style only when it is not also the current room.
    /// </summary>
    public string? SelectedRoomId { get; set; }
    /// <summary>
    /// Added to every canvas point after the grid origin is centred on the surface.
    /// </summary>
    public Point PanOffset { get; set; } = new Point(0, 0);

    /// <summary>
    /// Filled during Redraw only for rooms actually drawn, meaning rooms on the displayed level and
    /// inside the viewport. Off-screen rooms and rooms on other levels are not found by HitTest.
    /// </summary>
    private readonly Dictionary<string, Rect> _roomRects = new();
    /// <summary>
    /// Grid pitch in DIPs after zoom; for example, zoom 1.5 gives (28 + 8) * 1.5 = 54.
    /// </summary>
    private double Cell => (RoomSize + RoomGap) * _model.DisplayZoom;

    public MapRenderer(MapDrawingSurface surface, MapModel model)
    {
        _surface = surface;
        _model = model;
    }

    // ── Palette resolution ────────────────────────────────────────────────
    // Fallback brushes and pens are frozen so they can be shared.

    private static Brush MakeFrozenBrush(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Looks up a brush in the application's resources, falling back to a frozen solid brush.
    /// </summary>
    private static Brush ResBrush(string key, Color fallback)
    {
        // With no running Application, Current is null and the fallback is used. A brush found in
        // resources is returned as is, without freezing.
        if (System.Windows.Application.Current?.TryFindResource(key) is Brush b) return b;
        return Frozen(fallback);
    }

    /// <summary>
    /// t is the stroke thickness. The optional dash style is applied before the pen is frozen,
    /// because a frozen pen cannot be changed.
    /// </summary>
    private static Pen ResPen(string key, Color fallback, double t, DashStyle? dash = null)
    {
        Brush brush = (System.Windows.Application.Current?.TryFindResource(key) as Brush) ?? Frozen(fallback);
        var p = new Pen(brush, t);
        if (dash != null) p.DashStyle = dash;
        p.Freeze();
        return p;
    }

    // Resolved once per Redraw() rather than per element.
    private static MapPalette ResolvePalette() => new(
        ResBrush("MapBackground", Color.FromRgb(248, 248, 248)),
        ResBrush("MapRoomFill", Colors.White),
        ResBrush("MapCurrentFill", Color.FromRgb(204, 228, 247)),
        ResBrush("MapSelectedFill", Color.FromRgb(232, 244, 255)),
        ResPen("MapRoomStroke", Color.FromRgb(170, 170, 170), 1.0),
        ResPen("MapCurrentStroke", Color.FromRgb(0, 120, 212), 2.0),
        ResPen("MapSelectStroke", Color.FromRgb(0, 120, 212), 2.0),
        ResPen("MapExitStroke", Color.FromRgb(187, 187, 187), 1.5),
        ResPen("MapExitStroke", Color.FromRgb(187, 187, 187), 1.5, DashStyles.Dash),
        ResPen("MapDoorLockedStroke", Color.FromRgb(204, 51, 51), 1.5),
        ResBrush("MapLabel", Color.FromRgb(51, 51, 51)),
        ResBrush("MapPlayerFill", Color.FromRgb(0, 120, 212)),
        ResPen("MapPlayerStroke", Colors.White, 1.5));

    /// <summary>
    /// A frozen brush is immutable, so one instance can be shared between pens, caches and threads.
    /// </summary>
    private static SolidColorBrush Frozen(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private static Pen FrozenPen(Color c, double t)
    {
        var p = new Pen(Frozen(c), t);
        p.Freeze();
        return p;
    }

    /// <summary>
    /// Returns null for blank or unparsable strings, so the caller falls back to the palette fill.
    /// The faded variant uses alpha 0x55, about one third opacity.
    /// </summary>
    private static Brush? GetCustomFill(string? colorStr, bool faded)
    {
        if (string.IsNullOrWhiteSpace(colorStr)) return null;
        // Faded and opaque variants get separate cache entries, for example "red" and "red|f".
        string key = faded ? colorStr + "|f" : colorStr;
        if (_fillCache.TryGetValue(key, out var cached)) return cached;

        Color? c = TryParseToColor(colorStr);
        Brush? result = null;
        if (c is { } color)
        {
            var b = new SolidColorBrush(Color.FromArgb(faded ? (byte)0x55 : (byte)0xFF, color.R, color.G, color.B));
            b.Freeze();
            result = b;
        }
        // Caching the null result means an unparsable string is parsed only once; later lookups
        // return null straight from the cache.
        _fillCache[key] = result!;
        return result;
    }

    /// <summary>
    /// Tries an xterm tag first, then each ANSI SGR code in order, then a colour name, then hex;
    /// the first success wins.
    /// </summary>
    private static Color? TryParseToColor(string s)
    {
        var tt = _ttColorRx.Match(s);
        if (tt.Success && int.TryParse(tt.Groups[1].Value, out int n) && n is >= 0 and <= 255)
            return Xterm256ToColor(n);

        // For "\x1b[1;31m", code 1 maps to no colour and is skipped, then 31 returns the light red
        // FF9999.
        foreach (Match m in _ansiRx.Matches(s))
        {
            foreach (var part in m.Groups[1].Value.Split(';'))
            {
                if (!int.TryParse(part, out int code)) continue;
                if (AnsiToColor(code) is Color c) return c;
            }
        }
        // Both the name and hex checks see the trimmed string, so surrounding whitespace is
        // ignored. Name lookup is case-insensitive through ToLowerInvariant.
        if (TryParseNamedColor(s.Trim()) is { } named) return named;
        if (TryParseHexColor(s.Trim()) is { } hex) return hex;
        return null;
    }

    // Named colours resolve to the same values as the matching ANSI codes (AnsiToColor).
    private static Color? TryParseNamedColor(string s) => s.ToLowerInvariant() switch
    {
        "black" => Color.FromRgb(0x88, 0x88, 0x88),
        "red" or "red1" => Color.FromRgb(0xFF, 0x99, 0x99),
        "green" or "green1" => Color.FromRgb(0x99, 0xDD, 0x99),
        "yellow" or "yellow1" => Color.FromRgb(0xFF, 0xEE, 0x99),
        "blue1" or "blue" => Color.FromRgb(0x99, 0xAA, 0xFF),
        "purple" or "magenta" or "magenta1" => Color.FromRgb(0xEE, 0x99, 0xEE),
        "cyan1" or "cyan" => Color.FromRgb(0x99, 0xEE, 0xEE),
        "white" => Color.FromRgb(0xF0, 0xF0, 0xF0),
        "gray" or "grey" or "bblack"
            => Color.FromRgb(0xBB, 0xBB, 0xBB),
        "bred1" or "bred" => Color.FromRgb(0xFF, 0x77, 0x77),
        "bgreen" or "bgreen1" => Color.FromRgb(0x77, 0xDD, 0x77),
        "byellow" => Color.FromRgb(0xFF, 0xDD, 0x77),
        "bblue1" or "bblue" => Color.FromRgb(0x77, 0x99, 0xFF),
        "bmagenta" => Color.FromRgb(0xFF, 0x77, 0xFF),
        "bcyan1" or "bcyan" => Color.FromRgb(0x77, 0xFF, 0xFF),
        "bwhite" => Color.FromRgb(0xFF, 0xFF, 0xFF),
        // non-ANSI names
        "orange" => Color.FromRgb(0xFF, 0xCC, 0x88),
        "pink" => Color.FromRgb(0xFF, 0xAA, 0xCC),
        "violet" => Color.FromRgb(0xCC, 0x88, 0xFF),
        "brown" or "maroon" => Color.FromRgb(0xCC, 0x99, 0x77),
        _ => null,
    };

    /// <summary>
    /// Accepts an optional leading '#' and exactly six hex digits, so "#3366cc" gives (0x33, 0x66,
    /// 0xCC) while three-digit "#fff" gives null.
    /// </summary>
    private static Color? TryParseHexColor(string s)
    {
        if (s.StartsWith('#')) s = s[1..];
        if (s.Length == 6
            && byte.TryParse(s[..2], NumberStyles.HexNumber, null, out byte r)
            && byte.TryParse(s.Substring(2, 2), NumberStyles.HexNumber, null, out byte g)
            && byte.TryParse(s.Substring(4, 2), NumberStyles.HexNumber, null, out byte b))
            return Color.FromRgb(r, g, b);
        return null;
    }

    /// <summary>
    /// Only foreground codes 30–37 and bright codes 90–97 map to colours; any other code, such as
    /// bold (1) or a background code, gives null.
    /// </summary>
    private static Color? AnsiToColor(int code) => code switch
    {
        30 => Color.FromRgb(0x88, 0x88, 0x88),
        31 => Color.FromRgb(0xFF, 0x99, 0x99),
        32 => Color.FromRgb(0x99, 0xDD, 0x99),
        33 => Color.FromRgb(0xFF, 0xEE, 0x99),
        34 => Color.FromRgb(0x99, 0xAA, 0xFF),
        35 => Color.FromRgb(0xEE, 0x99, 0xEE),
        36 => Color.FromRgb(0x99, 0xEE, 0xEE),
        37 => Color.FromRgb(0xF0, 0xF0, 0xF0),
        90 => Color.FromRgb(0xBB, 0xBB, 0xBB),
        91 => Color.FromRgb(0xFF, 0x77, 0x77),
        92 => Color.FromRgb(0x77, 0xDD, 0x77),
        93 => Color.FromRgb(0xFF, 0xDD, 0x77),
        94 => Color.FromRgb(0x77, 0x99, 0xFF),
        95 => Color.FromRgb(0xFF, 0x77, 0xFF),
        96 => Color.FromRgb(0x77, 0xFF, 0xFF),
        97 => Color.FromRgb(0xFF, 0xFF, 0xFF),
        _ => null,
    };

    /// <summary>
    /// Callers pass 0–255. Values 0–15 reuse the ANSI colours of codes 30–37 and 90–97.
    /// </summary>
    private static Color Xterm256ToColor(int n)
    {
        // 0-7: standard, 8-15: bright, 16-231: 6x6x6 cube, 232-255: grays
        if (n < 8)  return AnsiToColor(30 + n)  is Color c ? c : Color.FromRgb(0x88, 0x88, 0x88);
        if (n < 16) return AnsiToColor(90 + n - 8) is Color c ? c : Color.FromRgb(0xBB, 0xBB, 0xBB);
        if (n < 232)
        {
            int i = n - 16;
            // i is split into base-6 digits for r, g and b; level 0 maps to 0 and level k to 55 +
            // 40k. For n = 196: i = 180, so r level 5 gives 255, while g and b are 0, giving pure
            // red.
            byte r = (byte)(i / 36 == 0 ? 0 : 55 + (i / 36) * 40);
            byte g = (byte)((i % 36) / 6 == 0 ? 0 : 55 + ((i % 36) / 6) * 40);
            byte b = (byte)(i % 6 == 0 ? 0 : 55 + (i % 6) * 40);
            return Color.FromRgb(r, g, b);
        }
        // The gray ramp steps by 10: 232 gives 8 and 255 gives 238.
        byte gray = (byte)(8 + (n - 232) * 10);
        return Color.FromRgb(gray, gray, gray);
    }

    // ── Hit testing ───────────────────────────────────────────────────────

    public string? HitTest(Point p)
    {
        // Points are in canvas coordinates. Rectangles never overlap, because sz is always smaller
        // than Cell, so at most one room can contain the point; points in the gaps return null.
        foreach (var (id, rect) in _roomRects)
            if (rect.Contains(p))
                return id;
        return null;
    }

    // ── Compute display positions ─────────────────────────────────────────
    // BFS from center room using exit direction deltas.
    // Returns screen-space grid positions (not the server 3D map coords).

    private Dictionary<string, (int gridX, int gridY, int gridZ)> ComputeDisplayPositions()
    {
        // occupied records cells already taken, so two rooms never share a grid cell.
        var positions = new Dictionary<string, (int gridX, int gridY, int gridZ)>();
        var occupied = new Dictionary<(int, int, int), bool>();
        var queue = new Queue<string>();

        // Prefers the display centre, then the current room, then the first key in the
        // dictionary's enumeration order.
        string? startId = _model.DisplayCenterRoomId ?? _model.CurrentRoomId
                       ?? _model.Rooms.Keys.FirstOrDefault();

        // An unknown start id leaves the layout empty, so Redraw paints only the background.
        if (startId == null || !_model.Rooms.ContainsKey(startId))
            return positions;

        positions[startId] = (0, 0, 0);
        occupied[(0, 0, 0)] = true;
        queue.Enqueue(startId);

        while (queue.Count > 0)
        {
            var id = queue.Dequeue();
            if (!_model.Rooms.TryGetValue(id, out var room)) continue;

            var pos = positions[id];
            foreach (var (dir, exit) in room.Exits)
            {
                // First placement wins: a room reachable by several paths keeps the cell from the
                // earliest breadth-first visit.
                if (positions.ContainsKey(exit.TargetId)) continue;
                if (!_model.Rooms.ContainsKey(exit.TargetId)) continue;
                // Exits with names not in _dirDelta are not followed, so rooms reachable only
                // through them stay unplaced and are never drawn.
                if (!_dirDelta.TryGetValue(dir, out var delta)) continue;

                var next = (pos.gridX + delta.dx, pos.gridY + delta.dy, pos.gridZ + delta.dz);
                // A room blocked here can still be placed later through an exit from another room.
                if (occupied.ContainsKey(next)) continue;  // collision — skip

                positions[exit.TargetId] = next;
                occupied[next] = true;
                queue.Enqueue(exit.TargetId);
            }
        }

        return positions;
    }

    /// <summary>
    /// Grid (0,0) sits at the surface centre. For example, at zoom 1 on an 800-wide surface with no
    /// pan, gridX = 2 gives x = 2 * 36 + 400 = 472.
    /// </summary>
    private Point ToCanvas(int gridX, int gridY)
    {
        double cx = _surface.ActualWidth / 2;
        double cy = _surface.ActualHeight / 2;
        return new Point(gridX * Cell + cx + PanOffset.X, gridY * Cell + cy + PanOffset.Y);
    }

    // ── Full redraw ───────────────────────────────────────────────────────

    public void Redraw()
    {
        // Cleared first so HitTest cannot return rooms from an earlier layout, even when this
        // method returns early.
        _roomRects.Clear();
        // Disposal at the end of scope closes the context on every return path, including the
        // early returns below.
        using var dc = _surface.Open();
        double W = _surface.ActualWidth;
        double H = _surface.ActualHeight;
        var palette = ResolvePalette();

        // The background is painted before the empty checks, so an empty model still replaces the
        // previous drawing.
        dc.DrawRectangle(palette.BgBrush, null, new Rect(0, 0, W, H));

        if (_model.Rooms.Count == 0) return;

        var positions = ComputeDisplayPositions();
        if (positions.Count == 0) return;

        // The viewport extends past the surface by RoomSize + Cell on each side, so rooms and
        // lines partly outside still draw. At zoom 1, trim = 64, and an 800x600 surface gives
        // (-64, -64, 928, 728). trim uses the unzoomed RoomSize.
        double trim = RoomSize + Cell;
        var viewport = new Rect(-trim, -trim, W + 2 * trim, H + 2 * trim);
        double sz = RoomSize * _model.DisplayZoom;
        double half = sz / 2;
        // Labels never go below 6 DIPs when zoomed out.
        double fontSize = Math.Max(6, 8 * _model.DisplayZoom);
        double ppd = 1.0;  // pixels per DIP — WPF virtualizes, so 1.0 is safe here

        // Exits are drawn first so room squares cover the line ends, and the player marker is
        // drawn last so it sits on top.
        DrawExits(dc, viewport, sz, half, positions, palette);
        DrawRooms(dc, viewport, sz, half, fontSize, ppd, positions, palette);
        DrawPlayer(dc, ppd, positions, palette);
    }

    /// <summary>
    /// Both ends must be on the displayed level. Each side of a two-way connection draws its own
    /// line over the same path.
    /// </summary>
    private void DrawExits(DrawingContext dc, Rect viewport, double sz, double half,
        Dictionary<string, (int gridX, int gridY, int gridZ)> positions, MapPalette pal)
    {
        foreach (var (roomId, pos) in positions)
        {
            if (pos.gridZ != _model.DisplayZ) continue;
            if (!_model.Rooms.TryGetValue(roomId, out var room)) continue;

            foreach (var (dir, exit) in room.Exits)
            {
                if (!positions.TryGetValue(exit.TargetId, out var target)) continue;
                if (target.gridZ != _model.DisplayZ) continue;

                var originCenter = ToCanvas(pos.gridX, pos.gridY);
                var destCenter   = ToCanvas(target.gridX, target.gridY);

                Point p1, p2;
                // A line runs from the origin's edge in the exit direction to the target's
                // opposite edge. For "n" with sz 28 and origin centre (400, 300), p1 = (400, 286).
                // Unlisted directions connect centre to centre.
                if (_exitEdge.TryGetValue(dir, out var edge))
                {
                    p1 = new Point(originCenter.X - half + edge.sx * sz, originCenter.Y - half + edge.sy * sz);
                    p2 = new Point(destCenter.X   - half + edge.ex * sz, destCenter.Y   - half + edge.ey * sz);
                }
                else { p1 = originCenter; p2 = destCenter; }

                // The line is dropped only when both endpoints fall outside the expanded viewport.
                if (!viewport.Contains(p1) && !viewport.Contains(p2)) continue;

                // Closed doors use the dashed exit pen, locked doors the red pen, and every other
                // state the plain exit pen.
                var pen = exit.Door switch
                {
                    DoorState.Locked => pal.LockedDoorPen,
                    DoorState.Closed => pal.ClosedDoorPen,
                    _ => pal.ExitPen
                };

                dc.DrawLine(pen, p1, p2);
            }
        }
    }

    private void DrawRooms(DrawingContext dc, Rect viewport, double sz, double half,
        double fontSize, double ppd,
        Dictionary<string, (int gridX, int gridY, int gridZ)> positions, MapPalette pal)
    {
        foreach (var (roomId, pos) in positions)
        {
            if (pos.gridZ != _model.DisplayZ) continue;
            if (!_model.Rooms.TryGetValue(roomId, out var room)) continue;

            // Current status takes priority, so a selected current room is styled as current.
            bool current = room.Id == _model.CurrentRoomId;
            bool sel = room.Id == SelectedRoomId && !current;
            var center = ToCanvas(pos.gridX, pos.gridY);
            var rect = new Rect(center.X - half, center.Y - half, sz, sz);
            // Rooms outside the viewport are skipped before being recorded in _roomRects.
            if (!viewport.IntersectsWith(rect)) continue;

            // The flag match is case-insensitive. The water square is drawn first so the room box
            // covers its middle.
            if (room.Flags.Contains("water", StringComparer.OrdinalIgnoreCase))
                dc.DrawRectangle(WaterFill, null,
                    new Rect(center.X - Cell / 2, center.Y - Cell / 2, Cell, Cell));

            // A custom colour replaces the state fill, so current and selected rooms are then told
            // apart only by their pen.
            var fill = GetCustomFill(room.Color, faded: false) ?? (current ? pal.CurrentFill : sel ? pal.SelectedFill : pal.RoomFill);
            var pen = current ? pal.CurrentPen : sel ? pal.SelectedPen : pal.RoomPen;

            dc.DrawRoundedRectangle(fill, pen, rect, 3, 3);
            // Recorded before the size check below, so rooms too small for labels stay clickable.
            _roomRects[room.Id] = rect;

            // Below 10 DIPs, that is zoom under about 0.36, the label is skipped.
            if (sz < 10) continue;

            // The arrows follow the placed target's level rather than the exit name, so any exit
            // to a room placed higher or lower counts.
            bool hasUp = false, hasDown = false;
            foreach (var exit in room.Exits.Values)
            {
                if (!positions.TryGetValue(exit.TargetId, out var t)) continue;
                if (t.gridZ > pos.gridZ) hasUp = true;
                if (t.gridZ < pos.gridZ) hasDown = true;
            }

            string label = TruncateName(room.Name, 7);
            if (hasUp) label += "↑";
            if (hasDown) label += "↓";

            var tt = new FormattedText(label, CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, SegoeUI, fontSize, pal.LabelBrush, ppd);

            dc.DrawText(tt, new Point(rect.X + 2, rect.Y + 2));
        }
    }

    /// <summary>
    /// Draws nothing unless the current room has a grid position on the displayed level.
    /// </summary>
    private void DrawPlayer(DrawingContext dc, double ppd,
        Dictionary<string, (int gridX, int gridY, int gridZ)> positions, MapPalette pal)
    {
        if (_model.CurrentRoomId == null) return;
        if (!positions.TryGetValue(_model.CurrentRoomId, out var pos)) return;
        if (pos.gridZ != _model.DisplayZ) return;

        var center = ToCanvas(pos.gridX, pos.gridY);
        // Radius scales with zoom, with a floor of 5 DIPs.
        double r = Math.Max(5, 7 * _model.DisplayZoom);

        dc.DrawEllipse(pal.PlayerFill, pal.PlayerPen, center, r, r);

        // Uses the same resource key as the player pen, resolved here directly rather than taken
        // from the palette.
        var brush = ResBrush("MapPlayerStroke", Colors.White);
        var ft = new FormattedText("♥", CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight, SegoeUI,
            Math.Max(7, 10 * _model.DisplayZoom), brush, ppd);

        // Shifts the glyph by half its measured width and height so it sits centred in the marker.
        dc.DrawText(ft, new Point(center.X - ft.Width / 2, center.Y - ft.Height / 2));
    }

    /// <summary>
    /// Longer names are cut to max characters plus an ellipsis; for example, "Courtyard" with max 7
    /// becomes "Courtya…".
    /// </summary>
    private static string TruncateName(string s, int max) =>
        s.Length > max ? s[..max] + "…" : s;
}
