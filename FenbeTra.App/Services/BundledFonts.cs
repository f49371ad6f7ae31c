using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using QuestPDF.Drawing;

namespace FenbeTra.App.Services;

/// <summary>A font FenbeTra ships in Assets/Fonts, identified by the name it registers under.</summary>
public sealed record BundledFont(string Folder, string CanonicalName, string InternalName);

/// <summary>
/// Registers FenbeTra's bundled fonts with QuestPDF so exports render with the app's own fonts
/// regardless of what the destination machine has installed.
/// </summary>
public static class BundledFonts
{
    private static string FontsRoot =>
        Path.Combine(AppContext.BaseDirectory, "Assets", "Fonts");

    /// <summary>
    /// CanonicalName is the name registered with QuestPDF; InternalName is the family name inside
    /// the font files, which WPF needs, and can differ, e.g. "Latin Modern Roman 10".
    /// </summary>
    public static readonly IReadOnlyList<BundledFont> All =
    [
        new BundledFont("inter", "Inter", "Inter"),
        new BundledFont("ibm-plex-sans", "IBM Plex Sans", "IBM Plex Sans"),
        new BundledFont("ibm-plex-serif", "IBM Plex Serif", "IBM Plex Serif"),
        new BundledFont("latin-modern-roman", "Latin Modern Roman", "Latin Modern Roman 10"),
        new BundledFont("cascadia-code", "Cascadia Code", "Cascadia Code"),
        new BundledFont("courier-prime", "Courier Prime", "Courier Prime"),
    ];

    /// <summary>Registers every bundled font's .ttf/.otf files. Returns how many files were registered.</summary>
    public static int RegisterWithQuestPdf()
    {
        var registered = 0;
        foreach (var font in All)
        {
            var fontDir = Path.Combine(FontsRoot, font.Folder);
            // A missing font folder is skipped silently, so the returned count can be below the
            // number of fonts.
            if (!Directory.Exists(fontDir)) continue;

            // Every weight and style file in a folder is registered under the same canonical name.
            foreach (var file in Directory.EnumerateFiles(fontDir, "*.*"))
            {
                var ext = Path.GetExtension(file);
                if (!ext.Equals(".ttf", StringComparison.OrdinalIgnoreCase) &&
                    !ext.Equals(".otf", StringComparison.OrdinalIgnoreCase)) continue;

                // The stream is disposed after each call, so registration is expected to read the
                // font fully here.
                using var stream = File.OpenRead(file);
                FontManager.RegisterFontWithCustomName(font.CanonicalName, stream);
                registered++;
            }
        }
        return registered;
    }

    /// <summary>
    /// Builds a WPF FontFamily for a bundled font, so text can be shown in the same typeface
    /// the PDF export uses.
    /// </summary>
    public static bool TryResolveFontFamily(string canonicalName, out FontFamily? fontFamily)
    {
        // Exact, case-sensitive match against CanonicalName.
        var bundled = All.FirstOrDefault(f => f.CanonicalName == canonicalName);
        if (bundled is null)
        {
            fontFamily = null;
            return false;
        }

        // The trailing separator makes the folder the base URI; without it the last segment would
        // be treated as a file and dropped.
        var folderUri = new Uri(Path.Combine(FontsRoot, bundled.Folder) + Path.DirectorySeparatorChar);
        // "./#Name" tells WPF to look inside the folder's font files for that family name.
        fontFamily = new FontFamily(folderUri, $"./#{bundled.InternalName}");
        return true;
    }
}
