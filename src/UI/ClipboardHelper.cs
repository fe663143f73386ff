using System.Runtime.InteropServices;
using System.Windows;

namespace brimeVel.Client.UI;

/// <summary>Puts text on the clipboard; a clipboard held by another program leaves it as it was.</summary>
public static class ClipboardHelper
{
    public static void SetText(string text)
    {
        try { Clipboard.SetText(text); }
        catch (COMException) { /* the clipboard is busy */ }
    }
}
