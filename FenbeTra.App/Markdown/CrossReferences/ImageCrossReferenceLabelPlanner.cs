using System.IO;
using System.Text.RegularExpressions;

namespace FenbeTra.App.Markdown.CrossReferences;

/// <summary>
/// Resolves which figure labels to assign a set of images being pasted or dropped
/// together: a single image takes exactly the typed label, or none at all when left
/// unlabeled; several images derive one label each (typed base + "-" + 1-based
/// position) or, when none is typed, a slug of the file's own name — both kept unique
/// against every figure label already present in the document.
/// </summary>
public static class ImageCrossReferenceLabelPlanner
{
    /// <summary>
    /// Existing labels are picked up anywhere "#fig:" appears in the raw text, whatever markup
    /// surrounds it.
    /// </summary>
    private static readonly Regex ExistingFigureLabel = new("#fig:([A-Za-z0-9_.\\-]+)", RegexOptions.Compiled);
    private static readonly Regex NonSlugChars = new("[^a-z0-9]+", RegexOptions.Compiled);

    /// <summary>
    /// One entry per input path, in the same order: a label string, or <c>null</c> —
    /// only ever for a single image with no label typed, i.e. the image stays
    /// unlabeled.
    /// </summary>
    public static IReadOnlyList<string?> BuildLabels(
        IReadOnlyList<string> filePaths,
        string? typedLabel,
        string documentText)
    {
        // The set fills up as labels are handed out, so images in the same batch also never share
        // a label.
        var existing = CollectExistingLabels(documentText);

        if (filePaths.Count == 1)
        {
            // A typed label may still come back with a "-N" suffix when it is already taken, while
            // a missing label stays null.
            return [typedLabel is not null ? MakeUnique(typedLabel, existing) : null];
        }

        var baseNames = typedLabel is not null
            ? Enumerable.Range(1, filePaths.Count).Select(i => $"{typedLabel}-{i}")
            : filePaths.Select(f => Slugify(Path.GetFileNameWithoutExtension(f)));

        return baseNames.Select(label => MakeUnique(label, existing)).ToList();
    }

    /// <summary>
    /// The single-image case only: resolves the final, uniqued label to insert
    /// (null when left unlabeled).
    /// </summary>
    public static string? ResolveSingleLabel(string? typedLabel, string documentText) =>
        typedLabel is not null ? MakeUnique(typedLabel, CollectExistingLabels(documentText)) : null;

    private static HashSet<string> CollectExistingLabels(string documentText)
    {
        // The comparison ignores case, so "Fig1" clashes with an existing "fig1".
        var labels = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (Match match in ExistingFigureLabel.Matches(documentText))
        {
            labels.Add(match.Groups[1].Value);
        }
        return labels;
    }

    private static string MakeUnique(string label, HashSet<string> existing)
    {
        if (existing.Add(label))
        {
            return label;
        }

        // Suffixes begin at 2, so the first label plays the part of number 1. For example, "x"
        // taken gives "x-2", then "x-3".
        var suffix = 2;
        while (!existing.Add($"{label}-{suffix}"))
        {
            suffix++;
        }
        return $"{label}-{suffix}";
    }

    private static string Slugify(string text)
    {
        // For example, "My Photo (1)" becomes "my-photo-1". A name with no ASCII letters or digits
        // falls back to "image".
        var slug = NonSlugChars.Replace(text.ToLowerInvariant(), "-").Trim('-');
        return slug.Length == 0 ? "image" : slug;
    }
}
