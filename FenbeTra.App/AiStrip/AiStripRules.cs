/*
 * Defines the catalog of cleanup rules that AiStripEngine applies and highlights, each tagged with
 * one of the Group display names. Most rules are a compiled Regex plus a replacement lambda, with
 * the pattern built from small helpers that turn code points into pattern text. A few rules cannot
 * be expressed as a single regex replacement, so they supply an Apply function that returns the
 * new text and a count. Each rule carries a Kind and a DefaultEnabled flag. When Clean runs All,
 * it follows list order, so earlier rules change what later ones see.
 */
using System.Text.RegularExpressions;

namespace FenbeTra.App.AiStrip;

/// <summary>
/// Kind decides which CleanResult total a rule's count feeds and which background the highlight
/// renderer uses.
/// </summary>
public enum AiStripRuleKind
{
    Removed,
    Replaced,
    Normal
}

public static class AiStripRules
{
    /// <summary>
    /// Tag characters lie above U+FFFF, so their rule matches the UTF-16 surrogate pair directly:
    /// U+E0000 encodes as DB40 DC00 and U+E007F as DB40 DC7F, giving DB40 followed by the range
    /// DC00–DC7F.
    /// </summary>
    private const string GroupInvisible = "Invisible / hidden";
    /// <summary>
    /// In this group, trimTrailing's lookahead keeps the line break itself. collapseBlanks replaces
    /// three or more breaks with two copies of the last captured break, so "a\n\n\n\nb" becomes
    /// "a\n\nb". Both run before crlf, so their patterns accept \r\n as well as \n.
    /// </summary>
    private const string GroupSpaces = "Spaces";
    /// <summary>
    /// The em-dash rule's \s* absorbs whitespace on both sides, including line breaks, so "a—b" and
    /// "a — b" both become "a - b".
    /// </summary>
    private const string GroupDashes = "Dashes and hyphens";
    private const string GroupQuotes = "Quotes and apostrophes";
    /// <summary>
    /// The emoji rule in this group uses Apply and has no Pattern, so it is counted but never
    /// highlighted.
    /// </summary>
    private const string GroupSymbols = "Special symbols";
    /// <summary>
    /// In this group, mdBold is Singleline, so it can span lines, and it keeps whichever of its two
    /// groups matched. mdHeadings needs a space or tab after the hashes, so "#tag" is left alone.
    /// mdHr also removes the rule line's trailing newline.
    /// </summary>
    private const string GroupMarkdown = "Markdown";
    /// <summary>
    /// In this group, crlf turns a lone \r into \n as well. bom uses ^ without Multiline, so it
    /// removes U+FEFF only at the very start of the string.
    /// </summary>
    private const string GroupNormalization = "Normalization";

    /// <summary>
    /// C converts a full code point; above U+FFFF the result is two UTF-16 chars.
    /// </summary>
    private static string C(int codepoint) => char.ConvertFromUtf32(codepoint);
    /// <summary>
    /// Cu casts a single UTF-16 code unit. ConvertFromUtf32 throws for surrogate values, so a lone
    /// surrogate for a hand-built pattern such as the tag-character rule has to come from here.
    /// </summary>
    private static string Cu(int codeUnit) => ((char)codeUnit).ToString();
    /// <summary>
    /// R yields "lo-hi" and only forms a range inside a character class built by Cls.
    /// </summary>
    private static string R(int lo, int hi) => C(lo) + "-" + C(hi);

    /// <summary>
    /// Cls wraps the concatenated parts in square brackets, so each part must be a single character
    /// or an R range.
    /// </summary>
    private static Regex Cls(params string[] parts) => new("[" + string.Concat(parts) + "]", RegexOptions.Compiled);
    /// <summary>
    /// One escapes the character so it matches literally even if it is a regex metacharacter.
    /// </summary>
    private static Regex One(int codepoint) => new(Regex.Escape(C(codepoint)), RegexOptions.Compiled);

    /// <summary>
    /// The ligatures rule looks up each matched character here; if a key were missing, the matched
    /// text would be kept unchanged.
    /// </summary>
    private static readonly Dictionary<string, string> LigatureMap = new()
    {
        [C(0xFB00)] = "ff", [C(0xFB01)] = "fi", [C(0xFB02)] = "fl", [C(0xFB03)] = "ffi", [C(0xFB04)] = "ffl", [C(0xFB05)] = "st", [C(0xFB06)] = "st"
    };

    /// <summary>
    /// Each character the arrows pattern can match, from U+2190 through U+2194 plus three double
    /// arrows, has an entry here.
    /// </summary>
    private static readonly Dictionary<string, string> ArrowMap = new()
    {
        [C(0x2190)] = "<-", [C(0x2191)] = "^", [C(0x2192)] = "->", [C(0x2193)] = "v", [C(0x2194)] = "<->",
        [C(0x21D0)] = "<=", [C(0x21D2)] = "=>", [C(0x21D4)] = "<=>"
    };

    /// <summary>
    /// The text is walked rune by rune, so characters above U+FFFF are tested as whole code points
    /// rather than surrogate halves. Each matching rune is dropped and counted once.
    /// </summary>
    private static (string Result, int Removed) RemoveEmoji(string text)
    {
        static bool IsEmoji(int cp)
            => (cp >= 0x1F300 && cp <= 0x1F5FF) || (cp >= 0x1F600 && cp <= 0x1F64F)
                || (cp >= 0x1F680 && cp <= 0x1F6FF) || (cp >= 0x1F900 && cp <= 0x1F9FF)
                || (cp >= 0x1FA70 && cp <= 0x1FAFF) || (cp >= 0x2600 && cp <= 0x27BF)
                || (cp >= 0x1F1E6 && cp <= 0x1F1FF) || (cp >= 0x1F3FB && cp <= 0x1F3FF);
        int removed = 0;
        // Output never grows, so the input length is a sufficient capacity.
        var sb = new System.Text.StringBuilder(text.Length);
        foreach (var rune in text.EnumerateRunes())
        {
            if (IsEmoji(rune.Value)) removed++;
            else sb.Append(rune.ToString());
        }
        return (sb.ToString(), removed);
    }

    /// <summary>
    /// Italic markers are handled in two passes, asterisks first and then underscores, and the
    /// counter adds up matches from both.
    /// </summary>
    private static (string Result, int Removed) RemoveMarkdownItalic(string text)
    {
        int removed = 0;
        // Group 1 captures the character before the opening marker, or the string start, and is
        // written back so it is not lost. The lookaheads and the [^\*] prefix stop bold markers
        // such as "**b**" from matching. The content may not contain a newline or the marker, so
        // "a *b* c" becomes "a b c".
        var asterisk = new Regex(@"(^|[^\*])\*(?!\*)([^\*\n]+?)\*(?!\*)");
        var underscore = new Regex(@"(^|[^_])_(?!_)([^_\n]+?)_(?!_)");

        string afterAsterisk = asterisk.Replace(text, m => { removed++; return m.Groups[1].Value + m.Groups[2].Value; });
        // The underscore pass works on the asterisk pass's output, not on the original text.
        string afterUnderscore = underscore.Replace(afterAsterisk, m => { removed++; return m.Groups[1].Value + m.Groups[2].Value; });

        return (afterUnderscore, removed);
    }

    /// <summary>
    /// Because Clean applies rules in sequence, this order matters. zeroWidth comes before bom and
    /// already removes every U+FEFF, so when both are enabled the bom rule finds nothing. nfc runs
    /// after the character replacements, just before the line-ending and BOM rules.
    /// </summary>
    public static readonly IReadOnlyList<AiStripRule> All = new List<AiStripRule>
    {
        // --- Invisible / hidden ---
        new() { Id = "zeroWidth", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Zero-width characters (U+200B…U+200D, U+FEFF, U+2060)", Invisible = true, Glyph = "ZW", Pattern = Cls(R(0x200B, 0x200D), C(0x2060), C(0xFEFF)) },
        new() { Id = "bidi", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Bidi/directional characters (LRM, RLM, LRE, PDF…)", Invisible = true, Glyph = "BIDI", Pattern = Cls(C(0x200E), C(0x200F), R(0x202A, 0x202E), R(0x2066, 0x2069)) },
        new() { Id = "softHyphen", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Soft hyphen (U+00AD)", Invisible = true, Glyph = "SHY", Pattern = One(0x00AD) },
        new() { Id = "varSel", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Variation selectors (U+FE00…U+FE0F)", Invisible = true, Glyph = "VS", Pattern = Cls(R(0xFE00, 0xFE0F)) },
        new() { Id = "tagChars", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Tag characters (U+E0000…U+E007F)", Invisible = true, Glyph = "TAG",
            Pattern = new Regex(Cu(0xDB40) + "[" + Cu(0xDC00) + "-" + Cu(0xDC7F) + "]", RegexOptions.Compiled) },
        new() { Id = "ctrlChars", Group = GroupInvisible, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Other control characters (except tab/LF/CR)", Invisible = true, Glyph = "CTRL", Pattern = Cls(R(0x00, 0x08), C(0x0B), C(0x0C), R(0x0E, 0x1F), C(0x7F)) },

        // --- Spaces ---
        new() { Id = "nbsp", Group = GroupSpaces, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Non-breaking space (U+00A0) → regular space", Invisible = true, Glyph = "NBSP", Pattern = One(0x00A0), Replace = _ => " " },
        new() { Id = "fancySpaces", Group = GroupSpaces, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Typographic spaces (en/em/thin/hair…) → regular space", Invisible = true, Glyph = "SP", Pattern = Cls(R(0x2000, 0x200A), C(0x202F), C(0x205F), C(0x3000)), Replace = _ => " " },
        new() { Id = "trimTrailing", Group = GroupSpaces, Kind = AiStripRuleKind.Normal, DefaultEnabled = true, Label = "Trim trailing whitespace at line ends", Pattern = new Regex(@"[ \t]+(?=\r?\n|$)", RegexOptions.Compiled), Replace = _ => "" },
        new() { Id = "collapseSpaces", Group = GroupSpaces, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Collapse multiple spaces (within a line)", Pattern = new Regex(@"[ \t]{2,}", RegexOptions.Compiled), Replace = _ => " " },
        new() { Id = "collapseBlanks", Group = GroupSpaces, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Max 1 consecutive blank line", Pattern = new Regex(@"(\r?\n){3,}", RegexOptions.Compiled), Replace = m => m.Groups[1].Value + m.Groups[1].Value },

        // --- Dashes and hyphens ---
        new() { Id = "emDash", Group = GroupDashes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Em-dash (U+2014) → \" - \" (spaced)", Pattern = new Regex(@"\s*" + Regex.Escape(C(0x2014)) + @"\s*", RegexOptions.Compiled), Replace = _ => " - " },
        new() { Id = "enDash", Group = GroupDashes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "En-dash (U+2013) → \"-\"", Pattern = One(0x2013), Replace = _ => "-" },
        new() { Id = "minus", Group = GroupDashes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Mathematical minus (U+2212) → \"-\"", Pattern = One(0x2212), Replace = _ => "-" },
        new() { Id = "hyphenBullet", Group = GroupDashes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Hyphen bullet / figure dash (U+2010-2012, U+2043) → \"-\"", Pattern = Cls(R(0x2010, 0x2012), C(0x2043)), Replace = _ => "-" },

        // --- Quotes and apostrophes ---
        new() { Id = "smartDQuote", Group = GroupQuotes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Smart double quotes (U+201C, 201D, 201E, 201F, 2033, 2036) → \"", Pattern = Cls(C(0x201C), C(0x201D), C(0x201E), C(0x201F), C(0x2033), C(0x2036)), Replace = _ => "\"" },
        new() { Id = "smartSQuote", Group = GroupQuotes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Smart single quotes / apostrophe (U+2018, 2019, 201A, 201B, 2032, 2035) → '", Pattern = Cls(C(0x2018), C(0x2019), C(0x201A), C(0x201B), C(0x2032), C(0x2035)), Replace = _ => "'" },
        new() { Id = "guillemets", Group = GroupQuotes, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Guillemets (U+00AB, 00BB, 2039, 203A) → \"", Pattern = Cls(C(0x00AB), C(0x00BB), C(0x2039), C(0x203A)), Replace = _ => "\"" },

        // --- Special symbols ---
        new() { Id = "ellipsis", Group = GroupSymbols, Kind = AiStripRuleKind.Replaced, DefaultEnabled = true, Label = "Ellipsis (U+2026) → ...", Pattern = One(0x2026), Replace = _ => "..." },
        new() { Id = "bullets", Group = GroupSymbols, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Bullets (U+2022, 2023, 25E6, 00B7) → \"-\"", Pattern = Cls(C(0x2022), C(0x2023), C(0x25E6), C(0x00B7)), Replace = _ => "-" },
        new() { Id = "multiplication", Group = GroupSymbols, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Multiplication sign (U+00D7) → \"x\"", Pattern = One(0x00D7), Replace = _ => "x" },
        new() { Id = "ligatures", Group = GroupSymbols, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Ligatures (U+FB00-FB06: fi, fl, ff…) → expand",
            Pattern = Cls(R(0xFB00, 0xFB06)), Replace = m => LigatureMap.GetValueOrDefault(m.Value, m.Value) },
        new() { Id = "arrows", Group = GroupSymbols, Kind = AiStripRuleKind.Replaced, DefaultEnabled = false, Label = "Arrows (U+2190-2194, 21D0, 21D2, 21D4) → ASCII (->, <-, <=>...)",
            Pattern = Cls(R(0x2190, 0x2194), C(0x21D0), C(0x21D2), C(0x21D4)), Replace = m => ArrowMap.GetValueOrDefault(m.Value, m.Value) },
        new() { Id = "emoji", Group = GroupSymbols, Kind = AiStripRuleKind.Removed, DefaultEnabled = false, Label = "Remove emoji",
            Apply = RemoveEmoji },

        // --- Markdown ---
        new() { Id = "mdBold", Group = GroupMarkdown, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Remove **bold** markup", Pattern = new Regex(@"\*\*(.+?)\*\*|__(.+?)__", RegexOptions.Compiled | RegexOptions.Singleline), Replace = m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value },
        new() { Id = "mdItalic", Group = GroupMarkdown, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Remove *italic* / _italic_ markup", Apply = RemoveMarkdownItalic },
        new() { Id = "mdHeadings", Group = GroupMarkdown, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Remove ## heading markers", Pattern = new Regex(@"^[ \t]*#{1,6}[ \t]+", RegexOptions.Multiline | RegexOptions.Compiled), Replace = _ => "" },
        new() { Id = "mdHr", Group = GroupMarkdown, Kind = AiStripRuleKind.Normal, DefaultEnabled = false, Label = "Remove horizontal rules (---)", Pattern = new Regex(@"^[ \t]*(?:-[ \t]*){3,}\s*$\n?|^[ \t]*(?:\*[ \t]*){3,}\s*$\n?|^[ \t]*(?:_[ \t]*){3,}\s*$\n?", RegexOptions.Multiline | RegexOptions.Compiled), Replace = _ => "" },

        // --- Normalization ---
        new() { Id = "nfc", Group = GroupNormalization, Kind = AiStripRuleKind.Normal, DefaultEnabled = true, Label = "Unicode NFC (normalize composition)",
            Apply = text =>
            {
                // Form C joins a base letter and a combining mark where a precomposed character
                // exists; for example, "e" followed by U+0301 becomes "é".
                string normalized = text.Normalize(System.Text.NormalizationForm.FormC);
                // The count is the change in length, with a minimum of 1 whenever anything
                // changed. The example above gives 2 - 1 = 1, and a change that keeps the length
                // still reports 1.
                int delta = normalized != text ? Math.Max(Math.Abs(text.Length - normalized.Length), 1) : 0;
                return (normalized, delta);
            }
        },
        new() { Id = "crlf", Group = GroupNormalization, Kind = AiStripRuleKind.Normal, DefaultEnabled = true, Label = "Normalize line endings to LF", Pattern = new Regex(@"\r\n?", RegexOptions.Compiled), Replace = _ => "\n" },
        new() { Id = "bom", Group = GroupNormalization, Kind = AiStripRuleKind.Removed, DefaultEnabled = true, Label = "Remove BOM", Pattern = new Regex(@"^" + Regex.Escape(C(0xFEFF)), RegexOptions.Compiled), Replace = _ => "" },
    };
}
