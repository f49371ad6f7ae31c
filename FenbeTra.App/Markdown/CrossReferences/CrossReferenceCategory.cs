/*
 * Three categories of item that a cross-reference can point to.
 */
namespace FenbeTra.App.Markdown.CrossReferences;

public enum CrossReferenceCategory { Figure, Equation, Table }
