using System;
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using FenbeTra.App.Services;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Rendering;

namespace FenbeTra.App.Editor;

/// <summary>
/// Draws a faint "Start typing…" hint inside the editor's viewport while the document is completely
/// empty, and - while the "Syntax suggestions" setting is on - per-trigger hints for the supported
/// syntaxes (see SyntaxSuggestionTriggers for the exact caret context each one fires in).
/// Registered as an AvalonEdit background renderer instead of a TextBox watermark, so the text
/// scrolls with the document and disappears the moment any text exists - real placeholder behavior,
/// not a dim run of leading spaces written into the actual document.
/// </summary>
public sealed class PlaceholderRenderer : IBackgroundRenderer
{
    /// <summary>
    /// Drawn at the viewport origin only while the document has no text at all.
    /// </summary>
    private const string EmptyDocumentText = "Start typing... type / to insert a block, or # for a heading.";
    private const string EmptyMathSpanText = "Press \\ for math suggestions";
    private const string UnsizedImagePathText = "Add space + =W for size";
    private const string UnalignedImageText = "Add {.center} to center this image";
    private const string UnsizedMermaidFenceText = "Add space + scale=1.5 for size";
    private const string BareAtSignText = "Type fig:/eq:/tbl: + label to reference";
    private const string TableCaptionHintText = "Add \"Table: caption {#tbl:label}\" to reference this table";

    // Frozen once and shared across all draw calls.
    private static readonly Brush TextBrush = CreateBrush();
    
    /// <summary>
    /// Needed for the caret position, which the TextView passed to Draw does not carry.
    /// </summary>
    private readonly TextArea _textArea;
    /// <summary>
    /// Read on every draw, so toggling the setting takes effect on the next redraw without
    /// re-registering the renderer.
    /// </summary>
    private readonly Func<bool> _isSyntaxSuggestionsEnabled;

    public PlaceholderRenderer(TextArea textArea, Func<bool> isSyntaxSuggestionsEnabled)
    {
        _textArea = textArea;
        _isSyntaxSuggestionsEnabled = isSyntaxSuggestionsEnabled;
    }

    public KnownLayer Layer => KnownLayer.Background;

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        // The empty-document hint is shown even when syntax help is off.
        if (textView.Document.TextLength == 0)
        {
            DrawText(textView, drawingContext, EmptyDocumentText, new Point(0, 0));
            return;
        }

        if (!_isSyntaxSuggestionsEnabled())
        {
            return;
        }

        var document = textView.Document;
        var offset = _textArea.Caret.Offset;
        // Order matters: the first matching trigger wins, so at most one hint is drawn; an empty
        // math span outranks every other context.
        var syntaxHint = SyntaxSuggestionTriggers.IsCaretInsideEmptyMathSpan(document, offset)
            ? EmptyMathSpanText
            : SyntaxSuggestionTriggers.IsCaretRightAfterImagePathWithoutSize(document, offset)
                ? UnsizedImagePathText
                : SyntaxSuggestionTriggers.IsCaretRightAfterImageClosingParen(document, offset)
                    ? UnalignedImageText
                    : SyntaxSuggestionTriggers.IsCaretAtEndOfMermaidFenceWithoutScale(document, offset)
                        ? UnsizedMermaidFenceText
                        : SyntaxSuggestionTriggers.IsCaretRightAfterBareAtSign(document, offset)
                            ? BareAtSignText
                            : SyntaxSuggestionTriggers.IsCaretOnBlankLineAfterTable(document, offset)
                                ? TableCaptionHintText
                                : null;
        if (syntaxHint == null)
        {
            return;
        }

        // The caret rectangle is in document coordinates; shift it by the scroll offset into the
        // viewport coordinates this drawing context uses.
        var caretRect = _textArea.Caret.CalculateCaretRectangle();
        // Drawn just right of the caret, on the same line as it.
        var origin = new Point(caretRect.Right, caretRect.Top) - textView.ScrollOffset;
        DrawText(textView, drawingContext, syntaxHint, origin);
    }

    private static void DrawText(TextView textView, DrawingContext drawingContext, string text, Point origin)
    {
        var fontFamily = TextElement.GetFontFamily(textView);
        var fontSize = TextElement.GetFontSize(textView);
        // Italic and the view's own font family keep the hint visually distinct from real text
        // while matching its size.
        var typeface = new Typeface(fontFamily, FontStyles.Italic, FontWeights.Normal, FontStretches.Normal);
        var formatted = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight,
            typeface,
            fontSize > 0 ? fontSize : AppPreferences.DefaultEditorFontSize,
            TextBrush,
            VisualTreeHelper.GetDpi(textView).PixelsPerDip);
        drawingContext.DrawText(formatted, origin);
    }

    private static Brush CreateBrush()
    {
        var brush = new SolidColorBrush(Color.FromRgb(0x9A, 0x9A, 0x9A)) { Opacity = 0.85 };
        // Frozen so the one shared brush can be used across draw calls without change tracking.
        brush.Freeze();
        return brush;
    }
}
