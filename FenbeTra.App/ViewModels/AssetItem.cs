using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace FenbeTra.App.ViewModels;

/// <summary>
/// A file surfaced in the assets pane. <see cref="IsLoadingThumbnail"/> stays true
/// for an image item until its thumbnail has been set.
/// </summary>
public sealed partial class AssetItem : ObservableObject
{
    public AssetItem(string filePath, string fileName, bool isImage)
    {
        FilePath = filePath;
        FileName = fileName;
        IsImage = isImage;
    }

    public string FilePath { get; }

    public string FileName { get; }

    public bool IsImage { get; }

    [ObservableProperty]
    private BitmapImage? _thumbnail;

    /// <summary>
    /// Non-image items never report loading. An image item reports loading until its Thumbnail is
    /// set to a non-null value.
    /// </summary>
    public bool IsLoadingThumbnail => IsImage && Thumbnail is null;

    /// <summary>
    /// IsLoadingThumbnail is computed, so it has to raise its own change notification whenever
    /// Thumbnail changes.
    /// </summary>
    partial void OnThumbnailChanged(BitmapImage? value)
    {
        OnPropertyChanged(nameof(IsLoadingThumbnail));
    }
}
