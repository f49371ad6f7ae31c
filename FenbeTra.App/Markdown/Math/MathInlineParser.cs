using Markdig.Helpers;
using Markdig.Parsers;

namespace FenbeTra.App.Markdown.Math;

public sealed class MathInlineParser : InlineParser
{
    public MathInlineParser()
    {
        OpeningCharacters = ['$'];
    }

    public override bool Match(InlineProcessor processor, ref StringSlice slice)
    {
        var start = slice.Start;

        // Don't swallow the opening $$ of a math block (let MathBlockParser handle it).
        if (slice.PeekChar(1) == '$')
            return false;

        // Consume the opening $.
        slice.NextChar();

        var contentStart = slice.Start;
        bool foundClosing = false;

        // Scan until the closing $ on the same line. Markdig's inline parser processes lines
        // in order — multi-line content inside one $...$ would be very unusual, so we bail.
        while (!slice.IsEmpty)
        {
            var c = slice.CurrentChar;
            if (c == '$')
            {
                foundClosing = true;
                break;
            }
            // A line break ends the scan without a closing $, so math never spans lines.
            if (c == '\n' || c == '\r')
                break;
            slice.NextChar();
        }

        // An empty pair "$$" or an unclosed "$" is left as literal text.
        if (!foundClosing || slice.Start == contentStart)
        {
            // Rollback to the opening $ so Markdig's default parser can take over.
            slice.Start = start;
            return false;
        }

        // Content excludes both dollars: "$a+b$" gives "a+b".
        var content = slice.Text[contentStart..slice.Start];

        // Consume the closing $.
        slice.NextChar();

        processor.Inline = new MathInline
        {
            Content = content,
            Span = new Markdig.Syntax.SourceSpan(start, slice.Start - 1),
        };

        return true;
    }
}
