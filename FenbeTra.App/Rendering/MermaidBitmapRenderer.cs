using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Windows.Interop;
using System.Windows.Threading;
using Microsoft.Web.WebView2.Core;

namespace FenbeTra.App.Rendering;

/// <summary>
/// Renders Mermaid diagrams to PNG with mermaid.js in a hidden WebView2, one queued source at a
/// time, and keeps each PNG with its logical size in the shared <see cref="BlockImageCache"/>, so
/// the exports' own instances over the same cache find what the preview rendered. A Mermaid error
/// is kept per source. A missing script or WebView2 runtime is reported through
/// <see cref="Status"/> and <see cref="TryGetError"/>, never thrown.
/// </summary>
/// <remarks>
/// The constructor and the cache look-ups touch no WPF or WebView2 type, so the exports run where
/// WPF does not (the tests); all WebView2 work lives in <see cref="WebViewSession"/>.
/// </remarks>
public sealed class MermaidBitmapRenderer : IDisposable
{
    private const string PngKind = "mermaid";
    private const string SizeKind = "mermaid-size";

    /// <summary>Canvas pixels per logical pixel, so the diagram stays crisp when the preview zooms.</summary>
    internal const double PixelScale = 2.0;

    /// <summary>The build copies this file beside the exe from node_modules (npm ci).</summary>
    internal const string ScriptFileName = "mermaid.min.js";

    private readonly BlockImageCache _cache;
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);
    private readonly Queue<string> _queue = new();
    private readonly HashSet<string> _queued = new(StringComparer.Ordinal);
    private WebViewSession? _session;
    private bool _pumping;
    private bool _disposed;

    public MermaidBitmapRenderer(BlockImageCache cache)
    {
        _cache = cache;
    }

    /// <summary>Raised on the UI thread when a queued diagram has finished, rendered or failed.</summary>
    public event Action? DiagramReady;

    /// <summary>Raised on the UI thread when <see cref="Status"/> changes.</summary>
    public event Action? StatusChanged;

    /// <summary>What the renderer is doing, for the status bar; empty before anything started.</summary>
    public string Status { get; private set; } = "";

    /// <summary>Starts WebView2 and loads mermaid.js now, so the first diagram does not wait for it.</summary>
    public void Prewarm()
    {
        if (!_disposed)
        {
            Session.Post(() =>
            {
                if (!_disposed)
                {
                    _ = Session.StartAsync(SetStatus);
                }
            });
        }
    }

    /// <summary>
    /// Queues the source for rendering unless it is cached, failed or already queued. The work
    /// runs later on the UI thread, so no event fires while the caller is still rendering.
    /// </summary>
    public void RequestRender(string source)
    {
        if (!_disposed)
        {
            Session.Post(() => Enqueue(source));
        }
    }

    public bool TryGetCached(string source, [NotNullWhen(true)] out byte[]? png)
    {
        if (_cache.TryGet(PngKind, source, out var cached))
        {
            png = cached;
            return true;
        }

        png = null;
        return false;
    }

    /// <summary>The logical (CSS pixel) size the diagram was laid out at, stored beside its PNG.</summary>
    public bool TryGetCachedSize(string source, out double width, out double height)
    {
        if (_cache.TryGet(SizeKind, source, out var size) && size.Length == 16)
        {
            width = BinaryPrimitives.ReadDoubleLittleEndian(size);
            height = BinaryPrimitives.ReadDoubleLittleEndian(size.AsSpan(8));
            return true;
        }

        width = 0;
        height = 0;
        return false;
    }

    public bool TryGetError(string source, [NotNullWhen(true)] out string? error) =>
        _errors.TryGetValue(source, out error);

    public void Dispose()
    {
        _disposed = true;
        _session?.Dispose();
        _session = null;
    }

    /// <summary>
    /// Stores a rendered diagram the way every instance reads it: the PNG under one kind and its
    /// logical size, as two little-endian doubles, under another, both keyed by the themed source.
    /// </summary>
    internal static void StoreRendered(BlockImageCache cache, string source, byte[] png, double width, double height)
    {
        var size = new byte[16];
        BinaryPrimitives.WriteDoubleLittleEndian(size, width);
        BinaryPrimitives.WriteDoubleLittleEndian(size.AsSpan(8), height);
        // The size goes in first, so a reader that finds the PNG also finds its size.
        cache.Set(SizeKind, source, size);
        cache.Set(PngKind, source, png);
    }

    private WebViewSession Session => _session ??= new WebViewSession();

    private void Enqueue(string source)
    {
        if (_disposed || TryGetCached(source, out _) || _errors.ContainsKey(source) || !_queued.Add(source))
        {
            return;
        }

        _queue.Enqueue(source);
        _ = PumpAsync();
    }

    /// <summary>Runs on the UI thread; one pump at a time renders the queue in order.</summary>
    private async Task PumpAsync()
    {
        if (_pumping)
        {
            return;
        }

        _pumping = true;
        try
        {
            while (_queue.Count > 0 && !_disposed)
            {
                var session = Session;
                var startError = await session.StartAsync(SetStatus);
                var source = _queue.Peek();
                if (startError is null)
                {
                    SetStatus("rendering diagram…");
                }

                var result = startError is null
                    ? await session.RenderAsync(source)
                    : new RenderResult(null, 0, 0, startError);

                _queue.Dequeue();
                _queued.Remove(source);
                if (_disposed)
                {
                    return;
                }

                if (result.Png is not null)
                {
                    StoreRendered(_cache, source, result.Png, result.Width, result.Height);
                }
                else
                {
                    _errors[source] = result.Error ?? "no image";
                }

                DiagramReady?.Invoke();
            }

            if (!_disposed && _session?.IsReady == true)
            {
                SetStatus("Mermaid ready");
            }
        }
        finally
        {
            _pumping = false;
        }
    }

    private void SetStatus(string status)
    {
        if (status == Status)
        {
            return;
        }

        Status = status;
        StatusChanged?.Invoke();
    }

    private sealed record RenderResult(byte[]? Png, double Width, double Height, string? Error);

    /// <summary>
    /// The hidden WebView2: a controller parented to a never-shown window, with a blank page into
    /// which mermaid.min.js is loaded. Created on the UI thread, used only from it.
    /// </summary>
    private sealed class WebViewSession : IDisposable
    {
        /// <summary>
        /// Renders one source to an SVG, draws it on a canvas at the pixel scale and posts the PNG
        /// with the SVG's own size back. Labels are SVG text, not HTML: an SVG image holding HTML
        /// (foreignObject) would taint the canvas and block the PNG.
        /// </summary>
        private const string HostPage = """
            <!DOCTYPE html>
            <html><head><meta charset="utf-8"></head>
            <body style="margin:0"><div id="out"></div>
            <script>
            let renderCount = 0;
            async function renderDiagram(source, scale) {
              const id = 'mermaid-' + (++renderCount);
              const out = document.getElementById('out');
              try {
                const { svg } = await mermaid.render(id, source);
                out.innerHTML = svg;
                const element = out.querySelector('svg');
                const box = element.viewBox.baseVal;
                const width = box && box.width > 0 ? box.width : element.getBBox().width;
                const height = box && box.height > 0 ? box.height : element.getBBox().height;
                element.setAttribute('width', width);
                element.setAttribute('height', height);
                element.style.maxWidth = '';
                const xml = new XMLSerializer().serializeToString(element);
                const image = new Image();
                image.src = 'data:image/svg+xml;charset=utf-8,' + encodeURIComponent(xml);
                await image.decode();
                const canvas = document.createElement('canvas');
                canvas.width = Math.ceil(width * scale);
                canvas.height = Math.ceil(height * scale);
                const context = canvas.getContext('2d');
                context.scale(scale, scale);
                context.drawImage(image, 0, 0, width, height);
                const png = canvas.toDataURL('image/png').split(',')[1];
                chrome.webview.postMessage({ png, width, height });
              } catch (e) {
                chrome.webview.postMessage({ error: String(e && e.message ? e.message : e) });
              } finally {
                out.innerHTML = '';
                document.getElementById('d' + id)?.remove();
                document.getElementById(id)?.remove();
              }
            }
            </script></body></html>
            """;

        private const string InitScript =
            "mermaid.initialize({ startOnLoad: false, htmlLabels: false, flowchart: { htmlLabels: false } }); typeof mermaid.render";

        private readonly Dispatcher _dispatcher =
            System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

        private Task<string?>? _start;
        private HwndSource? _window;
        private CoreWebView2Controller? _controller;
        private TaskCompletionSource<RenderResult>? _pending;

        public bool IsReady => _start is { IsCompletedSuccessfully: true, Result: null };

        public void Post(Action action) => _dispatcher.InvokeAsync(action);

        /// <summary>Starts once; the task's result is null when ready, or the reason it is not.</summary>
        public Task<string?> StartAsync(Action<string> setStatus) => _start ??= StartCoreAsync(setStatus);

        /// <summary>The script call returns at once; the result arrives as a web message.</summary>
        public async Task<RenderResult> RenderAsync(string source)
        {
            var pending = new TaskCompletionSource<RenderResult>();
            _pending = pending;
            var call = $"renderDiagram({JsonSerializer.Serialize(source)}, {PixelScale.ToString(System.Globalization.CultureInfo.InvariantCulture)})";
            try
            {
                await _controller!.CoreWebView2.ExecuteScriptAsync(call);
            }
            catch (Exception ex)
            {
                _pending = null;
                return new RenderResult(null, 0, 0, ex.Message);
            }

            return await pending.Task;
        }

        public void Dispose()
        {
            _controller?.Close();
            _controller = null;
            _window?.Dispose();
            _window = null;
            _pending?.TrySetResult(new RenderResult(null, 0, 0, "renderer closed"));
        }

        private async Task<string?> StartCoreAsync(Action<string> setStatus)
        {
            var scriptPath = Path.Combine(AppContext.BaseDirectory, ScriptFileName);
            if (!File.Exists(scriptPath))
            {
                var missing = $"Mermaid unavailable: {ScriptFileName} not found beside the app (run npm ci, then build)";
                setStatus(missing);
                return missing;
            }

            try
            {
                setStatus("starting WebView2…");
                var script = await File.ReadAllTextAsync(scriptPath);
                var userDataFolder = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "FenbeTra", "WebView2");
                var environment = await CoreWebView2Environment.CreateAsync(null, userDataFolder);

                // WindowStyle 0 leaves out WS_VISIBLE: the window exists only to parent the
                // controller and is never shown. The bounds give the page room to lay out.
                _window = new HwndSource(new HwndSourceParameters("FenbeTra Mermaid") { WindowStyle = 0, Width = 1600, Height = 1200 });
                _controller = await environment.CreateCoreWebView2ControllerAsync(_window.Handle);
                _controller.Bounds = new System.Drawing.Rectangle(0, 0, 1600, 1200);
                var core = _controller.CoreWebView2;
                core.WebMessageReceived += OnWebMessageReceived;

                var loaded = new TaskCompletionSource<bool>();
                core.NavigationCompleted += (_, e) => loaded.TrySetResult(e.IsSuccess);
                core.NavigateToString(HostPage);
                if (!await loaded.Task)
                {
                    throw new InvalidOperationException("the Mermaid host page did not load");
                }

                // The script is run into the page rather than linked from it: NavigateToString
                // takes at most 2 MB, and mermaid.min.js is larger.
                await core.ExecuteScriptAsync(script);
                if (await core.ExecuteScriptAsync(InitScript) != "\"function\"")
                {
                    throw new InvalidOperationException($"{ScriptFileName} did not define mermaid");
                }

                setStatus("Mermaid ready");
                return null;
            }
            catch (Exception ex)
            {
                var reason = ex is WebView2RuntimeNotFoundException
                    ? "Mermaid unavailable: the WebView2 runtime is not installed"
                    : "Mermaid unavailable: " + ex.Message;
                Dispose();
                setStatus(reason);
                return reason;
            }
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            var pending = _pending;
            if (pending is null)
            {
                return;
            }

            _pending = null;
            using var message = JsonDocument.Parse(e.WebMessageAsJson);
            var root = message.RootElement;
            pending.TrySetResult(root.TryGetProperty("png", out var png)
                ? new RenderResult(Convert.FromBase64String(png.GetString()!), root.GetProperty("width").GetDouble(), root.GetProperty("height").GetDouble(), null)
                : new RenderResult(null, 0, 0, root.TryGetProperty("error", out var error) ? error.GetString() : "no image"));
        }
    }
}
