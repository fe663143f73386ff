/*
 * Turns parser output into timestamped OutputBuffer entries. A parsed line is stored as given and,
 * when a narrator is set, its clean text is also spoken; a prompt is stored without narration.
 */
using System;
using brimeVel.Client.Rendering;

namespace brimeVel.Client.Core;

public class OutputRouter
{
    private readonly OutputBuffer    _outputBuffer;
    private readonly AnsiParser      _ansiParser;
    public TtsNarrator?                Narrator { get; set; }

    public OutputRouter(OutputBuffer outputBuffer, AnsiParser ansiParser)
    {
        _outputBuffer = outputBuffer;
        _ansiParser   = ansiParser;
    }

    public void HandleParsedLine(ParsedLine line)
    {
        _outputBuffer.AddLine(new OutputLine
        {
            RawText   = line.RawText,
            CleanText = line.CleanText,
            Spans     = line.Spans,
            Timestamp = DateTime.Now
        });

        Narrator?.Narrate(line.CleanText);
    }

    public void HandlePrompt(string prompt)
    {
        // A prompt is only a string, so its spans and clean text are derived here with the
        // injected parser.
        _outputBuffer.AddLine(new OutputLine
        {
            RawText   = prompt,
            CleanText = AnsiParser.Strip(prompt),
            Spans     = _ansiParser.Parse(prompt),
            Timestamp = DateTime.Now
        });
    }
}
