/*
 * Builds the fixed list of math-mode completion entries shown after a backslash inside a math
 * span. Three small factories turn a command and its description into a completion entry whose
 * snippet and caret position depend on how many braced arguments the command takes. A few entries
 * need a caret spot that the factories cannot express, so they call the entry constructor directly
 * with a hand-counted offset. The list is built once into a static property and shared by every
 * caller. When an entry is committed, its snippet replaces the typed trigger text and the caret is
 * set from the stored offset.
 */
using System.Collections.Generic;

namespace FenbeTra.App.Editor;

/// <summary>
/// The LaTeX/MathJax command inventory offered after typing "\" inside a math span. The completion
/// list can only insert plain text (AvalonEdit has no inline widgets), so commands with an argument
/// insert with an "{}" placeholder and the caret lands inside the braces; symbol-only commands
/// insert with a trailing space.
/// </summary>
public static class MathCommandSuggestions
{
    /// <summary>
    /// The caret offset is the command length plus one, which lands just past the opening brace.
    /// For example, "\sqrt" is five characters, so its snippet "\sqrt{}" puts the caret at offset
    /// 6, between the braces.
    /// </summary>
    private static SlashCommandCompletionData OneArg(string command, string description) =>
        new(command, description, command + "{}", caretOffsetInSnippet: command.Length + 1);

    /// <summary>
    /// Like OneArg, but the snippet has two brace pairs, and the caret goes only into the first.
    /// For "\frac" that gives "\frac{}{}" with the caret at offset 6.
    /// </summary>
    private static SlashCommandCompletionData TwoArg(string command, string description) =>
        new(command, description, command + "{}{}", caretOffsetInSnippet: command.Length + 1);

    /// <summary>
    /// No caret offset is passed, so on commit the caret falls back to the end of the snippet,
    /// after the trailing space.
    /// </summary>
    private static SlashCommandCompletionData Symbol(string command, string description) =>
        new(command, description, command + " ");

    /// <summary>
    /// The hand-built entries count their offsets from the snippet start. "\sqrt[]{}" uses 6, which
    /// is inside the square brackets. "\left(\right)" uses 6, just after "\left(". The curly-brace
    /// entry's command text is "\left{", but its snippet inserts the escaped "\left\{\right\}", so
    /// its offset is 7, just after "\left\{".
    /// </summary>
    public static IReadOnlyList<SlashCommandCompletionData> All { get; } =
    [
        TwoArg("\\frac", "Fraction"),
        OneArg("\\sqrt", "Square root"),
        new("\\sqrt[]", "Root with a custom index (e.g. cube root)", "\\sqrt[]{}", caretOffsetInSnippet: 6),
        Symbol("\\sum", "Summation"),
        Symbol("\\prod", "Product"),
        Symbol("\\int", "Integral"),
        Symbol("\\oint", "Contour/closed integral"),
        Symbol("\\lim", "Limit"),
        Symbol("\\in", "Element of"),
        Symbol("\\subset", "Proper subset"),
        Symbol("\\subseteq", "Subset or equal"),
        Symbol("\\cup", "Union"),
        Symbol("\\cap", "Intersection"),
        Symbol("\\emptyset", "Empty set"),
        Symbol("\\forall", "For all"),
        Symbol("\\exists", "There exists"),
        Symbol("\\neg", "Logical NOT"),
        Symbol("\\land", "Logical AND (\\wedge also works)"),
        Symbol("\\lor", "Logical OR (\\vee also works)"),
        Symbol("\\rightarrow", "Right arrow"),
        Symbol("\\leftarrow", "Left arrow"),
        Symbol("\\leftrightarrow", "Left-right arrow"),
        Symbol("\\Rightarrow", "Implies"),
        Symbol("\\Leftarrow", "Implied by"),
        Symbol("\\Leftrightarrow", "If and only if"),
        Symbol("\\infty", "Infinity"),
        Symbol("\\partial", "Partial derivative"),
        Symbol("\\nabla", "Nabla/gradient"),
        Symbol("\\pm", "Plus-minus"),
        Symbol("\\cdot", "Multiplication dot"),
        Symbol("\\times", "Multiplication cross"),
        Symbol("\\hbar", "Reduced Planck constant"),
        Symbol("\\neq", "Not equal"),
        Symbol("\\leq", "Less than or equal"),
        Symbol("\\geq", "Greater than or equal"),
        Symbol("\\approx", "Approximately equal"),
        OneArg("\\text", "Plain text inside a formula"),
        OneArg("\\mathrm", "Upright (non-italic) text"),
        OneArg("\\mathcal", "Calligraphic letters"),
        new("\\left(", "Auto-sizing parentheses", "\\left(\\right)", caretOffsetInSnippet: 6),
        new("\\left[", "Auto-sizing square brackets", "\\left[\\right]", caretOffsetInSnippet: 6),
        new(@"\left{", "Auto-sizing curly braces", @"\left\{\right\}", caretOffsetInSnippet: 7),
        new(@"\left|", "Auto-sizing vertical bars", @"\left|\right|", caretOffsetInSnippet: 6),
        OneArg("\\hat", "Hat accent"),
        OneArg("\\bar", "Bar accent"),
        OneArg("\\dot", "Dot accent"),
        OneArg("\\vec", "Vector arrow accent"),
        OneArg("\\tilde", "Tilde accent"),
        TwoArg("\\binom", "Binomial coefficient"),
        Symbol("\\alpha", "Greek alpha"),
        Symbol("\\beta", "Greek beta"),
        Symbol("\\gamma", "Greek gamma"),
        Symbol("\\delta", "Greek delta"),
        Symbol("\\epsilon", "Greek epsilon"),
        Symbol("\\zeta", "Greek zeta"),
        Symbol("\\eta", "Greek eta"),
        Symbol("\\theta", "Greek theta"),
        Symbol("\\iota", "Greek iota"),
        Symbol("\\kappa", "Greek kappa"),
        Symbol("\\lambda", "Greek lambda"),
        Symbol("\\mu", "Greek mu"),
        Symbol("\\nu", "Greek nu"),
        Symbol("\\xi", "Greek xi"),
        Symbol("\\pi", "Greek pi"),
        Symbol("\\rho", "Greek rho"),
        Symbol("\\sigma", "Greek sigma"),
        Symbol("\\tau", "Greek tau"),
        Symbol("\\upsilon", "Greek upsilon"),
        Symbol("\\phi", "Greek phi"),
        Symbol("\\chi", "Greek chi"),
        Symbol("\\psi", "Greek psi"),
        Symbol("\\omega", "Greek omega"),
        Symbol("\\Gamma", "Greek capital gamma"),
        Symbol("\\Delta", "Greek capital delta"),
        Symbol("\\Theta", "Greek capital theta"),
        Symbol("\\Lambda", "Greek capital lambda"),
        Symbol("\\Xi", "Greek capital xi"),
        Symbol("\\Pi", "Greek capital pi"),
        Symbol("\\Sigma", "Greek capital sigma"),
        Symbol("\\Upsilon", "Greek capital upsilon"),
        Symbol("\\Phi", "Greek capital phi"),
        Symbol("\\Psi", "Greek capital psi"),
        Symbol("\\Omega", "Greek capital omega"),
    ];
}
