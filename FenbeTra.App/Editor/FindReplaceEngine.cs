using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenbeTra.App.Editor;

/// <summary>
/// A single match's span within the document, by character offset and
/// length - a plain value rather than an AvalonEdit TextSegment, so it can be
/// tested without a TextDocument/TextEditor instance.
/// </summary>
public sealed record FindMatch(int Offset, int Length);

/// <summary>
/// Regex construction, search, wrapping, and replacement templating for the
/// Find/Replace panel - kept free of editor state so it is unit-testable
/// without a WPF host.
/// </summary>
public static class FindReplaceEngine
{
    public static Regex? BuildRegex(string pattern, bool matchCase, bool wholeWord, bool useRegex)
    {
        // An empty or null pattern yields null, which callers treat as zero matches rather than
        // matching every position.
        if (string.IsNullOrEmpty(pattern))
        {
            return null;
        }
        var body = useRegex ? pattern : Regex.Escape(pattern);
        if (wholeWord)
        {
            // The non-capturing group keeps the word boundaries around the whole alternation;
            // without it "a|b" would become "\ba|b\b".
            body = $@"\b(?:{body})\b";
        }
        var options = RegexOptions.None;
        if (!matchCase)
        {
            options |= RegexOptions.IgnoreCase;
        }
        try
        {
            return new Regex(body, options);
        }
        catch (ArgumentException)
        {
            // Regex mode's pattern failed to parse - null means "no valid search
            // right now" (0 matches), not an error to surface - the user may be
            // mid-typing a partial pattern.
            return null;
        }
    }

    public static IReadOnlyList<FindMatch> FindAll(string text, Regex regex) =>
        regex.Matches(text)
            .Select(m => new FindMatch(m.Index, m.Length))
            .ToList();

    /// <summary>
    /// First match starting at or after <paramref name="fromOffset"/>,
    /// wrapping to the document's first match if none exists past it -
    /// the forward (Enter) search direction.
    /// </summary>
    public static FindMatch? FindNext(string text, Regex regex, int fromOffset)
    {
        // Clamping keeps an offset past the end or below zero from throwing in Regex.Match.
        var match = regex.Match(text, Math.Clamp(fromOffset, 0, text.Length));
        if (!match.Success)
        {
            // Wrap-around: if nothing follows the offset, search again from the start; still null
            // only when the text has no match at all.
            match = regex.Match(text, 0);
        }
        return match.Success ? new FindMatch(match.Index, match.Length) : null;
    }

    /// <summary>
    /// Last match starting before <paramref name="beforeOffset"/>, wrapping to
    /// the document's last match if none exists before it - the backward
    /// (Shift+Enter) search direction.
    /// </summary>
    public static FindMatch? FindPrevious(string text, Regex regex, int beforeOffset)
    {
        Match? lastBefore = null;
        Match? lastAny = null;
        // Scans every match so the last one overall is known for wrapping; cost grows with
        // document size on each backward step.
        foreach (Match m in regex.Matches(text))
        {
            lastAny = m;
            // Strictly before, so a match starting exactly at beforeOffset (the current selection)
            // is skipped.
            if (m.Index < beforeOffset)
            {
                lastBefore = m;
            }
        }
        var chosen = lastBefore ?? lastAny;
        return chosen is null ? null : new FindMatch(chosen.Index, chosen.Length);
    }

    /// <summary>
    /// Replaces every match with <paramref name="replacement"/>, templated per
    /// Match.Result (so $1/$2 from a regex-mode capture-group pattern work) -
    /// in one pass, counting as it goes, so the caller needs no per-match count
    /// step of its own.
    /// </summary>
    public static (string Text, int Count) ReplaceAll(string text, Regex regex, string replacement)
    {
        var count = 0;
        // The count is captured by the evaluator, so it equals the number of replacements actually
        // made; zero matches returns the text unchanged with count 0.
        var result = regex.Replace(text, match =>
        {
            count++;
            return match.Result(replacement);
        });
        return (result, count);
    }
}
