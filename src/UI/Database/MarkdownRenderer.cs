using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace brimeVel.Client.UI.Database;

/// <summary>
/// Converts legendhub.org description strings into a WPF FlowDocument.
///
/// The API returns a mix of markdown and inline HTML:
///   **bold**           →  Bold
///   *italic*           →  Italic
///   &lt;i&gt;…&lt;/i&gt;       →  Italic (inline HTML variant)
///   &lt;b&gt;…&lt;/b&gt;       →  Bold   (inline HTML variant)
///   &lt;br&gt;            →  LineBreak
///   &lt;a href="…"&gt;…&lt;/a&gt;   →  Hyperlink (opens in browser)
///   # Heading          →  Bold Paragraph
///   \n                 →  LineBreak; blank line → new Paragraph
/// </summary>
public static class MarkdownRenderer
{
    // Matches any of these inline tokens in a single pass (order matters):
    //  1) **bold**   2) *italic*   3) [text](url)
    private static readonly Regex InlineToken = new(
        @"\*\*(.+?)\*\*|\*(.+?)\*|\[([^\]]+)\]\(([^)]+)\)",
        RegexOptions.Singleline);

    // Pre-/post-processing of the raw API string before splitting into lines:

    /// <summary>&lt;br&gt; → newline (before paragraph split).</summary>
    private static readonly Regex HtmlBr =
        new(@"<br\s*/?>",                                    RegexOptions.IgnoreCase);

    /// <summary>&lt;i&gt;…&lt;/i&gt; → *…* (feeds into the single-pass token regex).</summary>
    private static readonly Regex HtmlItalic =
        new(@"<i>(.*?)</i>",                                 RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>&lt;b&gt;…&lt;/b&gt; → **…** (feeds into the single-pass token regex).</summary>
    private static readonly Regex HtmlBold =
        new(@"<b>(.*?)</b>",                                 RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>&lt;a href="URL"&gt;…&lt;/a&gt; → [text](url) (feeds into the single-pass token regex).</summary>
    private static readonly Regex HtmlAnchor =
        new(@"<a\s[^>]*href=[""']([^""']+)[""'][^>]*>(.*?)</a>",
            RegexOptions.IgnoreCase | RegexOptions.Singleline);

    /// <summary>Catch-all: strip any remaining unknown &lt;tag&gt;.</summary>
    private static readonly Regex HtmlTag =
        new(@"<[^>]+>",                                      RegexOptions.Singleline);

    // ──────────────────────────────────────────────────────────
    // Public API
    // ──────────────────────────────────────────────────────────

    public static FlowDocument Render(
        string? text,
        Brush? foreground    = null,
        FontFamily? font     = null,
        double fontSize      = 12)
    {
        var doc = new FlowDocument
        {
            Background    = Brushes.Transparent,
            Foreground    = foreground ?? Brushes.White,
            FontFamily    = font       ?? new FontFamily("Segoe UI"),
            FontSize      = fontSize,
            PagePadding   = new Thickness(4, 0, 4, 0),
        };

        if (string.IsNullOrWhiteSpace(text))
            return doc;

        // Pre-process HTML into the markdown / plain-text the token regex understands
        var normalised = PreprocessHtml(text);

        // After preprocessing, each \n ends a line: a blank line starts a new paragraph, and a
        // non-blank line continues the current one after a LineBreak.
        var lines = normalised.Split('\n');
        Paragraph? current = null;

        foreach (var rawLine in lines)
        {
            // TrimEnd also drops a trailing \r, so CRLF text still yields blank lines where
            // expected.
            var line = rawLine.TrimEnd();

            if (string.IsNullOrEmpty(line))
            {
                current = null;          // blank line → next content starts fresh paragraph
                continue;
            }

            // Any leading # marks a heading, at any level; all the #s are removed and each heading
            // gets its own bold paragraph, one point larger.
            bool isHeading = line.StartsWith("#");
            var content   = isHeading ? line.TrimStart('#').TrimStart() : line;

            if (isHeading || current is null)
            {
                current = new Paragraph
                {
                    Margin     = isHeading
                                    ? new Thickness(0, 10, 0, 2)
                                    : new Thickness(0, 0, 0, 4),
                    FontWeight = isHeading ? FontWeights.Bold : FontWeights.Normal,
                    FontSize   = isHeading ? fontSize + 1 : fontSize,
                    Foreground = foreground ?? Brushes.White,
                };
                doc.Blocks.Add(current);

                if (isHeading)
                {
                    AddInlines(current, content, foreground);
                    // After a heading, current is reset so the next line starts a new paragraph
                    // and does not join the heading.
                    current = null;
                    continue;
                }
            }
            else
            {
                current.Inlines.Add(new LineBreak());
            }

            AddInlines(current, content, foreground);
        }

        return doc;
    }

    /// <summary>
    /// Order matters: anchors are converted before the catch-all tag strip removes them, and
    /// &lt;b&gt; is converted before &lt;i&gt; so bold and italic markers nest as written.
    /// </summary>
    private static string PreprocessHtml(string text)
    {
        // Links first: convert <a href="URL">TEXT</a> to [TEXT](URL) so the token
        // regex picks it up in AddInlines.  HTML tags inside the link text are
        // stripped so the captured link text is clean.
        text = HtmlAnchor.Replace(text, m =>
        {
            var url  = m.Groups[1].Value.Trim();
            // Tags inside the link text are removed here, since they would otherwise break the
            // [text](url) form.
            var inner = HtmlTag.Replace(m.Groups[2].Value, "").Trim();
            return $"[{inner}]({url})";
        });

        text = HtmlBr.Replace(text, "\n");
        text = HtmlBold.Replace(text, "**$1**");
        text = HtmlItalic.Replace(text, "*$1*");
        // Catch-all: remove anything else
        text = HtmlTag.Replace(text, "");
        return text;
    }

    /// <summary>
    /// Plain text between tokens is added as runs, and markers inside a token are not parsed again;
    /// for example "**a *b***" yields one bold run containing "a *b".
    /// </summary>
    private static void AddInlines(Paragraph para, string text, Brush? fg)
    {
        int pos = 0;
        foreach (Match m in InlineToken.Matches(text))
        {
            // Text before the first match, and text between matches, is kept as plain runs.
            if (m.Index > pos)
                para.Inlines.Add(Run(text[pos..m.Index], fg));

            // In the pattern, ** is tried before *, so a double asterisk is never read as an empty
            // italic.
            if (m.Groups[1].Success)          // **bold**
                para.Inlines.Add(new Bold(Run(m.Groups[1].Value, fg)));
            else if (m.Groups[2].Success)     // *italic*
                para.Inlines.Add(new Italic(Run(m.Groups[2].Value, fg)));
            else if (m.Groups[3].Success)     // [text](url)
                para.Inlines.Add(MakeLink(m.Groups[3].Value, m.Groups[4].Value, fg));

            pos = m.Index + m.Length;
        }

        // Text after the last match is added as a plain run; a line with no tokens becomes a
        // single run.
        if (pos < text.Length)
            para.Inlines.Add(Run(text[pos..], fg));
    }

    private static Run Run(string text, Brush? fg)
    {
        var r = new Run(text);
        if (fg is not null) r.Foreground = fg;
        return r;
    }

    private static Hyperlink MakeLink(string label, string url, Brush? fg)
    {
        // Make URL absolute if it is relative
        var absolute = url.StartsWith("http", StringComparison.OrdinalIgnoreCase)
            ? url
            : "https://legendhub.org" + (url.StartsWith('/') ? url : "/" + url);

        // The link label gets no foreground, so it keeps the Hyperlink's own colour.
        var link = new Hyperlink(Run(label, null))
        {
            // A malformed address leaves the link without a target rather than failing the render.
            NavigateUri = Uri.TryCreate(absolute, UriKind.Absolute, out var uri) ? uri : null,
        };
        link.RequestNavigate += (_, e) =>
        {
            // UseShellExecute is needed in .NET to open a URL in the default browser.
            Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        };
        return link;
    }
}
