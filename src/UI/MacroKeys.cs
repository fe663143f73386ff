using System;
using System.Collections.Generic;
using System.Windows.Input;
using Key = System.Windows.Input.Key;
using ModifierKeys = System.Windows.Input.ModifierKeys;

namespace brimeVel.Client.UI;

/// <summary>
/// Maps WPF Key + ModifierKeys and terminal escape sequences to the string key names the macro engine understands.
/// </summary>
internal static class MacroKeys
{
    /// <summary>
    /// Converts a WPF Key + modifiers into the macro engine key string.
    /// Returns null if the key+modifier combination is unmapped.
    /// </summary>
    public static string? ToMacroName(Key key, ModifierKeys mods)
    {
        // HasFlag tests each modifier independently, so any combination of ctrl, shift and alt can
        // be present at once.
        var ctrl  = mods.HasFlag(ModifierKeys.Control);
        var shift = mods.HasFlag(ModifierKeys.Shift);
        var alt   = mods.HasFlag(ModifierKeys.Alt);

        // Modifier flags are read above but only applied after the base name is resolved, so the
        // final order of prefixes is "shift+", then "alt+", then the base.
        var baseName = key switch
        {
            // Arrow keys
            Key.Up    => "up",
            Key.Down  => "down",
            Key.Left  => "left",
            Key.Right => "right",

            // Editing / navigation
            Key.PageUp   => "pageup",
            Key.PageDown => "pagedown",
            Key.Home     => "home",
            Key.End      => "end",
            Key.Insert   => "insert",
            Key.Delete   => "delete",

            // Function keys
            Key.F1  => "f1",
            Key.F2  => "f2",
            Key.F3  => "f3",
            Key.F4  => "f4",
            Key.F5  => "f5",
            Key.F6  => "f6",
            Key.F7  => "f7",
            Key.F8  => "f8",
            Key.F9  => "f9",
            Key.F10 => "f10",
            Key.F11 => "f11",
            Key.F12 => "f12",

            _ => null
        };

        // ctrl+letter keys map to "ctrl+<letter>"; letters without ctrl are unmapped.
        if (baseName is null && ctrl && key is
            Key.A or Key.B or Key.C or Key.D or Key.E or Key.F or Key.G or
            Key.H or Key.I or Key.J or Key.K or Key.L or Key.M or Key.N or
            Key.O or Key.P or Key.Q or Key.R or Key.S or Key.T or Key.U or
            Key.V or Key.W or Key.X or Key.Y or Key.Z)
        {
            // Key.A through Key.Z are contiguous in the Key enum, so the offset from Key.A picks
            // the letter: Key.C gives 'a' + 2 = 'c', producing "ctrl+c". The lower-casing call has
            // no effect because the result is already lower case.
            baseName = $"ctrl+{char.ToLower((char)('a' + (key - Key.A)))}";
        }

        // Anything outside the named keys and ctrl+letter (plain letters, digits, Enter, Escape)
        // is unmapped and returns null before any prefix is built.
        if (baseName is null) return null;

        // Build prefix — shift is not combined with ctrl+letter names
        bool ctrlLetter = baseName.StartsWith("ctrl+");
        // Named keys with ctrl get "ctrl+", as the escape sequences name them: ctrl+up gives "ctrl+up".
        if (ctrl && !ctrlLetter) baseName = "ctrl+" + baseName;
        if (alt)  baseName = "alt+"   + baseName;
        // Alt is applied first, so ctrl+letter with alt becomes "alt+ctrl+c"; shift is then added,
        // giving "shift+alt+ctrl+c". Only the bare "ctrl+<letter>" name drops shift.
        if (shift && !(ctrlLetter && !alt)) baseName = "shift+" + baseName;

        return baseName;
    }

    /// <summary>
    /// Converts a terminal escape sequence into the macro engine key string.
    /// Returns null if the sequence is unknown.
    /// </summary>
    public static string? EscapeSequenceToKeyName(string seq)
    {
        // The lookup is ordinal and needs the whole sequence: a partial or longer sequence returns
        // null rather than a prefix match.
        if (!_escapeMap.TryGetValue(seq, out var name))
            return null;

        return name;
    }

    /// <summary>
    /// Several sequences map to the same name because terminals report keys in different forms,
    /// such as CSI "[A" versus SS3 "OA" for up, or a doubled ESC prefix for alt. Modifier
    /// parameters follow the ";n" form: 2 is shift, 3 is alt, 5 is ctrl. Keys must stay unique or
    /// the initializer throws at type load.
    /// </summary>
    private static readonly Dictionary<string, string> _escapeMap = new(StringComparer.Ordinal)
    {
        // Arrow keys
        { "\u001B[A", "up" },
        { "\u001BOA", "up" },
        { "\u001B[B", "down" },
        { "\u001BOB", "down" },
        { "\u001B[C", "right" },
        { "\u001BOC", "right" },
        { "\u001B[D", "left" },
        { "\u001BOD", "left" },
        { "\u001B[1;2A", "shift+up" },
        { "\u001B[1;2B", "shift+down" },
        { "\u001B[1;2C", "shift+right" },
        { "\u001B[1;2D", "shift+left" },
        { "\u001B[1;3A", "alt+up" },
        { "\u001B[1;3B", "alt+down" },
        { "\u001B[1;3C", "alt+right" },
        { "\u001B[1;3D", "alt+left" },
        { "\u001B\u001B[A", "alt+up" },
        { "\u001B\u001B[B", "alt+down" },
        { "\u001B\u001B[C", "alt+right" },
        { "\u001B\u001B[D", "alt+left" },
        { "\u001B[1;5A", "ctrl+up" },
        { "\u001B[1;5B", "ctrl+down" },
        { "\u001B[1;5C", "ctrl+right" },
        { "\u001B[1;5D", "ctrl+left" },

        // Page up / down
        { "\u001B[5~", "pageup" },
        { "\u001B[6~", "pagedown" },
        { "\u001B[5;2~", "shift+pageup" },
        { "\u001B[6;2~", "shift+pagedown" },
        { "\u001B[5;3~", "alt+pageup" },
        { "\u001B[6;3~", "alt+pagedown" },
        { "\u001B\u001B[5~", "alt+pageup" },
        { "\u001B\u001B[6~", "alt+pagedown" },
        { "\u001B[5;5~", "ctrl+pageup" },
        { "\u001B[6;5~", "ctrl+pagedown" },

        // Home / end
        { "\u001B[H", "home" },
        { "\u001B[F", "end" },
        { "\u001BOH", "home" },
        { "\u001BOF", "end" },
        { "\u001B[1~", "home" },
        { "\u001B[4~", "end" },
        { "\u001B[1;3H", "alt+home" },
        { "\u001B[1;3F", "alt+end" },
        { "\u001B\u001B[1~", "alt+home" },
        { "\u001B\u001B[4~", "alt+end" },
        { "\u001B[1;5H", "ctrl+home" },
        { "\u001B[1;5F", "ctrl+end" },

        // Insert / delete
        { "\u001B[2~", "insert" },
        { "\u001B[3~", "delete" },
        { "\u001B[2;3~", "alt+insert" },
        { "\u001B[3;3~", "alt+delete" },
        { "\u001B[2;5~", "ctrl+insert" },
        { "\u001B[3;5~", "ctrl+delete" },

        // Function keys
        { "\u001BOP", "f1" },
        { "\u001BOQ", "f2" },
        { "\u001BOR", "f3" },
        { "\u001BOS", "f4" },
        { "\u001B[11~", "f1" },
        { "\u001B[12~", "f2" },
        { "\u001B[13~", "f3" },
        { "\u001B[14~", "f4" },
        { "\u001B[15~", "f5" },
        { "\u001B[17~", "f6" },
        { "\u001B[18~", "f7" },
        { "\u001B[19~", "f8" },
        { "\u001B[20~", "f9" },
        { "\u001B[21~", "f10" },
        { "\u001B[23~", "f11" },
        { "\u001B[24~", "f12" },
        { "\u001B[1;2P", "shift+f1" },
        { "\u001B[1;2Q", "shift+f2" },
        { "\u001B[1;2R", "shift+f3" },
        { "\u001B[1;2S", "shift+f4" },
        { "\u001B[15;2~", "shift+f5" },
        { "\u001B[17;2~", "shift+f6" },
        { "\u001B[18;2~", "shift+f7" },
        { "\u001B[19;2~", "shift+f8" },
        { "\u001B[20;2~", "shift+f9" },
        { "\u001B[21;2~", "shift+f10" },
        { "\u001B[23;2~", "shift+f11" },
        { "\u001B[24;2~", "shift+f12" },
        { "\u001B[1;3P", "alt+f1" },
        { "\u001B[1;3Q", "alt+f2" },
        { "\u001B[1;3R", "alt+f3" },
        { "\u001B[1;3S", "alt+f4" },
        { "\u001B[15;3~", "alt+f5" },
        { "\u001B[17;3~", "alt+f6" },
        { "\u001B[18;3~", "alt+f7" },
        { "\u001B[19;3~", "alt+f8" },
        { "\u001B[20;3~", "alt+f9" },
        { "\u001B[21;3~", "alt+f10" },
        { "\u001B[23;3~", "alt+f11" },
        { "\u001B[24;3~", "alt+f12" },
        { "\u001B[1;5P", "ctrl+f1" },
        { "\u001B[1;5Q", "ctrl+f2" },
        { "\u001B[1;5R", "ctrl+f3" },
        { "\u001B[1;5S", "ctrl+f4" },
        { "\u001B[15;5~", "ctrl+f5" },
        { "\u001B[17;5~", "ctrl+f6" },
        { "\u001B[18;5~", "ctrl+f7" },
        { "\u001B[19;5~", "ctrl+f8" },
        { "\u001B[20;5~", "ctrl+f9" },
        { "\u001B[21;5~", "ctrl+f10" },
        { "\u001B[23;5~", "ctrl+f11" },
        { "\u001B[24;5~", "ctrl+f12" }
    };
}
