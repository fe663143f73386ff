using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using brimeVel.Client.Rendering;

namespace brimeVel.Client.Core;

public class MudOutputParser
{
    public AnsiParser AnsiParser { get; } = new();

    public event Action<ParsedLine>? OnLineParsed;
    public event Action<string>?     OnPrompt;

    // Strip MXP video-indicator suffix: ESC[Nz (and any content that follows it)
    private static readonly Regex _mxpSuffix =
        new(@"\x1b\[\d*z.*", RegexOptions.Compiled | RegexOptions.Singleline);

    // Strip MXP in-band command definition lines: <!-- ... --> or <!ELEMENT ...>
    private static readonly Regex _mxpDefs =
        new(@"<!--.*?-->|<!\w[^>]*(?:'[^']*'|""[^""]*""|[^>])*>",
            RegexOptions.Compiled | RegexOptions.Singleline);

    public void Parse(string rawLine)
    {
        // Strip MXP protocol bytes before ANSI processing
        rawLine = _mxpSuffix.Replace(rawLine, "");
        // Runs after the suffix strip, so a definition that followed an ESC[Nz marker on the same
        // line is already gone.
        rawLine = _mxpDefs.Replace(rawLine, "");
        // Trimming first means a line that was only MXP markup or whitespace falls to the empty
        // check and raises no event.
        rawLine = rawLine.Trim();

        if (rawLine.Length == 0)
            return;

        // A prompt is raised as OnPrompt only, so it is shown once.
        if (IsLikelyPrompt(rawLine))
        {
            OnPrompt?.Invoke(rawLine);
            return;
        }

        var spans     = AnsiParser.Parse(rawLine);
        var cleanText = AnsiParser.Strip(rawLine).TrimEnd();

        OnLineParsed?.Invoke(new ParsedLine
        {
            RawText   = rawLine,
            CleanText = cleanText,
            Spans     = spans,
        });
    }

    private static bool IsLikelyPrompt(string line)
    {
        if (string.IsNullOrWhiteSpace(line)) return false;
        // The line is already trimmed, so the "> " case cannot match here; only a trailing '>'
        // counts.
        return line.EndsWith(">") || line.EndsWith("> ");
    }

    public void ResetAnsiState() => AnsiParser.Reset();
}

public class ParsedLine
{
    public string RawText   { get; set; } = string.Empty;
    public string CleanText { get; set; } = string.Empty;
    public List<AnsiSpan> Spans { get; set; } = new();
}
