namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// Maps a cross-reference category to its URL-safe token. The token is what the inline parser recognises
/// right before a '/', so adding a category means adding its prefix here.
/// </summary>
public static class CrossReferenceCategoryExtensions
{
    /// <summary>
    /// Throws for any category without a prefix. Prefixes must stay unique, or references would
    /// resolve to the wrong category.
    /// </summary>
    public static string Prefix(this CrossReferenceCategory category) => category switch
    {
        CrossReferenceCategory.Figure => "fig",
        CrossReferenceCategory.Equation => "eq",
        CrossReferenceCategory.Table => "tbl",
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };
}
