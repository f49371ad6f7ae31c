namespace FenbeTra.App.Services;

/// <summary>
/// The visual look applied when rendering Markdown and exporting to PDF.
/// Every color and size is always set, so no field here is optional.
/// </summary>
public sealed record DocumentStyleProfile
{
    /// <summary>
    /// The version of the profile file format; 1 for the current one.
    /// </summary>
    public int SchemaVersion { get; init; } = 1;
    public string Name { get; init; } = "Default";
    public string Description { get; init; } = "";

    /// <summary>
    /// Every section has a non-null default, so a partly filled profile still renders.
    /// </summary>
    public DocumentStyleTypography Typography { get; init; } = new();
    public DocumentStyleHeadingSizes HeadingSizesPt { get; init; } = new();
    public DocumentStyleColors Colors { get; init; } = new();
    public DocumentStyleAdmonitions Admonitions { get; init; } = new();

    /// <summary>The Mermaid <c>theme</c> keyword ("default", "forest", "dark", "neutral").</summary>
    public string MermaidTheme { get; init; } = "default";

    /// <summary>
    /// FenbeTra's own look, matching what documents rendered before style profiles existed.
    /// </summary>
    public static readonly DocumentStyleProfile BuiltInDefault = new()
    {
        Name = "Default",
        Description = "FenbeTra's own look - matches every document rendered before style profiles existed.",
        Typography = new DocumentStyleTypography
        {
            BodyFontFamily = "Segoe UI",
            HeadingFontFamily = "Segoe UI",
            CodeFontFamily = "Consolas",
            BodyFontSizePt = 11,
        },
        HeadingSizesPt = new DocumentStyleHeadingSizes { H1 = 22, H2 = 18, H3 = 15, H4 = 13, H5 = 12, H6 = 11 },
        Colors = new DocumentStyleColors
        {
            BodyText = "#000000",
            HeadingText = "#000000",
            PageBackground = "#FFFFFF",
            Accent = "#000000",
            LinkText = "#0563C1",
            CodeText = "#000000",
            CodeBackground = "#EEEEEE",
            TableBorder = "#E0E0E0",
            TableHeaderBackground = "#FFFFFF",
            FigureBackground = "#FFFFFF",
            QuoteBorder = "#BDBDBD",
            QuoteText = "#696969",
            DividerLine = "#BDBDBD",
            CaptionText = "#757575",
        },
        Admonitions = new DocumentStyleAdmonitions
        {
            Note = new DocumentStyleAdmonitionColor { Border = "#0969DA", Background = "#E7F2FF" },
            Tip = new DocumentStyleAdmonitionColor { Border = "#1A7F37", Background = "#E6FFEC" },
            Warning = new DocumentStyleAdmonitionColor { Border = "#D29122", Background = "#FFF8E6" },
            Caution = new DocumentStyleAdmonitionColor { Border = "#CF222E", Background = "#FFEBE9" },
            Important = new DocumentStyleAdmonitionColor { Border = "#8250DF", Background = "#F3EEFF" },
        },
    };
}

/// <summary>
/// Fallback fonts and body size when a profile omits them; the same values as the built-in default.
/// </summary>
public sealed record DocumentStyleTypography
{
    public string BodyFontFamily { get; init; } = "Segoe UI";
    public string HeadingFontFamily { get; init; } = "Segoe UI";
    public string CodeFontFamily { get; init; } = "Consolas";
    public float BodyFontSizePt { get; init; } = 11f;
}
