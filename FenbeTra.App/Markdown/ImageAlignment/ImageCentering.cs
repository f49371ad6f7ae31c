using Markdig.Renderers.Html;
using Markdig.Syntax;
using Markdig.Syntax.Inlines;

namespace FenbeTra.App.Markdown.ImageAlignment;

/// <summary>
/// Detects a paragraph that directly contains an image carrying the `center` class, so renderers
/// share one definition of a centered image paragraph.
/// </summary>
public static class ImageCentering
{
    /// <summary>
    /// Only direct children of the paragraph are checked, so an image nested inside a link or
    /// emphasis does not count.
    /// </summary>
    public static bool ParagraphHasCenteredImage(ParagraphBlock paragraph)
    {
        if (paragraph.Inline is null)
        {
            return false;
        }

        foreach (Markdig.Syntax.Inlines.Inline inline in paragraph.Inline)
        {
            if (inline is LinkInline { IsImage: true } link && HasCenterClass(link))
            {
                return true;
            }
        }

        return false;
    }

    private static bool HasCenterClass(LinkInline image)
    {
        // Attributes are only present when the pipeline attaches them, for example through generic
        // attributes ({.center}). Without them this is false.
        return image.TryGetAttributes()?.Classes?.Contains("center") == true;
    }
}
