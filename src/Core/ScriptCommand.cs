using System.Text;

namespace brimeVel.Client.Core;

/// <summary>
/// One parsed script command. HashCommand is the lower-cased name after '#' (the digits for a
/// "#N" repeat), or null for plain text, whose Args[0] is the text as typed. Otherwise each
/// argument is a {…} group without its outer braces, or a bare word.
/// </summary>
public sealed record ScriptCommand(string? HashCommand, IReadOnlyList<string> Args, int LineNumber = 0);

/// <summary>
/// Splits script text into commands at ';' and line ends outside braces. Nothing is substituted,
/// and escapes such as "\;" are kept for the interpreter. It never throws: an unclosed brace takes
/// the rest of the text.
/// </summary>
public sealed class ScriptParser
{
    public IReadOnlyList<ScriptCommand> Parse(string script)
    {
        var commands = new List<ScriptCommand>();
        if (string.IsNullOrEmpty(script)) return commands;

        int depth = 0, start = 0, line = 1, counted = 0;
        for (int i = 0; i <= script.Length; i++)
        {
            char c = i < script.Length ? script[i] : ';';
            if (c == '\\' && i + 1 < script.Length) { i++; continue; }
            if (c == '{') depth++;
            else if (c == '}' && depth > 0) depth--;
            else if (i == script.Length || (depth == 0 && c is ';' or '\n'))
            {
                string text = script[start..i];
                int first = start + (text.Length - text.TrimStart().Length);
                for (; counted < first; counted++) if (script[counted] == '\n') line++;
                var command = ParseCommand(text, line);
                if (command is not null) commands.Add(command);
                start = i + 1;
            }
        }
        return commands;
    }

    private static ScriptCommand? ParseCommand(string text, int lineNumber)
    {
        text = text.Trim();
        if (text.Length == 0) return null;
        if (text[0] != '#') return new ScriptCommand(null, [text], lineNumber);

        int i = 1;
        while (i < text.Length && !char.IsWhiteSpace(text[i]) && text[i] != '{') i++;
        string name = text[1..i].ToLowerInvariant();

        var args = new List<string>();
        while (true)
        {
            while (i < text.Length && char.IsWhiteSpace(text[i])) i++;
            if (i >= text.Length) break;
            var arg = new StringBuilder();
            if (text[i] == '{')
            {
                int depth = 1;
                for (i++; i < text.Length; i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length) { arg.Append(c).Append(text[++i]); continue; }
                    if (c == '{') depth++;
                    else if (c == '}' && --depth == 0) { i++; break; }
                    arg.Append(c);
                }
            }
            else
            {
                int depth = 0;
                for (; i < text.Length && (depth > 0 || !char.IsWhiteSpace(text[i])); i++)
                {
                    char c = text[i];
                    if (c == '\\' && i + 1 < text.Length) { arg.Append(c).Append(text[++i]); continue; }
                    if (c == '{') depth++;
                    else if (c == '}' && depth > 0) depth--;
                    arg.Append(c);
                }
            }
            args.Add(arg.ToString());
        }
        return new ScriptCommand(name, args, lineNumber);
    }
}
