using System.Text;
using System.Text.RegularExpressions;

namespace brimeVel.Client.Rendering;

/// <summary>
/// Parses text with ANSI SGR / XTERM-256 / 24-bit color / OSC-8 hyperlink
/// escape codes into styled spans.
///
/// Supported sequences:
///   SGR   ESC [ codes m                  — also \e[38;5;N m, \e[38;2;R;G;B m
///   Link  ESC ] 8 ; params ; URI [BEL | ESC\]   — clickable text
/// </summary>
public class AnsiParser
{
    // Matches either an SGR escape `\e[...m` or an OSC-8 hyperlink `\e]8;...;URI\e\` /
    // `\e]8;...;URI\a`.
    private static readonly Regex AnsiRegex = new(
        @"\x1B\[(?<codes>[0-9;]*)m" +
        @"|" +
        @"\x1B\]8;[^;]*;(?<link>[^\x07\x1B]*)(?:\x07|\x1B\\)",
        RegexOptions.Compiled);

    // Aggressive strip: SGR, OSC, CSI, plus any other escape-prefixed character.
    private static readonly Regex _stripRx = new(
        @"\x1B(?:\[[0-9;?]*[A-Za-z@-~]|\][^\x07\x1B]*(?:\x07|\x1B\\)|.)",
        RegexOptions.Compiled);

    /// <summary>
    /// The style carries across Parse calls, so a colour still open at the end of one line also
    /// applies to the next. Reset clears it except for the link fields.
    /// </summary>
    private readonly AnsiSpan _current = new();

    public void Reset() => ResetSpan(_current);

    public List<AnsiSpan> Parse(string input)
    {
        var spans = new List<AnsiSpan>();
        var buf = new StringBuilder();

        int lastIndex = 0;
        // Text before each escape is emitted with the style as it stood before that escape.
        foreach (Match m in AnsiRegex.Matches(input))
        {
            if (m.Index > lastIndex)
                buf.Append(input.AsSpan(lastIndex, m.Index - lastIndex));

            // Empty runs make no span, so back-to-back escapes never add empty entries.
            if (buf.Length > 0)
            {
                spans.Add(CloneStyle(_current, buf.ToString()));
                buf.Clear();
            }

            // The link branch runs only when the SGR alternative did not match. An OSC-8 closing
            // sequence matches with an empty link value.
            if (m.Groups["codes"].Success)
                ApplyCodes(_current, m.Groups["codes"].Value);
            else
                ApplyLink(_current, m.Groups["link"].Value);

            lastIndex = m.Index + m.Length;
        }

        if (lastIndex < input.Length)
            buf.Append(input.AsSpan(lastIndex));

        if (buf.Length > 0)
            spans.Add(CloneStyle(_current, buf.ToString()));

        return spans;
    }

    /// <summary>
    /// Strips ALL ANSI codes from a string (for trigger matching on plain text).
    /// Also removes stray C0 control characters (BEL, BS, VT, FF, SO, SI).
    /// </summary>
    public static string Strip(string input)
    {
        // Null or empty input is returned as is, so null gives null.
        if (string.IsNullOrEmpty(input)) return input;
        return _stripRx
            .Replace(input, "")
            .Replace("\x07", "")   // BEL
            .Replace("\x08", "")   // BS
            .Replace("\x0B", "")   // VT
            .Replace("\x0C", "")   // FF
            .Replace("\x0E", "")   // SO (alt charset)
            .Replace("\x0F", "");  // SI
    }

    // ───────────── SGR code parsing ─────────────

    private static void ApplyCodes(AnsiSpan style, string codes)
    {
        // Only a fully empty list resets, so ESC[m acts as SGR 0. ESC[;m splits into two empty
        // parts that are both skipped, so it changes nothing.
        if (string.IsNullOrEmpty(codes))
        {
            ResetSpan(style);
            return;
        }

        var parts = codes.Split(';');
        for (int i = 0; i < parts.Length; i++)
        {
            // A part that is empty or not numeric is skipped on its own, and the remaining parts
            // still apply.
            if (!int.TryParse(parts[i], out int code)) continue;

            // 38 / 48 — extended color (xterm-256 or 24-bit RGB)
            if ((code == 38 || code == 48) && i + 1 < parts.Length)
            {
                // ESC[38;5;N  — xterm-256 indices, i.e. ";5;" then N
                if (parts[i + 1] == "5" && i + 2 < parts.Length
                    && int.TryParse(parts[i + 2], out int col256))
                {
                    // The index is clamped, so 300 is read as 255.
                    var rgb = Xterm256ToRgb(Math.Clamp(col256, 0, 255));
                    // Setting one colour form nulls the other, so at most one of each pair is set.
                    if (code == 38) { style.Foreground = null; style.ForegroundRgb = rgb; }
                    else            { style.Background = null; style.BackgroundRgb = rgb; }
                    // Skips the 5 and N so they are not read again as blink and code N.
                    i += 2;
                    continue;
                }
                // ESC[38;2;R;G;B  — 24-bit, ";2;" then 3 components
                if (parts[i + 1] == "2" && i + 4 < parts.Length
                    && int.TryParse(parts[i + 2], out int dr)
                    && int.TryParse(parts[i + 3], out int dg)
                    && int.TryParse(parts[i + 4], out int db))
                {
                    // Components are clamped, e.g. 38;2;300;0;128 gives (255, 0, 128).
                    var rgb = ((byte)Math.Clamp(dr, 0, 255),
                               (byte)Math.Clamp(dg, 0, 255),
                               (byte)Math.Clamp(db, 0, 255));
                    if (code == 38) { style.Foreground = null; style.ForegroundRgb = rgb; }
                    else            { style.Background = null; style.BackgroundRgb = rgb; }
                    i += 4;
                    continue;
                }
            }

            // A 38 or 48 without a complete tail reaches here and is ignored. Its arguments are
            // then read as plain codes, e.g. 38;2;1 sets Dim and then Bold.
            ApplySingleCode(style, code);
        }
    }

    private static void ApplySingleCode(AnsiSpan style, int code)
    {
        switch (code)
        {
            case 0: ResetSpan(style); break;
            case 1: style.Bold = true; break;
            case 2: style.Dim = true; break;
            case 3: style.Italic = true; break;
            case 4: style.Underline = true; break;
            case 5: style.Blink = true; break;
            case 7: style.Reverse = true; break;
            case 8: style.Invisible = true; break;
            case 9: style.Strikethrough = true; break;
            // 22 clears both Bold and Dim, because it returns the text to normal intensity.
            case 22: style.Bold = false; style.Dim = false; break;
            case 23: style.Italic = false; break;
            case 24: style.Underline = false; break;
            case 25: style.Blink = false; break;
            case 27: style.Reverse = false; break;
            case 28: style.Invisible = false; break;
            case 29: style.Strikethrough = false; break;

            // Standard foreground colors (30-37) — clear any xterm-256 / RGB override.
            case >= 30 and <= 37:
                style.Foreground = MapColor(code - 30);
                style.ForegroundRgb = null;
                break;

            // 39 and 49 leave both fields null, which means no colour is set.
            case 39:
                style.Foreground = null;
                style.ForegroundRgb = null;
                break;

            // Standard background (40-47)
            case >= 40 and <= 47:
                style.Background = MapColor(code - 40);
                style.BackgroundRgb = null;
                break;

            case 49:
                style.Background = null;
                style.BackgroundRgb = null;
                break;

            // Bright foreground (90-97)
            case >= 90 and <= 97:
                style.Foreground = MapBrightColor(code - 90);
                style.ForegroundRgb = null;
                break;

            // Bright background (100-107)
            case >= 100 and <= 107:
                style.Background = MapBrightColor(code - 100);
                style.BackgroundRgb = null;
                break;

            // Unhandled codes — ignored
        }
    }

    /// <summary>
    /// Apply an OSC 8 hyperlink payload. Format is `URI[\x1ETooltip]`.
    /// Empty payload clears the active link.
    /// </summary>
    private static void ApplyLink(AnsiSpan style, string payload)
    {
        // An empty URI, as in ESC]8;;ESC\, ends the current link.
        if (payload.Length == 0)
        {
            style.LinkId = null;
            style.LinkTooltip = null;
            return;
        }
        // Only the first \x1E splits the payload; any later one stays inside the tooltip.
        int tooltipSep = payload.IndexOf('\x1E');
        if (tooltipSep >= 0)
        {
            style.LinkId = payload.Substring(0, tooltipSep);
            style.LinkTooltip = payload.Substring(tooltipSep + 1);
        }
        else
        {
            style.LinkId = payload;
            style.LinkTooltip = null;
        }
    }

    /// <summary>
    /// Used by SGR 0, empty SGR and Reset. The link fields are left as they are.
    /// </summary>
    private static void ResetSpan(AnsiSpan style)
    {
        style.Foreground = null;
        style.Background = null;
        style.ForegroundRgb = null;
        style.BackgroundRgb = null;
        style.Bold = false;
        style.Dim = false;
        style.Italic = false;
        style.Underline = false;
        style.Blink = false;
        style.Reverse = false;
        style.Invisible = false;
        style.Strikethrough = false;
        // LinkId is intentionally NOT reset by SGR 0 — links run across normal text.
    }

    /// <summary>
    /// A copy is taken so emitted spans don't change when _current is altered later.
    /// </summary>
    private static AnsiSpan CloneStyle(AnsiSpan src, string text) => new()
    {
        Text = text,
        Foreground = src.Foreground,
        Background = src.Background,
        ForegroundRgb = src.ForegroundRgb,
        BackgroundRgb = src.BackgroundRgb,
        Bold = src.Bold,
        Dim = src.Dim,
        Italic = src.Italic,
        Underline = src.Underline,
        Blink = src.Blink,
        Reverse = src.Reverse,
        Invisible = src.Invisible,
        Strikethrough = src.Strikethrough,
        LinkId = src.LinkId,
        LinkTooltip = src.LinkTooltip
    };

    /// <summary>
    /// ApplySingleCode only passes 0-7, so the default arm is never reached from there.
    /// </summary>
    private static ConsoleColor MapColor(int idx) => idx switch
    {
        0 => ConsoleColor.Black,
        1 => ConsoleColor.DarkRed,
        2 => ConsoleColor.DarkGreen,
        3 => ConsoleColor.DarkYellow,
        4 => ConsoleColor.DarkBlue,
        5 => ConsoleColor.DarkMagenta,
        6 => ConsoleColor.DarkCyan,
        7 => ConsoleColor.Gray,
        _ => ConsoleColor.Gray,
    };

    private static ConsoleColor MapBrightColor(int idx) => idx switch
    {
        0 => ConsoleColor.DarkGray,
        1 => ConsoleColor.Red,
        2 => ConsoleColor.Green,
        3 => ConsoleColor.Yellow,
        4 => ConsoleColor.Blue,
        5 => ConsoleColor.Magenta,
        6 => ConsoleColor.Cyan,
        7 => ConsoleColor.White,
        _ => ConsoleColor.White,
    };

    /// <summary>
    /// Convert an xterm-256 color index to RGB. 0-15 use the standard ANSI
    /// palette, 16-231 form a 6x6x6 cube, and 232-255 are a 24-step gray ramp.
    /// </summary>
    private static (byte R, byte G, byte B) Xterm256ToRgb(int idx)
    {
        // ANSI 16 base palette — mirrors typical xterm-256 defaults.
        if (idx < 16)
        {
            // c holds 0xRRGGBB, and the shifts below split it into bytes.
            uint c = idx switch
            {
                0 => 0x000000, 1 => 0x800000, 2 => 0x008000, 3 => 0x808000,
                4 => 0x000080, 5 => 0x800080, 6 => 0x008080, 7 => 0xC0C0C0,
                8 => 0x808080, 9 => 0xFF0000, 10 => 0x00FF00, 11 => 0xFFFF00,
                12 => 0x0000FF, 13 => 0xFF00FF, 14 => 0x00FFFF, 15 => 0xFFFFFF,
                _ => 0x000000
            };
            return ((byte)(c >> 16), (byte)(c >> 8), (byte)c);
        }
        // 6x6x6 color cube (16-231).
        if (idx < 232)
        {
            // Base-6 digits of idx-16, e.g. 196 gives 180, so b=0, g=0, r=5, which gives (255, 0,
            // 0). Levels are 0, 95, 135, 175, 215, 255.
            idx -= 16;
            int b = idx % 6; idx /= 6;
            int g = idx % 6; idx /= 6;
            int r = idx;
            static byte V(int v) => v == 0 ? (byte)0 : (byte)(55 + v * 40);
            return (V(r), V(g), V(b));
        }
        // Grayscale ramp 232-255.
        byte gray = (byte)(8 + (idx - 232) * 10);
        // 232 gives 8 and 255 gives 238, in steps of 10.
        return (gray, gray, gray);
    }
}
