// Stand-in for a TeX typesetter: no TeX typesetting package is served here (WpfMath is not), and a
// typesetter would outgrow every caller, so the formula's text is drawn on one line with SkiaSharp.
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;

namespace FenbeTra.App.Rendering;

/// <summary>
/// Draws a LaTeX formula as PNG bytes for the preview and the exports. This is a stand-in, not a
/// typesetter: common commands become their Unicode symbols, <c>\frac{a}{b}</c> becomes
/// <c>a/b</c>, grouping braces are dropped and the result is drawn on one line with the SkiaSharp
/// that ScottPlot already brings, so it runs wherever the charts run (the tests included).
/// </summary>
public sealed class MathBitmapRenderer
{
    /// <summary>The callers show the PNG at a third of its pixel size, so it stays crisp when zoomed.</summary>
    private const float RenderScale = 3f;

    /// <summary>Blank space around the text, as a share of the font size, so glyphs are not clipped.</summary>
    private const float PaddingEm = 0.15f;

    /// <summary>Cambria Math carries the symbols on Windows; elsewhere the family falls back to the default.</summary>
    private static readonly SKTypeface Typeface = SKTypeface.FromFamilyName("Cambria Math");

    private static readonly Dictionary<string, string> Symbols = new(StringComparer.Ordinal)
    {
        ["alpha"] = "α", ["beta"] = "β", ["gamma"] = "γ", ["delta"] = "δ", ["epsilon"] = "ε",
        ["varepsilon"] = "ε", ["zeta"] = "ζ", ["eta"] = "η", ["theta"] = "θ", ["iota"] = "ι",
        ["kappa"] = "κ", ["lambda"] = "λ", ["mu"] = "μ", ["nu"] = "ν", ["xi"] = "ξ", ["pi"] = "π",
        ["rho"] = "ρ", ["sigma"] = "σ", ["tau"] = "τ", ["upsilon"] = "υ", ["phi"] = "φ",
        ["varphi"] = "φ", ["chi"] = "χ", ["psi"] = "ψ", ["omega"] = "ω", ["Gamma"] = "Γ",
        ["Delta"] = "Δ", ["Theta"] = "Θ", ["Lambda"] = "Λ", ["Xi"] = "Ξ", ["Pi"] = "Π",
        ["Sigma"] = "Σ", ["Phi"] = "Φ", ["Psi"] = "Ψ", ["Omega"] = "Ω",
        ["cdot"] = "·", ["times"] = "×", ["div"] = "÷", ["pm"] = "±", ["mp"] = "∓",
        ["le"] = "≤", ["leq"] = "≤", ["ge"] = "≥", ["geq"] = "≥", ["ne"] = "≠", ["neq"] = "≠",
        ["approx"] = "≈", ["equiv"] = "≡", ["sim"] = "∼", ["propto"] = "∝", ["infty"] = "∞",
        ["partial"] = "∂", ["nabla"] = "∇", ["sum"] = "∑", ["prod"] = "∏", ["int"] = "∫",
        ["oint"] = "∮", ["to"] = "→", ["rightarrow"] = "→", ["leftarrow"] = "←",
        ["Rightarrow"] = "⇒", ["Leftarrow"] = "⇐", ["leftrightarrow"] = "↔", ["iff"] = "⇔",
        ["in"] = "∈", ["notin"] = "∉", ["subset"] = "⊂", ["subseteq"] = "⊆", ["cup"] = "∪",
        ["cap"] = "∩", ["forall"] = "∀", ["exists"] = "∃", ["emptyset"] = "∅", ["neg"] = "¬",
        ["land"] = "∧", ["lor"] = "∨", ["ldots"] = "…", ["cdots"] = "⋯", ["dots"] = "…",
        ["circ"] = "∘", ["degree"] = "°", ["prime"] = "′", ["hbar"] = "ħ", ["ell"] = "ℓ",
        ["langle"] = "⟨", ["rangle"] = "⟩",
        // Spacing commands and the line break become one space, as everything is on one line.
        [","] = " ", [";"] = " ", [":"] = " ", ["!"] = "", [" "] = " ", ["quad"] = " ",
        ["qquad"] = " ", ["\\"] = " ",
    };

    /// <summary>Font, size and delimiter commands only change the look, so they are dropped.</summary>
    private static readonly HashSet<string> DroppedCommands = new(StringComparer.Ordinal)
    {
        "left", "right", "big", "Big", "bigl", "bigr", "Bigl", "Bigr", "mathrm", "mathbf", "mathit",
        "mathsf", "mathtt", "mathcal", "mathbb", "boldsymbol", "text", "textrm", "textbf",
        "operatorname", "displaystyle", "textstyle", "limits",
    };

    /// <summary>Only innermost groups match, so nested fractions are rewritten from the inside out.</summary>
    private static readonly Regex Fraction = new(@"\\[dt]?frac\s*\{([^{}]*)\}\s*\{([^{}]*)\}", RegexOptions.Compiled);

    private static readonly Regex SquareRoot = new(@"\\sqrt\s*\{([^{}]*)\}", RegexOptions.Compiled);

    /// <summary>A command is a backslash with a run of letters or with one other character.</summary>
    private static readonly Regex CommandOrBrace = new(@"\\([A-Za-z]+|.)|[{}]", RegexOptions.Compiled | RegexOptions.Singleline);

    private readonly BlockImageCache _cache;

    public MathBitmapRenderer(BlockImageCache cache)
    {
        _cache = cache;
    }

    /// <summary>
    /// Returns the PNG of the formula drawn at <paramref name="fontSizePx"/> (times the render
    /// scale), or null when its braces do not balance, so the callers show the source instead.
    /// </summary>
    public byte[]? TryRender(string latex, double fontSizePx)
    {
        if (!HasBalancedBraces(latex))
        {
            return null;
        }

        // The size is part of the kind, so inline and display math of one formula are kept apart.
        var kind = "math " + fontSizePx.ToString(CultureInfo.InvariantCulture);
        return _cache.GetOrAdd(kind, latex, () => Draw(ToLineText(latex), (float)fontSizePx * RenderScale));
    }

    /// <summary>Escaped braces (<c>\{</c>, <c>\}</c>) are literal and do not count.</summary>
    private static bool HasBalancedBraces(string latex)
    {
        var depth = 0;
        for (var i = 0; i < latex.Length; i++)
        {
            switch (latex[i])
            {
                case '\\':
                    i++;
                    break;
                case '{':
                    depth++;
                    break;
                case '}':
                    if (--depth < 0)
                    {
                        return false;
                    }
                    break;
            }
        }

        return depth == 0;
    }

    private static string ToLineText(string latex)
    {
        var text = latex;
        string previous;
        do
        {
            previous = text;
            text = Fraction.Replace(text, m => Group(m.Groups[1].Value) + "/" + Group(m.Groups[2].Value));
            text = SquareRoot.Replace(text, m => "√" + Group(m.Groups[1].Value));
        }
        while (text != previous);

        text = CommandOrBrace.Replace(text, m =>
        {
            if (!m.Groups[1].Success)
            {
                return "";
            }

            var name = m.Groups[1].Value;
            if (Symbols.TryGetValue(name, out var symbol))
            {
                return symbol;
            }

            // \sin, \log and other named operators show their name; an escaped character such as
            // \{ or \% shows the character itself.
            return DroppedCommands.Contains(name) ? "" : name;
        });

        // Alignment marks and ~ are spacing in one-line text; runs of blanks collapse to one.
        var line = new StringBuilder(text.Length);
        foreach (var c in text.Replace('&', ' ').Replace('~', ' '))
        {
            if (!char.IsWhiteSpace(c) || (line.Length > 0 && line[^1] != ' '))
            {
                line.Append(char.IsWhiteSpace(c) ? ' ' : c);
            }
        }

        return line.ToString().TrimEnd();
    }

    /// <summary>A group of more than one character keeps parentheses so <c>a+b</c> over 2 reads (a+b)/2.</summary>
    private static string Group(string content) =>
        content.Trim().Length > 1 ? "(" + content.Trim() + ")" : content.Trim();

    private static byte[] Draw(string text, float textSizePx)
    {
        using var font = new SKFont(Typeface, textSizePx);
        using var paint = new SKPaint { Color = SKColors.Black, IsAntialias = true };
        font.GetFontMetrics(out var metrics);

        var padding = textSizePx * PaddingEm;
        var width = (int)Math.Ceiling(font.MeasureText(text) + 2 * padding);
        var height = (int)Math.Ceiling(metrics.Descent - metrics.Ascent + 2 * padding);

        using var surface = SKSurface.Create(new SKImageInfo(Math.Max(width, 1), Math.Max(height, 1)));
        surface.Canvas.Clear(SKColors.Transparent);
        surface.Canvas.DrawText(text, padding, padding - metrics.Ascent, SKTextAlign.Left, font, paint);

        using var image = surface.Snapshot();
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
