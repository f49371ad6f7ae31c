/*
 * Shows a QuestPDF document as rendered page bitmaps in a scrollable, zoomable panel, and lets the
 * user save it as a PDF or print it. After construction the caller must await LoadAsync, which
 * renders the pages on a worker thread and then adds one bordered image per page on the calling
 * thread. Printing reuses those stored bitmaps, while saving renders the document again. Every
 * zoom change goes through SetZoom, and a Ctrl+wheel burst keeps the scroll position at the same
 * relative place once layout catches up.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using FenbeTra.App.Services;
using Microsoft.Win32;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using Wpf.Ui.Controls;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;

namespace FenbeTra.App;

public partial class ReportPreviewWindow : FluentWindow
{
    /// <summary>
    /// Zoom stays between 50% and 250%, and each button press or wheel tick moves it by 10
    /// percentage points.
    /// </summary>
    private const double MinZoom = 0.5;
    private const double MaxZoom = 2.5;
    private const double ZoomStep = 0.1;

    /// <summary>
    /// Used both for the preview images and for the saved PDF, so saving renders again rather than
    /// reusing the bitmaps.
    /// </summary>
    private readonly Document _document;
    private readonly string _defaultFileNameBase;
    /// <summary>
    /// Filled by LoadAsync in page order; printing reads it, so before loading finishes a print job
    /// gets no pages.
    /// </summary>
    private readonly List<BitmapImage> _pageImages = new();
    private double _zoom = 1.0;

    public int PageCount => _pageImages.Count;

    /// <summary>
    /// Only stores the inputs; nothing is rendered until LoadAsync is awaited.
    /// </summary>
    public ReportPreviewWindow(Document document, string title, string defaultFileNameBase)
    {
        InitializeComponent();
        _document = document;
        _defaultFileNameBase = defaultFileNameBase;
        Title = title;
    }

    public async Task LoadAsync()
    {
        // ToList builds the whole page list inside the worker task, so the loop below only decodes
        // bytes already produced.
        var pages = await Task.Run(() => _document.GenerateImages(ImageGenerationSettings.Default).ToList());

        foreach (var pageBytes in pages)
        {
            var bitmap = new BitmapImage();
            using (var bitmapStream = new MemoryStream(pageBytes))
            {
                bitmap.BeginInit();
                // OnLoad makes EndInit read all bytes at once, which is why the stream can be
                // disposed right after the using block.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = bitmapStream;
                bitmap.EndInit();
            }

            // A frozen bitmap is read-only, so the same instance can back both the on-screen image
            // and the printed pages.
            bitmap.Freeze();
            _pageImages.Add(bitmap);

            // Each page becomes a white card with a gray border and 16 units of space below it,
            // and its width is capped at 650.
            PagesPanel.Children.Add(new System.Windows.Controls.Border
            {
                Background = System.Windows.Media.Brushes.White,
                BorderBrush = System.Windows.Media.Brushes.Gray,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(0, 0, 0, 16),
                Child = new System.Windows.Controls.Image
                {
                    Source = bitmap,
                    Stretch = System.Windows.Media.Stretch.Uniform,
                    MaxWidth = 650,
                },
            });
        }
    }

    /// <summary>
    /// ExportGuard.TryRun wraps the PDF write, and the confirmation appears only when it returns
    /// true.
    /// </summary>
    private void OnSavePdf(object sender, RoutedEventArgs e)
    {
        var dialog = new SaveFileDialog
        {
            FileName = _defaultFileNameBase + ".pdf",
            Filter = "PDF files (*.pdf)|*.pdf",
        };

        // ShowDialog returns a nullable bool, so both false and null count as a cancel.
        if (dialog.ShowDialog() != true)
        {
            return;
        }

        if (ExportGuard.TryRun(this, () => _document.GeneratePdf(dialog.FileName)))
        {
            MessageBox.Show("PDF saved.", "FenbeTra", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    /// <summary>
    /// Builds one FixedPage per preview bitmap, each scaled to fit the chosen printer's printable
    /// area.
    /// </summary>
    private void OnPrint(object sender, RoutedEventArgs e)
    {
        var printDialog = new PrintDialog();
        if (printDialog.ShowDialog() != true)
        {
            return;
        }

        var fixedDocument = new System.Windows.Documents.FixedDocument();

        foreach (var pageBitmap in _pageImages)
        {
            // Keeps the page's aspect ratio at the largest size the printable area holds. For
            // example, a 1000×1414 px page on 816×1056 printable units becomes about 747×1056.
            var scale = Math.Min(printDialog.PrintableAreaWidth / pageBitmap.PixelWidth, printDialog.PrintableAreaHeight / pageBitmap.PixelHeight);
            var printableWidth = pageBitmap.PixelWidth * scale;
            var printableHeight = pageBitmap.PixelHeight * scale;

            // The page is sized exactly to the scaled image, so the image fills it.
            var fixedPage = new System.Windows.Documents.FixedPage
            {
                Width = printableWidth,
                Height = printableHeight,
            };

            var image = new System.Windows.Controls.Image
            {
                Source = pageBitmap,
                Width = printableWidth,
                Height = printableHeight,
                Stretch = System.Windows.Media.Stretch.Uniform,
            };

            fixedPage.Children.Add(image);

            // A PageContent takes its FixedPage through IAddChild before it can join the
            // document's page list.
            var pageContent = new System.Windows.Documents.PageContent();
            ((System.Windows.Markup.IAddChild)pageContent).AddChild(fixedPage);
            fixedDocument.Pages.Add(pageContent);
        }

        // The window title is passed as the print job's description.
        printDialog.PrintDocument(fixedDocument.DocumentPaginator, Title);
    }

    private void OnZoomIn(object sender, RoutedEventArgs e) => SetZoom(_zoom + ZoomStep);

    private void OnZoomOut(object sender, RoutedEventArgs e) => SetZoom(_zoom - ZoomStep);

    /// <summary>
    /// A zoom of 1.0 is 100%.
    /// </summary>
    private void OnZoomReset(object sender, RoutedEventArgs e) => SetZoom(1.0);

    /// <summary>
    /// The scroll position as a fraction of the scrollable range, captured at the first tick of a
    /// burst and kept until the queued restore runs.
    /// </summary>
    private double? _pinnedHorizontalFraction;
    private double? _pinnedVerticalFraction;
    /// <summary>
    /// Non-null while a restore is queued, which marks a tick as a later tick of the same burst.
    /// </summary>
    private System.Windows.Threading.DispatcherOperation? _pendingScrollRestore;

    private void OnPreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        // This is an exact match, so Ctrl together with Shift or Alt does not zoom and the wheel
        // scrolls as usual.
        if (System.Windows.Input.Keyboard.Modifiers is not System.Windows.Input.ModifierKeys.Control)
        {
            return;
        }

        if (sender is not System.Windows.Controls.ScrollViewer scrollViewer)
        {
            return;
        }

        // Reading HorizontalOffset/ScrollableWidth back per wheel tick is an anti-pattern --
        // they lag behind a still-settling layout, so the second synchronous wheel click
        // would snapshot a stale position (pre-first-zoom extent). First tick captures the
        // true pre-zoom position; subsequent ticks reuse it.
        if (_pendingScrollRestore is null)
        {
            // For example, an offset of 300 in a scrollable width of 1200 gives 0.25; a zero
            // range, where the content fits, stores 0.
            _pinnedHorizontalFraction = scrollViewer.ScrollableWidth > 0
                ? scrollViewer.HorizontalOffset / scrollViewer.ScrollableWidth
                : 0;
            _pinnedVerticalFraction = scrollViewer.ScrollableHeight > 0
                ? scrollViewer.VerticalOffset / scrollViewer.ScrollableHeight
                : 0;
        }
        else
        {
            // Cancels the earlier queued restore, so only the last tick's restore runs, still
            // using the fractions from the first tick.
            _pendingScrollRestore.Abort();
        }

        SetZoom(_zoom + (e.Delta > 0 ? ZoomStep : -ZoomStep));
        // Marking the event handled stops the ScrollViewer from also scrolling for this tick.
        e.Handled = true;

        var horizontalFraction = _pinnedHorizontalFraction.GetValueOrDefault();
        var verticalFraction = _pinnedVerticalFraction.GetValueOrDefault();
        // Queued rather than run now, so the scrollable range reflects the new zoom; for example,
        // 0.25 of a new 2000 range scrolls to 500.
        _pendingScrollRestore = Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, () =>
        {
            scrollViewer.ScrollToHorizontalOffset(horizontalFraction * scrollViewer.ScrollableWidth);
            scrollViewer.ScrollToVerticalOffset(verticalFraction * scrollViewer.ScrollableHeight);
            _pendingScrollRestore = null;
            // Clearing the pins ends the burst, so the next tick captures a fresh position.
            _pinnedHorizontalFraction = _pinnedVerticalFraction = null;
        });
    }

    /// <summary>
    /// For example, 2.45 + 0.1 = 2.55 clamps to 2.5; P0 shows the factor as a whole percent, such
    /// as 1.2 as "120%" under en-US culture.
    /// </summary>
    private void SetZoom(double zoom)
    {
        _zoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        ZoomTransform.ScaleX = _zoom;
        ZoomTransform.ScaleY = _zoom;
        ZoomLabel.Text = $"{_zoom:P0}";
    }
}
