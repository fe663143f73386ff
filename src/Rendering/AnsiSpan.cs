namespace brimeVel.Client.Rendering;

/// <summary>
/// A contiguous run of text with uniform ANSI styling.
///
/// Standard colors are stored as palette entries (ConsoleColor), so a theme can
/// decide how they are drawn.
///
/// Foreground and background each use one of these at a time:
///   - Foreground / Background: standard 16-color palette (\x1b[30..37m etc.)
///   - ForegroundRgb / BackgroundRgb: xterm-256 and 24-bit RGB (38;5;N and 38;2;R;G;B)
///
/// When <see cref="LinkId"/> is non-null, the span is part of an OSC-8 hyperlink.
/// </summary>
public class AnsiSpan
{
    public string Text { get; set; } = string.Empty;
    // ─── Colors ─────────────────────────────────────────────────────
    public ConsoleColor? Foreground { get; set; }
    /// <summary>
    /// Each colour pair is kept exclusive by the parser. Both values null means no colour was set.
    /// </summary>
    public ConsoleColor? Background { get; set; }
    public (byte R, byte G, byte B)? ForegroundRgb { get; set; }
    public (byte R, byte G, byte B)? BackgroundRgb { get; set; }

    // ─── Style flags ────────────────────────────────────────────────
    public bool Bold { get; set; }
    /// <summary>
    /// Dim and Bold can both be true; code 22 clears them together.
    /// </summary>
    public bool Dim { get; set; }
    public bool Italic { get; set; }
    public bool Underline { get; set; }
    public bool Blink { get; set; }
    public bool Reverse { get; set; }
    public bool Invisible { get; set; }
    public bool Strikethrough { get; set; }

    // ─── Hyperlink (OSC 8) ──────────────────────────────────────────
    public string? LinkId { get; set; }
    /// <summary>
    /// Set only while LinkId is non-null, and only when the payload held a \x1E.
    /// </summary>
    public string? LinkTooltip { get; set; }
}
