using Markdig.Parsers;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown.Comment;

/// <summary>
/// An inline comment span (not rendered at all: a leaf with nothing to draw).
/// </summary>
public sealed class CommentInline : LeafInline
{
    public string Content { get; set; } = string.Empty;
}

/// <summary>
/// Parses "%%...%%" as a <see cref="CommentInline"/>, registered via
/// <see cref="CommentExtension"/>.
/// </summary>
public sealed class CommentInlineParser : InlineParser
{
    public CommentInlineParser()
    {
        OpeningCharacters = ['%'];
    }

    public override bool Match(InlineProcessor processor, ref Markdig.Helpers.StringSlice slice)
    {
        var start = slice.Start;

        // A single '%' fails here and stays literal text.
        if (slice.PeekChar(1) != '%') // slice.CurrentChar is the '%' opening character itself
        {
            return false;
        }

        // Consume both '%' of the opener.
        slice.NextChar();
        slice.NextChar();

        var contentStart = slice.Start;
        var foundClose = false;
        while (!slice.IsEmpty)
        {
            if (slice.CurrentChar == '%' && slice.PeekChar(1) == '%')
            {
                foundClose = true;
                break;
            }
            if (slice.CurrentChar == '\n')
            {
                // A comment never crosses a line break, so a forgotten closing
                // "%%" leaves the rest of the text rendered literally.
                break;
            }
            slice.NextChar();
        }

        // An empty "%%%%" is not taken as a comment, and neither is an unclosed one. The slice is
        // rewound so the text renders as typed.
        if (!foundClose || slice.Start == contentStart)
        {
            slice.Start = start;
            return false;
        }

        var content = slice.Text.Substring(contentStart, slice.Start - contentStart).Trim();
        // These two calls step past the closing "%%" so it is not emitted as text.
        slice.NextChar();
        slice.NextChar();

        processor.Inline = new CommentInline
        {
            Content = content,
            Span = new SourceSpan(start, slice.Start - 1),
        };
        return true;
    }
}
