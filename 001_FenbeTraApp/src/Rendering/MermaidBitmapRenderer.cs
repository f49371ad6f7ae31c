// TEMP placeholder: replaced by the `images` helper before merge.
namespace FenbeTra.App.Rendering;

public sealed class MermaidBitmapRenderer : IDisposable
{
    public MermaidBitmapRenderer(BlockImageCache cache) { }

    public event Action? DiagramReady;
    public event Action? StatusChanged;
    public string Status => throw new InvalidOperationException("TEMP");
    public void RequestRender(string source) => throw new InvalidOperationException("TEMP");
    public bool TryGetCached(string source, out byte[]? png) => throw new InvalidOperationException("TEMP");
    public bool TryGetCachedSize(string source, out double width, out double height) => throw new InvalidOperationException("TEMP");
    public bool TryGetError(string source, out string? error) => throw new InvalidOperationException("TEMP");
    public void Prewarm() => throw new InvalidOperationException("TEMP");
    public void Dispose() { DiagramReady?.Invoke(); StatusChanged?.Invoke(); }
}
