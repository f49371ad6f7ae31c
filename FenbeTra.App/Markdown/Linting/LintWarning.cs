/*
 * Carries one lint message together with the line it concerns.
 */
namespace FenbeTra.App.Markdown.Linting;

public sealed record LintWarning(int LineNumber, string Message);
