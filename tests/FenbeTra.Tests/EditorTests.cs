/*
 * Checks three of the editor's text helpers on small documents: list continuation when Enter is
 * pressed, the context checks that decide when a syntax suggestion opens, and the find-and-replace
 * engine. Each document is written with a ¦ at the caret. The At helper strips that mark out, so
 * every offset in the assertions counts characters of the text without it.
 */
using FenbeTra.App.Editor;
using ICSharpCode.AvalonEdit.Document;
using Xunit;

namespace FenbeTra.Tests;

public class EditorTests
{
    /// <summary>The document of <paramref name="text"/> with its "¦" taken out, and the caret offset it marked.</summary>
    private static (TextDocument Document, int Caret) At(string text) =>
        (new TextDocument(text.Replace("¦", "")), text.IndexOf('¦'));

    [Theory]
    [InlineData("- apples¦", "\n- ")]
    [InlineData("  * [x] done¦", "\n  * [ ] ")]
    public void Enter_in_a_bullet_or_task_item_continues_it_with_a_fresh_marker(string text, string inserted)
    {
        var (document, caret) = At(text);

        var edit = ListContinuation.OnEnterPressed(document, caret)!;

        // For "- apples¦" the caret is 8, nothing is removed, "\n- " is inserted and the caret
        // lands at 11. A checked task item gets an unchecked box and keeps its indentation.
        Assert.Equal((caret, 0, inserted, caret + inserted.Length), (edit.RemoveOffset, edit.RemoveLength, edit.InsertText, edit.NewCaretOffset));
        Assert.Empty(edit.Renumbers);
    }

    [Fact]
    public void Enter_in_a_numbered_item_renumbers_the_following_items_of_its_list_only()
    {
        // The caret sits at offset 6, right after "one".
        var (document, caret) = At("1. one¦\n2. two\n3. three\n   1. nested\n3. after");

        var edit = ListContinuation.OnEnterPressed(document, caret)!;

        Assert.Equal("\n2. ", edit.InsertText);
        // Offsets are in the document before the insert: 7 is the "2" of the second line and 14
        // the "3" of the third. The nested "1." and the "3. after" that follows it are left as
        // they are.
        Assert.Equal([new ListRenumberEdit(7, 1, "3"), new ListRenumberEdit(14, 1, "4")], edit.Renumbers);
    }

    [Theory]
    [InlineData("x\n- ¦")]
    [InlineData("x\n- [ ] ¦")]
    [InlineData("x\n3. ¦")]
    public void Enter_on_an_empty_item_clears_it_and_ends_the_list(string text)
    {
        var (document, caret) = At(text);

        var edit = ListContinuation.OnEnterPressed(document, caret)!;

        // The 3 covers the "x\n" and the ¦. For "x\n- [ ] ¦" (9 characters) that gives 6, which is
        // exactly "- [ ] ". The whole marker goes and nothing is inserted.
        Assert.Equal((2, text.Length - 3, "", 2), (edit.RemoveOffset, edit.RemoveLength, edit.InsertText, edit.NewCaretOffset));
        Assert.Empty(edit.Renumbers);
    }

    [Theory]
    [InlineData("plain text¦")]
    [InlineData("12345678901. more digits than a list number takes¦")]
    public void Enter_outside_a_list_item_keeps_the_default(string text)
    {
        var (document, caret) = At(text);

        // A run of 11 digits before the dot is not taken as a list marker, so the editor's own
        // Enter handling is kept.
        Assert.Null(ListContinuation.OnEnterPressed(document, caret));
    }

    [Theory]
    [InlineData("math", "a $x¦", true)]
    [InlineData("math", "$$\nx¦", true)]
    [InlineData("math", "$$\nx\n$$\n¦", false)]
    [InlineData("emptyMath", "$¦$", true)]
    [InlineData("emptyMath", "$$\n\n¦", true)]
    [InlineData("emptyMath", "$$\nx\n¦", false)]
    [InlineData("emptyMath", "$x¦$", false)]
    [InlineData("blockquote", "  > [!¦", true)]
    [InlineData("blockquote", "a > b¦", false)]
    [InlineData("chart", "```chart wide\n  x¦", true)]
    [InlineData("chart", "```chart\nx: a\n```\nd¦", false)]
    [InlineData("chart", "```chart\nx: a¦", false)]
    [InlineData("imageSpace", "![a](p.png ¦", true)]
    [InlineData("imageSpace", "![a](p.png¦", false)]
    [InlineData("imageParen", "![a](p.png)¦", true)]
    [InlineData("imageParen", "![a](p.png)¦{.center}", false)]
    [InlineData("mermaid", "```mermaid ¦", true)]
    [InlineData("mermaid", "```mermaidx ¦", false)]
    [InlineData("imageNoSize", "![a](p.png¦)", true)]
    [InlineData("imageNoSize", "![a](p.png¦ =300x)", false)]
    [InlineData("mermaidEnd", "```mermaid¦\nflowchart", true)]
    [InlineData("mermaidEnd", "```mermaid¦ ", false)]
    [InlineData("at", "see @¦", true)]
    [InlineData("at", "mail@¦", false)]
    [InlineData("tableEnd", "| a |\n  ¦", true)]
    [InlineData("tableEnd", "| a |\ntext\n\n¦", false)]
    public void Syntax_suggestion_triggers_fire_only_in_their_context(string trigger, string text, bool expected)
    {
        var (document, caret) = At(text);

        // Any trigger name not listed here, which is only tableEnd, falls to the last arm. The
        // false cases mark the edges: a closed $$ block, a fence word that merely starts with
        // mermaid, an @ right after a word, and text after the caret all keep a trigger from
        // firing.
        var fired = trigger switch
        {
            "math" => SyntaxSuggestionTriggers.IsCaretInsideMathSpan(document, caret),
            "emptyMath" => SyntaxSuggestionTriggers.IsCaretInsideEmptyMathSpan(document, caret),
            "blockquote" => SyntaxSuggestionTriggers.IsCaretOnBlockquoteLine(document, caret),
            "chart" => SyntaxSuggestionTriggers.IsFirstCharOnLineInsideFencedBlock(document, caret, "chart"),
            "imageSpace" => SyntaxSuggestionTriggers.IsRightAfterImagePathSpace(document, caret),
            "imageParen" => SyntaxSuggestionTriggers.IsCaretRightAfterImageClosingParen(document, caret),
            "mermaid" => SyntaxSuggestionTriggers.IsRightAfterMermaidFenceKeyword(document, caret),
            "imageNoSize" => SyntaxSuggestionTriggers.IsCaretRightAfterImagePathWithoutSize(document, caret),
            "mermaidEnd" => SyntaxSuggestionTriggers.IsCaretAtEndOfMermaidFenceWithoutScale(document, caret),
            "at" => SyntaxSuggestionTriggers.IsCaretRightAfterBareAtSign(document, caret),
            _ => SyntaxSuggestionTriggers.IsCaretOnBlankLineAfterTable(document, caret),
        };

        Assert.Equal(expected, fired);
    }

    [Theory]
    [InlineData("cat", false, "Cat concat cat.", new[] { 0, 11 })]
    [InlineData("cat|dog", true, "cat dogs dog", new[] { 0, 9 })]
    public void Whole_word_search_skips_matches_inside_words(string pattern, bool useRegex, string text, int[] offsets)
    {
        // "Cat concat cat." gives 0 and 11 and skips the "cat" inside "concat". In the regex case
        // "dogs" at 4 is skipped too, so the word boundary holds for each alternative and not just
        // the first.
        var regex = FindReplaceEngine.BuildRegex(pattern, matchCase: false, wholeWord: true, useRegex)!;

        Assert.Equal(offsets, FindReplaceEngine.FindAll(text, regex).Select(match => match.Offset));
    }

    [Fact]
    public void Regex_replace_all_fills_in_the_groups_and_counts()
    {
        var regex = FindReplaceEngine.BuildRegex(@"(\w+)@(\w+)", matchCase: true, wholeWord: false, useRegex: true)!;

        // "$2:$1" swaps the groups, so "jane@site" becomes "site:jane". The second value counts
        // the replacements made.
        Assert.Equal(("site:jane, web:joe", 2), FindReplaceEngine.ReplaceAll("jane@site, joe@web", regex, "$2:$1"));
    }

    [Theory]
    [InlineData("(", true)]
    [InlineData("", false)]
    public void An_invalid_or_empty_pattern_gives_no_search(string pattern, bool useRegex)
    {
        // An unparsable regex gives null instead of throwing, and so does an empty pattern.
        Assert.Null(FindReplaceEngine.BuildRegex(pattern, matchCase: false, wholeWord: false, useRegex));
    }

    [Fact]
    public void Find_next_and_previous_wrap_around_the_ends()
    {
        var regex = FindReplaceEngine.BuildRegex("ab", matchCase: false, wholeWord: false, useRegex: false)!;

        // The matches start at 0, 3 and 6. None starts at or after 7, so FindNext wraps to the
        // first.
        Assert.Equal(new FindMatch(0, 2), FindReplaceEngine.FindNext("ab ab ab", regex, 7));
        // Nothing starts before 0, so FindPrevious wraps to the last match.
        Assert.Equal(new FindMatch(6, 2), FindReplaceEngine.FindPrevious("ab ab ab", regex, 0));
        // The match at 6 itself is not counted; only a match starting before the offset is.
        Assert.Equal(new FindMatch(3, 2), FindReplaceEngine.FindPrevious("ab ab ab", regex, 6));
    }
}
