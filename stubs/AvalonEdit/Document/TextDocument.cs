// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: the document model,
// with only the members FenbeTra calls. It does the real work on a plain string and a line table.
namespace ICSharpCode.AvalonEdit.Document;

/// <summary>A range of a document: the offset of its first character and its length.</summary>
public interface ISegment
{
    int Offset { get; }
    int Length { get; }
    int EndOffset { get; }
}

/// <summary>A plain segment, for callers that name a range by offset and length.</summary>
public sealed record TextSegment(int Offset, int Length) : ISegment
{
    public int EndOffset => Offset + Length;
}

/// <summary>One line of a <see cref="TextDocument"/>; <see cref="Length"/> leaves out the line break.</summary>
public sealed class DocumentLine : ISegment
{
    private readonly TextDocument _document;

    internal DocumentLine(TextDocument document, int lineNumber, int offset, int length)
    {
        _document = document;
        LineNumber = lineNumber;
        Offset = offset;
        Length = length;
    }

    public int LineNumber { get; }
    public int Offset { get; }
    public int Length { get; }
    public int EndOffset => Offset + Length;

    public DocumentLine? NextLine => LineNumber < _document.LineCount ? _document.GetLineByNumber(LineNumber + 1) : null;
    public DocumentLine? PreviousLine => LineNumber > 1 ? _document.GetLineByNumber(LineNumber - 1) : null;
}

/// <summary>The text of an editor, with a line table rebuilt after each change.</summary>
public sealed class TextDocument
{
    private string _text = string.Empty;
    private List<DocumentLine> _lines = [];

    public TextDocument() => Rebuild();

    public TextDocument(string text)
    {
        _text = text;
        Rebuild();
    }

    /// <summary>Raised after every change of the text.</summary>
    public event EventHandler? TextChanged;

    public string Text
    {
        get => _text;
        set
        {
            _text = value ?? string.Empty;
            Rebuild();
            TextChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public int TextLength => _text.Length;

    public int LineCount => _lines.Count;

    public string GetText(int offset, int length)
    {
        CheckRange(offset, length);
        return _text.Substring(offset, length);
    }

    public char GetCharAt(int offset) => _text[offset];

    public DocumentLine GetLineByNumber(int number)
    {
        if (number < 1 || number > _lines.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(number), number, $"Line numbers run from 1 to {_lines.Count}.");
        }

        return _lines[number - 1];
    }

    public DocumentLine GetLineByOffset(int offset)
    {
        CheckRange(offset, 0);
        // The last line whose start is at or before the offset; an offset on a line break belongs
        // to the line the break ends.
        int low = 0, high = _lines.Count - 1;
        while (low < high)
        {
            var middle = (low + high + 1) / 2;
            if (_lines[middle].Offset <= offset)
            {
                low = middle;
            }
            else
            {
                high = middle - 1;
            }
        }

        return _lines[low];
    }

    public void Replace(int offset, int length, string text)
    {
        CheckRange(offset, length);
        Text = string.Concat(_text.AsSpan(0, offset), text, _text.AsSpan(offset + length));
    }

    private void CheckRange(int offset, int length)
    {
        if (offset < 0 || length < 0 || offset + length > _text.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset), $"Range {offset}+{length} lies outside a text of {_text.Length} characters.");
        }
    }

    private void Rebuild()
    {
        var lines = new List<DocumentLine>();
        var start = 0;
        for (var i = 0; i < _text.Length; i++)
        {
            if (_text[i] is '\r' or '\n')
            {
                var delimiter = _text[i] == '\r' && i + 1 < _text.Length && _text[i + 1] == '\n' ? 2 : 1;
                lines.Add(new DocumentLine(this, lines.Count + 1, start, i - start));
                i += delimiter - 1;
                start = i + 1;
            }
        }

        lines.Add(new DocumentLine(this, lines.Count + 1, start, _text.Length - start));
        _lines = lines;
    }
}
