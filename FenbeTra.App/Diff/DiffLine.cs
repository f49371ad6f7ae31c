/*
 * Plain record pairing one diff line's kind with its text.
 */
namespace FenbeTra.App.Diff;

public sealed record DiffLine(DiffLineKind Kind, string Text);
