using System.Collections.Generic;

namespace FenbeTra.App.Editor;

public static class ImageSizeSuggestions
{
    /// <summary>
    /// caretOffsetInSnippet and selectionLengthInSnippet select the sample number after "=", e.g. "300" in
    /// "=300x", so typing overwrites it straight away.
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new("=W", "Width in pixels - height keeps the image's own proportions, e.g. 300", "=300x", caretOffsetInSnippet: 1, selectionLengthInSnippet: 3),
        new("=WxH", "Exact width and height in pixels, e.g. 300x200", "=300x200", caretOffsetInSnippet: 1, selectionLengthInSnippet: 7),
        new("=P%", "Width as a percentage of the page's own content width, e.g. 50%", "=50%", caretOffsetInSnippet: 1, selectionLengthInSnippet: 2),
    ];
}
