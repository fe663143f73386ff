using brimeVel.Client.Rendering;

/// <summary>
/// A single line of MUD output after ANSI/XTERM parsing.
/// </summary>
public class OutputLine
{
    /// <summary>Raw text as received from MUD (with all ANSI codes).</summary>
    public string RawText { get; set; } = string.Empty;
    /// <summary>Plain text with ANSI stripped (for triggers).</summary>
    public string CleanText { get; set; } = string.Empty;
    /// <summary>Parsed spans with colors/styles for rendering.</summary>
    public List<AnsiSpan> Spans { get; set; } = new();
    /// <summary>
    /// Set to local time when the object is built, unless the caller overwrites it.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
