/*
 * Checks that MudOutputParser, OutputRouter and OutputBuffer, wired together, turn ANSI-coloured
 * text into styled spans and turn a prompt into a single buffer line.
 */
using brimeVel.Client.Core;
using brimeVel.Client.Rendering;

namespace brimeVel.Client.Tests;

public class OutputParsingTests
{
    [Fact]
    public void ColouredLineBecomesSpansAndAPromptIsShownOnce()
    {
        // Wired as SessionManager wires them: parsed lines and prompts both reach the buffer.
        var parser = new MudOutputParser();
        var buffer = new OutputBuffer();
        var router = new OutputRouter(buffer, parser.AnsiParser);
        var prompts = new List<string>();
        parser.OnLineParsed += router.HandleParsedLine;
        parser.OnPrompt += router.HandlePrompt;
        parser.OnPrompt += prompts.Add;

        // 38;5;196 is an entry of the 256-colour table and comes out as pure red, while
        // 38;2;10;20;30 gives that RGB value directly.
        parser.Parse("\x1b[1;32mGreen\x1b[0m plain \x1b[38;5;196mred\x1b[38;2;10;20;30mrgb");
        parser.Parse("\x1b[0m<100hp 50mv>");

        var lines = buffer.GetAllLines();
        Assert.Equal(2, lines.Count);
        var spans = lines[0].Spans;
        Assert.Equal(["Green", " plain ", "red", "rgb"], spans.Select(s => s.Text));
        Assert.True(spans[0].Bold);
        Assert.Equal(ConsoleColor.DarkGreen, spans[0].Foreground);
        Assert.False(spans[1].Bold);
        Assert.Null(spans[1].Foreground);
        Assert.Equal(((byte)255, (byte)0, (byte)0), spans[2].ForegroundRgb);
        Assert.Equal(((byte)10, (byte)20, (byte)30), spans[3].ForegroundRgb);
        Assert.Equal("Green plain redrgb", lines[0].CleanText);
        // The prompt event keeps the raw escape, while the buffer line holds only its text.
        Assert.Equal(["\x1b[0m<100hp 50mv>"], prompts);
        Assert.Equal("<100hp 50mv>", string.Concat(lines[1].Spans.Select(s => s.Text)));
    }
}
