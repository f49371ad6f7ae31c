using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.CodeCompletion;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace FenbeTra.App.Editor;

/// <summary>
/// One entry in the slash-command completion window. On commit, the "/command" text the user typed
/// is replaced with a snippet (e.g. "# " for a heading) and the caret is placed somewhere useful
/// inside it - ready to type the heading text, or between a table's header cells.
/// </summary>
public sealed class SlashCommandCompletionData : ICompletionData
{
    private readonly string _snippet;
    private readonly int? _caretOffsetInSnippet;
    private readonly int? _selectionLengthInSnippet;
    private readonly string _content;

    public SlashCommandCompletionData(
        string command,
        string description,
        string snippet,
        int? caretOffsetInSnippet = null,
        int? selectionLengthInSnippet = null,
        IReadOnlyList<string>? aliases = null,
        string? displayText = null)
    {
        Command = command;
        // Text is what the completion window filters on, so aliases are appended as "/alias"
        // words; "/heading1" with alias "h1" gives "/heading1 /h1", matching either typed form.
        Text = aliases is { Count: > 0 }
            ? $"{command} {string.Join(" ", aliases.Select(alias => $"/{alias}"))}"
            : command;
        Description = description;
        _snippet = snippet;
        _caretOffsetInSnippet = caretOffsetInSnippet;
        _selectionLengthInSnippet = selectionLengthInSnippet;
        // Content is what the list displays; without displayText it is the bare command, so
        // aliases stay hidden but still match.
        _content = displayText ?? command;
    }

    public ImageSource? Image => null;
    public string Command { get; }
    public string Text { get; }
    public object Content => _content;
    public object Description { get; }
    public double Priority => 0;

    public void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs)
    {
        var document = textArea.Document;
        // completionSegment covers exactly what the user typed to trigger completion - for
        // slash commands that includes the leading "/" (see SlashCommands.All) - so replacing it
        // here swaps the trigger text itself for the snippet. Re-read document.TextLength fresh
        // on both clamps (not one snapshot) in case anything else touched the document between
        // completing a slash command and this line running.
        var start = Math.Clamp(completionSegment.Offset, 0, document.TextLength);
        // End is clamped to at least start, so the replace length is never negative.
        var end = Math.Clamp(completionSegment.EndOffset, start, document.TextLength);
        document.Replace(start, end - start, _snippet);

        // Without a caret offset the caret goes after the whole snippet; clamping keeps it inside
        // the document.
        var caretOffset = Math.Clamp(start + (_caretOffsetInSnippet ?? _snippet.Length), 0, document.TextLength);
        textArea.Caret.Offset = caretOffset;
        if (_selectionLengthInSnippet is int selectionLength)
        {
            // The selection end is clamped between the caret and the document end, so it never
            // reaches backward or past the text.
            var selectionEnd = Math.Clamp(caretOffset + selectionLength, caretOffset, document.TextLength);
            textArea.Selection = Selection.Create(textArea, caretOffset, selectionEnd);
        }
    }
}
