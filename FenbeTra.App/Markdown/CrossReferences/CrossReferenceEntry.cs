using Markdig.Syntax;

namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>One numbered, captioned item of a document and the block that owns it.</summary>
public sealed record CrossReferenceEntry(string Label, CrossReferenceCategory Category, int Number, Block Owner);
