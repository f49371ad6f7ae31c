using System;
using System.Collections.Generic;
using System.Linq;
using ColorCode;
using ColorCode.Common;
using ColorCode.Compilation;
using ColorCode.Parsing;
using ColorCode.Styling;

namespace FenbeTra.App.Markdown.SyntaxHighlighting;

/// <summary>
/// Tokenizes a code block with ColorCode. Emitting the token stream — instead of going
/// through ColorCode's HTML formatter — lets renderers paint the highlighted runs themselves.
/// </summary>
public static class CodeTokenizer
{
    /// <summary>
    /// Common aliases mapped to the ColorCode language ids.
    /// </summary>
    private static readonly Dictionary<string, string> LanguageAliases = new(StringComparer.OrdinalIgnoreCase)
    {
        ["cs"] = "csharp", ["c#"] = "csharp",
        ["js"] = "javascript",
        ["ts"] = "typescript",
        ["py"] = "python",
        ["ps1"] = "powershell", ["ps"] = "powershell", ["sh"] = "powershell", ["bash"] = "powershell",
        ["yml"] = "markdown",
        ["c++"] = "cpp",
        ["vb"] = "vbnet",
        ["fs"] = "fsharp",
    };

    /// <summary>
    /// One shared parser with its own empty compile cache and repository; every formatter instance
    /// uses it.
    /// </summary>
    private static readonly LanguageParser SharedParser = new(
        new LanguageCompiler(new Dictionary<string, CompiledLanguage>(), new System.Threading.ReaderWriterLockSlim()),
        new LanguageRepository(new Dictionary<string, ILanguage>()));

    /// <summary>
    /// Tokenizes <paramref name="code"/> as <paramref name="languageId"/>, or returns null
    /// when the language is unknown — callers keep their plain, unhighlighted rendering.
    /// </summary>
    public static IReadOnlyList<CodeToken>? Tokenize(string code, string? languageId)
    {
        if (string.IsNullOrWhiteSpace(languageId))
            return null;

        // Aliases are matched after trimming; unknown ids pass through to ColorCode unchanged.
        var id = LanguageAliases.TryGetValue(languageId.Trim(), out var alias) ? alias : languageId.Trim();
        var language = Languages.FindById(id);
        if (language is null)
            return null;

        // Styles come from the light palette only.
        var formatter = new TokenCollectingFormatter(StyleDictionary.DefaultLight);
        return formatter.Colorize(code, language);
    }

    /// <summary>
    /// Overrides the Write overload that hands over parsed, scoped chunks of the source
    /// verbatim, and records each scope's slice of a chunk with the style of that scope.
    /// </summary>
    private sealed class TokenCollectingFormatter : CodeColorizerBase
    {
        private readonly List<CodeToken> _tokens = new();

        public TokenCollectingFormatter(StyleDictionary styles) : base(styles, SharedParser) { }

        public List<CodeToken> Colorize(string sourceCode, ILanguage language)
        {
            // The list is cleared and returned by reference, so a second call on the same
            // formatter would reuse the returned list.
            _tokens.Clear();
            languageParser.Parse(sourceCode, language, Write);
            return _tokens;
        }

        protected override void Write(string parsedSourceCode, IList<Scope> scopes)
        {
            // Each scope colours only its own Index..Length slice of the chunk; the text between
            // scopes is a plain segment.
            var offset = 0;
            foreach (var scope in scopes.OrderBy(s => s.Index))
                offset = WriteScope(parsedSourceCode, scope, offset, null, false, false);
            AddRun(parsedSourceCode, offset, parsedSourceCode.Length, null, false, false);
        }

        /// <summary>
        /// Writes the text from <paramref name="offset"/> to the end of the scope and returns that
        /// end. Scopes nest: a styled child replaces bold and italic, but keeps its parent's
        /// foreground when it has none.
        /// </summary>
        private int WriteScope(string code, Scope scope, int offset, string? foreground, bool bold, bool italic)
        {
            AddRun(code, offset, scope.Index, foreground, bold, italic);
            if (Styles.Contains(scope.Name))
            {
                var style = Styles[scope.Name];
                if (style.Foreground is not null)
                    foreground = style.Foreground;
                bold = style.Bold;
                italic = style.Italic;
            }

            var position = scope.Index;
            foreach (var child in scope.Children.OrderBy(c => c.Index))
                position = WriteScope(code, child, position, foreground, bold, italic);
            AddRun(code, position, scope.Index + scope.Length, foreground, bold, italic);
            return scope.Index + scope.Length;
        }

        private void AddRun(string code, int start, int end, string? foreground, bool bold, bool italic)
        {
            if (end > start)
                _tokens.Add(new CodeToken(code[start..end], foreground, bold, italic));
        }
    }
}

/// <summary>
/// One run of text inside a highlighted code block.
/// </summary>
/// <param name="Text">The source text of the run.</param>
/// <param name="ForegroundHex">
/// The style's foreground colour, or null for a plain segment with no colour of its own.
/// </param>
public readonly record struct CodeToken(string Text, string? ForegroundHex, bool Bold, bool Italic);
