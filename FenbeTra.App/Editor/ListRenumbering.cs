using System.Collections.Generic;
using System.Text.RegularExpressions;
using ICSharpCode.AvalonEdit.Document;

namespace FenbeTra.App.Editor;

public sealed record ListRenumberEdit(int Offset, int Length, string NewText);

/// <summary>
/// The edit an Enter keystroke inside a list item should make instead of
/// AvalonEdit's own default newline/auto-indent (which would copy the current
/// marker verbatim - e.g. "- [x] " verbatim rather than a fresh "- [ ] "). All
/// offsets are document offsets.
/// </summary>
public sealed record ListContinuationEdit(
    int RemoveOffset,
    int RemoveLength,
    string InsertText,
    int NewCaretOffset,
    IReadOnlyList<ListRenumberEdit> Renumbers);

/// <summary>
/// Editor-side list continuation: when Enter is pressed inside a task, bullet,
/// or numbered list item, produces the text edit that pre-fills the next line
/// with a fresh marker (reset unchecked box for tasks, blank for empty bullets)
/// and - for numbered lists - auto-renumbers any subsequent items after the
/// insertion. Works on document offsets only, no editor control or caret state.
/// </summary>
public static class ListContinuation
{
    /// <summary>
    /// Tried before BulletItem, because BulletItem would also match "- [x] text" and keep the
    /// checkbox as content.
    /// </summary>
    private static readonly Regex TaskItem = new(
        @"^(?<indent>[ \t]*)(?<bullet>[-*+])\s+\[[ xX]\]\s*(?<content>.*)$",
        RegexOptions.Compiled);

    private static readonly Regex BulletItem = new(
        @"^(?<indent>[ \t]*)(?<bullet>[-*+])\s+(?<content>.*)$",
        RegexOptions.Compiled);

    /// <summary>
    /// At most nine digits, as CommonMark allows, so int.Parse below always fits.
    /// </summary>
    private static readonly Regex OrderedItem = new(
        @"^(?<indent>[ \t]*)(?<number>\d{1,9})(?<delimiter>[.)])\s+(?<content>.*)$",
        RegexOptions.Compiled);

    public static ListContinuationEdit? OnEnterPressed(TextDocument document, int caretOffset)
    {
        var line = document.GetLineByOffset(caretOffset);
        var lineText = document.GetText(line.Offset, line.Length);

        var taskMatch = TaskItem.Match(lineText);
        if (taskMatch.Success)
        {
            // The check state is never copied; a new task item always starts unchecked.
            var freshMarker = taskMatch.Groups["bullet"].Value + " [ ] ";
            return BuildEdit(line, caretOffset, taskMatch, freshMarker, []);
        }

        var bulletMatch = BulletItem.Match(lineText);
        if (bulletMatch.Success)
        {
            var freshMarker = bulletMatch.Groups["bullet"].Value + " ";
            return BuildEdit(line, caretOffset, bulletMatch, freshMarker, []);
        }

        var orderedMatch = OrderedItem.Match(lineText);
        if (orderedMatch.Success)
        {
            var indent = orderedMatch.Groups["indent"].Value;
            var delimiter = orderedMatch.Groups["delimiter"].Value;
            // Next number is current plus one, e.g. "3. foo" continues as "4. ".
            var insertedNumber = int.Parse(orderedMatch.Groups["number"].Value) + 1;
            var freshMarker = $"{insertedNumber}{delimiter} ";

            IReadOnlyList<ListRenumberEdit> renumbers = string.IsNullOrWhiteSpace(orderedMatch.Groups["content"].Value)
                // Empty-item exit: no successor gets inserted at all, so there is nothing for renumbering to chase.
                ? []
                // Non-empty continuation: the fresh item's own number is inserted where the split happened, so the
                // following items at the same indent must be shifted to account for it.
                : ComputeRenumbers(document, line, indent, insertedNumber);

            return BuildEdit(line, caretOffset, orderedMatch, freshMarker, renumbers);
        }

        // Null means the line is not a list item and Enter should keep its default behaviour.
        return null;
    }

    /// <summary>
    /// Shared shape of all list-item branches above: an empty-content match
    /// means exit (remove the whole current marker, no insertion at all); a
    /// non-empty match means continue (split at caretOffset, indent carried to
    /// the fresh line so nested items stay nested).
    /// </summary>
    private static ListContinuationEdit BuildEdit(
        DocumentLine line,
        int caretOffset,
        Match match,
        string freshMarker,
        IReadOnlyList<ListRenumberEdit> renumbers)
    {
        var indent = match.Groups["indent"].Value;

        if (string.IsNullOrWhiteSpace(match.Groups["content"].Value))
        {
            // Empty item: the whole line text is cleared and no newline is inserted, so pressing
            // Enter on a bare marker leaves the list.
            return new ListContinuationEdit(line.Offset, line.Length, "", line.Offset, []);
        }

        var insertText = "\n" + indent + freshMarker;
        // Inserts at the caret, so text after the caret moves to the new item; the caret ends
        // after the new marker.
        return new ListContinuationEdit(caretOffset, 0, insertText, caretOffset + insertText.Length, renumbers);
    }

    private static IReadOnlyList<ListRenumberEdit> ComputeRenumbers(
        TextDocument document,
        DocumentLine line,
        string indent,
        int insertedNumber)
    {
        var renumbers = new List<ListRenumberEdit>();
        // Starts at the inserted number and increments per following item, e.g. inserting 4 after
        // "3." makes an old "4." become 5.
        var expected = insertedNumber;

        for (var next = line.NextLine; next is not null; next = next.NextLine)
        {
            var text = document.GetText(next.Offset, next.Length);
            var match = OrderedItem.Match(text);
            // Stops at the first non-ordered line or a different indent, so nested or separate
            // lists are not renumbered, and neither is anything after a blank line.
            if (!match.Success || match.Groups["indent"].Value != indent)
            {
                break;
            }

            expected++;
            var numberGroup = match.Groups["number"];
            // Only numbers that differ are edited; offsets refer to the document before the
            // insertion, so callers must apply them with that in mind.
            if (int.Parse(numberGroup.Value) != expected)
            {
                renumbers.Add(new ListRenumberEdit(next.Offset + numberGroup.Index, numberGroup.Length, expected.ToString()));
            }
        }

        return renumbers;
    }
}
