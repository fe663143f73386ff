/*
 * Renders styled output lines into the rich text box, with one paragraph per line and one or more
 * inlines per span. Spans that carry a link id become hyperlinks that raise LinkClicked with that
 * id. In any other span, text matching UrlRegex becomes a hyperlink opened through the shell, and
 * the rest becomes plain styled runs. Console colours are looked up in a static 16-slot palette
 * that every instance shares, so ApplyCustomColors changes the colours of runs built afterwards.
 * The search bar collects matching ranges into _matches, stores each range's earlier background at
 * the same index in _matchBackgrounds, and marks the current match through _matchIndex.
 */
using System.Windows;
using System.Windows.Controls;
using brimeVel.Client.Core;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Text.RegularExpressions;
using brimeVel.Client.Rendering;

namespace brimeVel.Client.UI.Controls;

public partial class OutputView : UserControl
{
    /// <summary>
    /// Frozen brushes cannot be changed, so a single instance can be shared by many runs and static
    /// fields.
    /// </summary>
    private static SolidColorBrush MakeFrozen(byte r, byte g, byte b)
    { var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); return br; }

    // 16-colour ANSI palette — can be overridden at runtime via ApplyCustomColors
    private static Brush[] Palette = BuildDefaultPalette();
    private static readonly SolidColorBrush LinkBrush      = MakeFrozen(0x4F, 0xC3, 0xF7);
    private static readonly SolidColorBrush LinkHoverBrush = MakeFrozen(0x81, 0xD4, 0xFA);
    /// <summary>
    /// Matches http or https followed by characters other than whitespace, angle brackets, quotes,
    /// a closing parenthesis or a closing bracket, so a bracket wrapped around a URL stays outside
    /// the link.
    /// </summary>
    private static readonly Regex UrlRegex = new(@"https?://[^\s<>""')\]]+", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly SolidColorBrush MatchBrush        = MakeFrozen(0x80, 0x6D, 0x00);
    private static readonly SolidColorBrush CurrentMatchBrush = MakeFrozen(0xFF, 0xA0, 0x00);
    /// <summary>
    /// Holds ranges in document order; _matchBackgrounds is kept parallel to it by index, and
    /// ClearHighlights depends on that pairing.
    /// </summary>
    private readonly List<TextRange> _matches = new();
    // The background each match had before it was highlighted, put back when highlights clear.
    private readonly List<object> _matchBackgrounds = new();
    /// <summary>
    /// -1 means no match is current; any other value is an index into _matches.
    /// </summary>
    private int _matchIndex = -1;

    public OutputView()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Index must be 0 to 15; the cast holds because every palette slot is built as a
    /// SolidColorBrush.
    /// </summary>
    public static Color GetPaletteColor(int index) => ((SolidColorBrush)Palette[index]).Color;

    /// <summary>The factory colour of a palette slot, whatever custom colours are applied.</summary>
    public static Color GetDefaultPaletteColor(int index) { var (r, g, b) = BuildDefaultRgb()[index]; return Color.FromRgb(r, g, b); }

    /// <summary>
    /// Each of the 16 slots takes its override only when the string is exactly "#RRGGBB" in hex; a
    /// missing, null or malformed entry puts that slot back to its factory colour rather than
    /// keeping an earlier custom one. For example, ["#FF0000"] makes slot 0 red and resets slots 1
    /// to 15. Only the array's elements are replaced, so runs already built keep the brushes they
    /// were given.
    /// </summary>
    public static void ApplyCustomColors(string[] overrides)
    {
        var defaults = BuildDefaultRgb();
        for (int i = 0; i < 16; i++)
        {
            Color c;
            if (i < overrides.Length &&
                overrides[i] is { Length: 7 } hex && hex[0] == '#' &&
                byte.TryParse(hex.AsSpan(1, 2), System.Globalization.NumberStyles.HexNumber, null, out var r) &&
                byte.TryParse(hex.AsSpan(3, 2), System.Globalization.NumberStyles.HexNumber, null, out var g) &&
                byte.TryParse(hex.AsSpan(5, 2), System.Globalization.NumberStyles.HexNumber, null, out var b))
                c = Color.FromRgb(r, g, b);
            else
            {
                var (cr, cg, cb) = defaults[i];
                c = Color.FromRgb(cr, cg, cb);
            }
            var br = new SolidColorBrush(c);
            br.Freeze();
            Palette[i] = br;
        }
    }

    /// <summary>
    /// If building the requested family throws, Consolas is used instead; the size is clamped, so
    /// 100 becomes 72 and 3 becomes 6.
    /// </summary>
    public void SetFont(string family, double size)
    {
        try { OutputBox.FontFamily = new FontFamily(family); }
        catch { OutputBox.FontFamily = new FontFamily("Consolas"); }
        OutputBox.FontSize = Math.Clamp(size, 6, 72);
    }

    public void Clear() => OutputBox.Document.Blocks.Clear();

    private void CopyAll_Click(object sender, RoutedEventArgs e)
    {
        ClipboardHelper.SetText(new TextRange(OutputBox.Document.ContentStart, OutputBox.Document.ContentEnd).Text);
    }

    /// <summary>
    /// Search is closed first so that highlights are restored and match ranges are dropped before
    /// the blocks they point into are removed.
    /// </summary>
    public void SetLines(IEnumerable<OutputLine> lines)
    {
        CloseSearch();
        OutputBox.Document.Blocks.Clear();
        foreach (var line in lines)
            AppendLine(line);
    }

    public void AppendLine(OutputLine line)
    {
        // A zero margin stacks lines without the default paragraph spacing.
        var para = new Paragraph { Margin = new Thickness(0) };

        foreach (var span in line.Spans)
            AddSpanInlines(para, span);

        OutputBox.Document.Blocks.Add(para);
        // Scrolls after every line, so a long SetLines call scrolls once per line.
        OutputBox.ScrollToEnd();
    }

    // --- Search ---

    public void ToggleSearch()
    {
        if (SearchBar.Visibility == Visibility.Visible) { CloseSearch(); return; }
        SearchBar.Visibility = Visibility.Visible;
        SearchBox.SelectAll();
        Keyboard.Focus(SearchBox);
        // Reopening the bar runs the previous query again, because the document may have changed
        // while the bar was closed.
        if (!string.IsNullOrEmpty(SearchBox.Text)) RunSearch(SearchBox.Text);
    }

    public void CloseSearch()
    {
        ClearHighlights();
        _matches.Clear();
        _matchIndex = -1;
        SearchBar.Visibility = Visibility.Collapsed;
    }

    private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        => RunSearch(SearchBox.Text);

    private void SearchBox_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            if (Keyboard.Modifiers == ModifierKeys.Shift) PrevMatch();
            else NextMatch();
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseSearch();
            e.Handled = true;
        }
    }

    private void NextMatch_Click(object sender, RoutedEventArgs e) => NextMatch();
    private void PrevMatch_Click(object sender, RoutedEventArgs e) => PrevMatch();
    private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

    /// <summary>
    /// Looks for the query in each text run of the document, ignoring case. GetTextInRun stops at
    /// element boundaries, so text that spans two styled spans or a hyperlink is not found. After a
    /// hit, the walk resumes at the match end inside the same run, which finds later hits there but
    /// never overlapping ones: "aaaa" with query "aa" gives two matches, not three.
    /// </summary>
    private void RunSearch(string query)
    {
        ClearHighlights();
        _matches.Clear();
        _matchIndex = -1;

        if (!string.IsNullOrEmpty(query))
        {
            var ptr = OutputBox.Document.ContentStart;
            while (ptr != null)
            {
                if (ptr.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.Text)
                {
                    var run = ptr.GetTextInRun(LogicalDirection.Forward);
                    int idx = run.IndexOf(query, StringComparison.OrdinalIgnoreCase);
                    if (idx >= 0)
                    {
                        var s = ptr.GetPositionAtOffset(idx);
                        var end = s?.GetPositionAtOffset(query.Length);
                        if (s != null && end != null)
                        {
                            _matches.Add(new TextRange(s, end));
                            ptr = end;
                            continue;
                        }
                    }
                }
                ptr = ptr.GetNextContextPosition(LogicalDirection.Forward);
            }

            // Each range's background is saved before it is painted, at the same index, so
            // ClearHighlights can restore the exact earlier value.
            foreach (var m in _matches)
            {
                _matchBackgrounds.Add(m.GetPropertyValue(TextElement.BackgroundProperty));
                m.ApplyPropertyValue(TextElement.BackgroundProperty, MatchBrush);
            }
        }

        UpdateMatchCount();
        // The first match becomes current and is scrolled into view.
        if (_matches.Count > 0) { _matchIndex = 0; JumpToMatch(); }
    }

    /// <summary>
    /// Loops over the saved backgrounds rather than the ranges, so ranges that were collected but
    /// never painted are left alone; it must run before _matches is cleared.
    /// </summary>
    private void ClearHighlights()
    {
        for (int i = 0; i < _matchBackgrounds.Count; i++)
            _matches[i].ApplyPropertyValue(TextElement.BackgroundProperty, _matchBackgrounds[i]);
        _matchBackgrounds.Clear();
    }

    private void NextMatch()
    {
        if (_matches.Count == 0) return;
        // The outgoing current match goes back to the normal highlight before the index moves.
        SetCurrentBrush(MatchBrush);
        // Wraps forward: with 3 matches, index 2 moves to 0.
        _matchIndex = (_matchIndex + 1) % _matches.Count;
        JumpToMatch();
    }

    private void PrevMatch()
    {
        if (_matches.Count == 0) return;
        SetCurrentBrush(MatchBrush);
        // Adding Count keeps the left operand non-negative, because C#'s % keeps the sign of the
        // dividend: with 3 matches, index 0 gives (0 - 1 + 3) % 3 = 2.
        _matchIndex = (_matchIndex - 1 + _matches.Count) % _matches.Count;
        JumpToMatch();
    }

    private void SetCurrentBrush(System.Windows.Media.Brush brush)
    {
        if (_matchIndex >= 0 && _matchIndex < _matches.Count)
            _matches[_matchIndex].ApplyPropertyValue(TextElement.BackgroundProperty, brush);
    }

    private void JumpToMatch()
    {
        UpdateMatchCount();
        if (_matchIndex < 0 || _matchIndex >= _matches.Count) return;
        SetCurrentBrush(CurrentMatchBrush);
        var range = _matches[_matchIndex];
        OutputBox.CaretPosition = range.Start;
        var rect = range.Start.GetCharacterRect(LogicalDirection.Forward);
        // The character rect is taken as relative to the visible area, so adding VerticalOffset
        // gives its document position; subtracting half the viewport centres it. For example,
        // offset 400, top 900 and viewport 600 give 1000.
        double target = OutputBox.VerticalOffset + rect.Top - OutputBox.ViewportHeight / 2;
        OutputBox.ScrollToVerticalOffset(Math.Max(0, target));
    }

    private void UpdateMatchCount()
    {
        // Shows the current match counting from 1, such as "2 / 5".
        SearchCountText.Text = _matches.Count == 0 ? "0 / 0" : $"{_matchIndex + 1} / {_matches.Count}";
    }

    public event Action<string>? LinkClicked;

    /// <summary>
    /// App-link spans skip URL detection entirely. Any other span is cut at each URL match into a
    /// styled run before the URL, the hyperlink, and a run for any remaining text. For a URL at
    /// characters 4 to 20 of a 25-character span, that gives a run for 0 to 4, a link, and a run
    /// for 20 to 25.
    /// </summary>
    private void AddSpanInlines(Paragraph paragraph, AnsiSpan span)
    {
        if (span.LinkId is not null)
        {
            paragraph.Inlines.Add(MakeAppLink(span));
            return;
        }

        string text = span.Text;
        var matches = UrlRegex.Matches(text);

        int cursor = 0;
        foreach (Match m in matches)
        {
            if (m.Index > cursor)
                paragraph.Inlines.Add(MakeRun(text[cursor..m.Index], span));
            paragraph.Inlines.Add(MakeHyperlink(m.Value, span));
            cursor = m.Index + m.Length;
        }
        if (cursor < text.Length)
            paragraph.Inlines.Add(MakeRun(text[cursor..], span));
    }

    /// <summary>
    /// ApplyStyle only sets strikethrough, so underline is added by wrapping the run in an
    /// Underline element.
    /// </summary>
    private Inline MakeRun(string text, AnsiSpan span)
    {
        var run = ApplyStyle(new Run(text), span);
        return span.Underline ? new Underline(run) : run;
    }

    /// <summary>
    /// Text that does not parse as an absolute URI falls back to a plain run. A link keeps the
    /// span's bold, italic and background, but always uses the link colours in place of the span's
    /// foreground.
    /// </summary>
    private Inline MakeHyperlink(string rawUrl, AnsiSpan span)
    {
        if (!Uri.TryCreate(rawUrl, UriKind.Absolute, out var uri))
            return MakeRun(rawUrl, span);

        var inner = new Run(rawUrl);
        if (span.Bold) inner.FontWeight = FontWeights.Bold;
        if (span.Italic) inner.FontStyle = FontStyles.Italic;

        if (span.BackgroundRgb is { } bgRgb)
        { var (r, g, b) = bgRgb; var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); inner.Background = br; }
        else if (span.Background is not null)
            inner.Background = GetBrush(span.Background.Value, false);

        var hyp = new Hyperlink(inner)
        {
            NavigateUri = uri,
            Foreground = LinkBrush,
            TextDecorations = System.Windows.TextDecorations.Underline
        };
        // Hover swaps between the two link brushes; leaving restores the normal one.
        hyp.MouseEnter += (s, _) => ((Hyperlink)s).Foreground = LinkHoverBrush;
        hyp.MouseLeave += (s, _) => ((Hyperlink)s).Foreground = LinkBrush;
        hyp.RequestNavigate += OnHyperlinkNavigate;
        return hyp;
    }

    /// <summary>
    /// Builds a hyperlink with no NavigateUri; clicking raises LinkClicked and marks the event
    /// handled.
    /// </summary>
    private Inline MakeAppLink(AnsiSpan span)
    {
        var inner = new Run(span.Text);
        if (span.Bold) inner.FontWeight = FontWeights.Bold;
        if (span.Italic) inner.FontStyle = FontStyles.Italic;

        if (span.BackgroundRgb is { } bgRgb)
        { var (r, g, b) = bgRgb; var br = new SolidColorBrush(Color.FromRgb(r, g, b)); br.Freeze(); inner.Background = br; }
        else if (span.Background is not null)
            inner.Background = GetBrush(span.Background.Value, false);

        var hyp = new Hyperlink(inner)
        {
            Foreground = LinkBrush,
            TextDecorations = System.Windows.TextDecorations.Underline
        };
        hyp.MouseEnter += (s, _) => ((Hyperlink)s).Foreground = LinkHoverBrush;
        hyp.MouseLeave += (s, _) => ((Hyperlink)s).Foreground = LinkBrush;

        if (!string.IsNullOrEmpty(span.LinkTooltip))
            hyp.ToolTip = span.LinkTooltip;

        // The id is copied into a local so the click handler captures the string rather than the
        // span.
        string id = span.LinkId!;
        hyp.Click += (_, e) => { LinkClicked?.Invoke(id); e.Handled = true; };

        return hyp;
    }

    /// <summary>
    /// Opens the absolute URI through the shell so the system's default handler receives it.
    /// </summary>
    private static void OnHyperlinkNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
    {
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        e.Handled = true;
    }

    /// <summary>
    /// A 24-bit RGB colour takes priority over a palette colour for both foreground and background;
    /// bold brightens only a palette foreground.
    /// </summary>
    private static Run ApplyStyle(Run run, AnsiSpan span)
    {
        if (span.ForegroundRgb is { } fgRgb)
        {
            var (r, g, b) = fgRgb;
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            run.Foreground = brush;
        }
        else if (span.Foreground is not null)
        {
            run.Foreground = GetBrush(span.Foreground.Value, span.Bold);
        }

        if (span.BackgroundRgb is { } bgRgb)
        {
            var (r, g, b) = bgRgb;
            var brush = new SolidColorBrush(Color.FromRgb(r, g, b));
            brush.Freeze();
            run.Background = brush;
        }
        else if (span.Background is not null)
        {
            run.Background = GetBrush(span.Background.Value, false);
        }

        if (span.Bold) run.FontWeight = FontWeights.Bold;
        if (span.Italic) run.FontStyle = FontStyles.Italic;

        if (span.Strikethrough)
            run.TextDecorations = System.Windows.TextDecorations.Strikethrough;

        return run;
    }

    /// <summary>
    /// The index is the ConsoleColor value. Bold moves the eight dark colours to their bright
    /// slots, so DarkRed (4) becomes Red (12).
    /// </summary>
    private static Brush GetBrush(ConsoleColor color, bool bold)
    {
        int index = (int)color;
        if (bold && index < 8) index += 8;
        return Palette[index];
    }

    /// <summary>
    /// Entries follow ConsoleColor value order. A new array is returned on every call, so the
    /// factory colours cannot be changed by callers.
    /// </summary>
    private static (byte r, byte g, byte b)[] BuildDefaultRgb() =>
    [
        (0x00, 0x00, 0x00), (0x00, 0x00, 0xAA), (0x00, 0xAA, 0x00), (0x00, 0xAA, 0xAA), // 0-3
        (0xAA, 0x00, 0x00), (0xAA, 0x00, 0xAA), (0xAA, 0xAA, 0x00), (0xAA, 0xAA, 0xAA), // 4-7
        (0x55, 0x55, 0x55), (0x55, 0x55, 0xFF), (0x55, 0xFF, 0x55), (0x55, 0xFF, 0xFF), // 8-11
        (0xFF, 0x55, 0x55), (0xFF, 0x55, 0xFF), (0xFF, 0xFF, 0x55), (0xFF, 0xFF, 0xFF), // 12-15
    ];

    /// <summary>
    /// Builds frozen brushes from the factory colours to use as the palette's starting state.
    /// </summary>
    private static Brush[] BuildDefaultPalette()
    {
        var rgb = BuildDefaultRgb();
        var result = new Brush[16];
        for (int i = 0; i < 16; i++)
        {
            var b = new SolidColorBrush(Color.FromRgb(rgb[i].r, rgb[i].g, rgb[i].b));
            b.Freeze();
            result[i] = b;
        }
        return result;
    }
}
