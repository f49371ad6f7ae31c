// TEMP placeholder: replaced by the `images` helper before merge.
namespace FenbeTra.App.Rendering;

public sealed class MathBitmapRenderer
{
    public MathBitmapRenderer(BlockImageCache cache) { }

    public byte[]? TryRender(string latex, double fontSizePx) => throw new InvalidOperationException("TEMP");
}
