namespace FenbeTra.App.Services;

/// <summary>
/// The PDF page: paper, margins and gutter in millimetres, the header text and the footer's page
/// numbers. The defaults give A4 with plain 20 mm margins, no gutter, the title in the header and
/// "Page X of Y" in the footer.
/// </summary>
public sealed record PageSetupSettings
{
    public PaperSize PaperSize { get; init; } = PaperSize.A4;
    public double MarginTopMm { get; init; } = 20;
    public double MarginBottomMm { get; init; } = 20;
    public double MarginLeftMm { get; init; } = 20;
    public double MarginRightMm { get; init; } = 20;
    public double GutterMm { get; init; }
    public GutterSide GutterSide { get; init; } = GutterSide.Left;
    public HeaderTextMode HeaderTextMode { get; init; } = HeaderTextMode.Title;
    /// <summary>The header text when <see cref="HeaderTextMode"/> is Custom.</summary>
    public string HeaderCustomText { get; init; } = "";
    public PageNumberFormat PageNumberFormat { get; init; } = PageNumberFormat.Text;
}
