using System;
using System.Linq;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;

namespace FenbeTra.App.Editor;

/// <summary>
/// Decides when to surface a contextual hint for one of the
/// supported syntaxes (math, a sized/aligned image, a sized Mermaid fence, references, table
/// captions), purely from the text around the caret. EditorView's TextEntered handler uses these
/// to decide WHICH syntax's completion list/hint to surface; PlaceholderRenderer just reuses the
/// same predicates to pick hint text to draw.
/// </summary>
public static class SyntaxSuggestionTriggers
{
    /// <summary>
    /// Odd count of "$" before the caret, on this line or a preceding one - i.e. the caret is
    /// inside a math span (an earlier "<c>$...$</c>" inline pair, or an open "<c>$$</c>" block).
    /// </summary>
    public static bool IsCaretInsideMathSpan(TextDocument document, int offset)
    {
        // The "$" count on the line covers inline pairs; a "$$" on the same line adds 2 and leaves
        // parity unchanged.
        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        if (textBeforeCaretOnLine.Count(c => c == '$') % 2 == 1)
        {
            return true;
        }

        // Count every preceding "$$"-only line; an odd count means a "$$" block is still open.
        var fenceCount = 0;
        // Walks every line back to the start of the document, so the cost grows with the caret's
        // line number.
        for (var previousLine = line.PreviousLine; previousLine != null; previousLine = previousLine.PreviousLine)
        {
            // Only lines that are exactly "$$" after trimming count as block fences; "$$x$$" on
            // one line does not.
            if (document.GetText(previousLine.Offset, previousLine.Length).Trim() == "$$")
            {
                fenceCount++;
            }
        }
        return fenceCount % 2 == 1;
    }

    /// <summary>
    /// True only right where typing a command name is actually useful:
    /// the caret is sitting in an EMPTY math span (nothing typed between the delimiters yet),
    /// either just after a freshly inserted inline "$$" pair or on a blank line directly
    /// below an opening "<c>$$</c>" fence (only blank lines between).
    /// </summary>
    public static bool IsCaretInsideEmptyMathSpan(TextDocument document, int offset)
    {
        if (!IsCaretInsideMathSpan(document, offset))
        {
            return false;
        }

        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        var textAfterCaretOnLine = document.GetText(offset, line.EndOffset - offset);
        // Matches an inline "$$" pair with the caret between the two "$", e.g. after /inlinemath
        // puts the caret at offset 1.
        if (textBeforeCaretOnLine.EndsWith('$') && textAfterCaretOnLine.StartsWith('$'))
        {
            return true;
        }

        // Beyond the inline case, the caret line must be entirely blank on both sides of the
        // caret.
        if (!string.IsNullOrWhiteSpace(textBeforeCaretOnLine) || !string.IsNullOrWhiteSpace(textAfterCaretOnLine))
        {
            return false;
        }

        for (var previousLine = line.PreviousLine; previousLine != null; previousLine = previousLine.PreviousLine)
        {
            var previousTrimmed = document.GetText(previousLine.Offset, previousLine.Length).Trim();
            if (previousTrimmed == "$$")
            {
                return true;
            }

            // Any non-blank line before reaching a "$$" fence means the block already has content.
            if (previousTrimmed.Length > 0)
            {
                return false;
            }
        }

        return false;
    }

    /// <summary>True when this line (text from the line start up to the caret) is an open blockquote line.</summary>
    public static bool IsCaretOnBlockquoteLine(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        return document.GetText(line.Offset, offset - line.Offset).TrimStart().StartsWith('>');
    }

    /// <summary>
    /// The just-typed character is the first non-blank one on its line, and the nearest fence line
    /// above has an info string that starts with <paramref name="language"/> (case-insensitive),
    /// so "```lang wide" counts as well as a bare "```lang".
    /// </summary>
    public static bool IsFirstCharOnLineInsideFencedBlock(TextDocument document, int offset, string language)
    {
        // "offset - 1" leaves out the character just typed, which sits right before the caret.
        var line = document.GetLineByOffset(offset);
        // Assumes offset is at least one past the line start (a character was just typed); at
        // offset == line.Offset the length would be -1.
        if (!string.IsNullOrWhiteSpace(document.GetText(line.Offset, offset - line.Offset - 1)))
        {
            return false;
        }

        for (var previousLine = line.PreviousLine; previousLine != null; previousLine = previousLine.PreviousLine)
        {
            var trimmed = document.GetText(previousLine.Offset, previousLine.Length).Trim();
            if (trimmed.StartsWith("```"))
            {
                // Only the nearest fence line above decides, whether it opens or closes a block; a
                // prefix match means "mermaidx" also counts for "mermaid".
                return trimmed.TrimStart('`').Trim().StartsWith(language, StringComparison.OrdinalIgnoreCase);
            }
        }

        return false;
    }

    /// <summary>
    /// True when the text from the line start up to the caret ends with an image path followed by
    /// one whitespace character, before the ")" - the completion point for "=W" sizing.
    /// </summary>
    public static bool IsRightAfterImagePathSpace(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        return ImagePathThenSpace.IsMatch(textBeforeCaretOnLine);
    }

    /// <summary>
    /// True when <paramref name="offset"/>'s line (text from the line start up to the caret) ends
    /// with a Markdown image's ")" and no "{" attribute block follows it yet.
    /// </summary>
    public static bool IsCaretRightAfterImageClosingParen(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        if (!ImageClosingParen.IsMatch(textBeforeCaretOnLine))
        {
            return false;
        }

        // Looks only at the first character after the caret, so " {.center}" with a leading space
        // does not suppress the hint.
        return !document.GetText(offset, line.EndOffset - offset).StartsWith('{');
    }

    /// <summary>
    /// True when <paramref name="offset"/>'s line (text from the line start up to the caret) is
    /// the Mermaid fence keyword, trailing whitespace ignored - the completion point for
    /// appending "scale=R".
    /// </summary>
    public static bool IsRightAfterMermaidFenceKeyword(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        return document.GetText(line.Offset, offset - line.Offset).TrimEnd() == "```mermaid";
    }

    /// <summary>
    /// "Next step" hint (shown inline, not as the completion window): the caret sits right after
    /// an image path whose ")" hasn't been typed yet, and no "=WxH"/"=N%" sizing follows the
    /// caret - the next authoring step after inserting an image is almost always sizing it.
    /// </summary>
    public static bool IsCaretRightAfterImagePathWithoutSize(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        if (!ImagePathNoSizeYet.IsMatch(textBeforeCaretOnLine))
        {
            return false;
        }

        // Any other character right after the caret than whitespace or ")" means the user is
        // past the step this hint is for.
        var textAfterCaretOnLine = document.GetText(offset, line.EndOffset - offset);
        // Sizing may follow the caret after optional whitespace, e.g. "pic.png| =300x" with the
        // caret at "|" gives no hint.
        return (textAfterCaretOnLine.Length is 0 || char.IsWhiteSpace(textAfterCaretOnLine[0])
                || textAfterCaretOnLine[0] == ')')
            && !AlreadySizedRightAfterCaret.IsMatch(textAfterCaretOnLine);
    }

    /// <summary>
    /// "Next step" hint: the caret is at the end of a "```mermaid" fence-opener line (trailing
    /// whitespace ignored) that has no "scale=R" sizing yet.
    /// </summary>
    public static bool IsCaretAtEndOfMermaidFenceWithoutScale(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        // Unlike IsRightAfterMermaidFenceKeyword, the caret must be at the very end of the line.
        return offset == line.EndOffset && document.GetText(line.Offset, offset - line.Offset).TrimEnd() == "```mermaid";
    }

    /// <summary>True when the caret sits right after an "@" that doesn't follow a word character or another "@".</summary>
    public static bool IsCaretRightAfterBareAtSign(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        var textBeforeCaretOnLine = document.GetText(line.Offset, offset - line.Offset);
        return BareAtSign.IsMatch(textBeforeCaretOnLine);
    }

    /// <summary>
    /// True when the caret's line is blank and the nearest non-blank line above is a table row
    /// (starts and ends with "|").
    /// </summary>
    public static bool IsCaretOnBlankLineAfterTable(TextDocument document, int offset)
    {
        var line = document.GetLineByOffset(offset);
        // Whitespace-only lines count as blank here and in the upward walk.
        if (document.GetText(line.Offset, line.Length).Trim().Length > 0)
        {
            return false;
        }

        for (var previousLine = line.PreviousLine; previousLine != null; previousLine = previousLine.PreviousLine)
        {
            var trimmed = document.GetText(previousLine.Offset, previousLine.Length).Trim();
            if (trimmed.Length != 0)
            {
                // Stops at the first non-blank line above, so a table farther up separated by a
                // paragraph does not trigger the hint.
                return trimmed.StartsWith('|') && trimmed.EndsWith('|');
            }
        }

        return false;
    }
    
    /// <summary>
    /// The path must be at least one non-space, non-")" character, followed by exactly the final
    /// whitespace character before the caret.
    /// </summary>
    private static readonly Regex ImagePathThenSpace = new(@"!\[[^\]]*\]\([^\s)]+\s$", RegexOptions.Compiled);
    private static readonly Regex ImageClosingParen = new(@"!\[[^\]]*\]\([^)]*\)$", RegexOptions.Compiled);
    private static readonly Regex ImagePathNoSizeYet = new(@"!\[[^\]]*\]\([^\s)]+$", RegexOptions.Compiled);
    // "=WxH", "=Wx" or "=N%" already typed right after the caret.
    private static readonly Regex AlreadySizedRightAfterCaret = new(@"^\s*=(?:\d+x\d*|\d+%)", RegexOptions.Compiled);
    /// <summary>
    /// The lookbehind rejects "name@" (e-mail style) and "@@" so only a standalone "@" triggers the
    /// reference hint.
    /// </summary>
    private static readonly Regex BareAtSign = new(@"(?<![\w@])@$", RegexOptions.Compiled);
}
