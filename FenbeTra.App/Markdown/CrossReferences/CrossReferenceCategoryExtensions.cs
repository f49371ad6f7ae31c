namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// Maps a cross-reference category to its label prefix: ids such as "fig:x" begin with it and a ':'.
/// CrossReferenceInlineParser keeps its own prefix table, so a new category needs both.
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
