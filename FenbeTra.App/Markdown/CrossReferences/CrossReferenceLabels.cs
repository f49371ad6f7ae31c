namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// The display words written before a resolved cross-reference number, one per numbered block category.
/// </summary>
public readonly record struct CrossReferenceLabels(string Figure, string Equation, string Table)
{
    // The defaults used when no explicit labels are supplied.
    public static readonly CrossReferenceLabels Default = new(Figure: "Fig.", Equation: "Eq.", Table: "Table");

    /// <summary>
    /// The label for a category, falling back to Default when the supplied value is blank.
    /// </summary>
    public string For(CrossReferenceCategory category) => category switch
    {
        CrossReferenceCategory.Figure => string.IsNullOrWhiteSpace(Figure) ? Default.Figure : Figure,
        CrossReferenceCategory.Equation => string.IsNullOrWhiteSpace(Equation) ? Default.Equation : Equation,
        CrossReferenceCategory.Table => string.IsNullOrWhiteSpace(Table) ? Default.Table : Table,
        _ => throw new ArgumentOutOfRangeException(nameof(category))
    };
}
