using System.Collections.Generic;

namespace FenbeTra.App.Editor;

/// <summary>
/// Completion for centring an image independently of its resize (see
/// ImageSizeSuggestions) - "{.center}" after the image's own ")" signals
/// "render me horizontally centred". Kept apart from ImageSizeSuggestions
/// because centring is independent of the size - an image can be either,
/// both, or neither.
/// </summary>
public static class ImageCenterSuggestions
{
    /// <summary>
    /// Offered separately from the size list, so "{.center}" can be added whether or not a size is
    /// present.
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        new("{.center}", "Center this image on the page", "{.center}"),
    ];
}
