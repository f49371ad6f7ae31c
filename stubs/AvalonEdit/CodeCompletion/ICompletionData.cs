// Stand-in for AvalonEdit (ICSharpCode.AvalonEdit), which is not served here: one entry of a
// completion list, as FenbeTra's completion data implements it.
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;

namespace ICSharpCode.AvalonEdit.CodeCompletion;

public interface ICompletionData
{
    ImageSource? Image { get; }
    string Text { get; }
    object Content { get; }
    object Description { get; }
    double Priority { get; }

    void Complete(TextArea textArea, ISegment completionSegment, EventArgs insertionRequestEventArgs);
}
