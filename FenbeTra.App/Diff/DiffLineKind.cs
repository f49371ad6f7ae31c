/*
 * Lists the three states a compared line can be in.
 */
namespace FenbeTra.App.Diff;

public enum DiffLineKind { Unchanged, Added, Removed }
