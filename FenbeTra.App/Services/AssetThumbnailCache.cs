/*
 * Loads image thumbnails off the UI thread and keeps them in memory by path. A request is answered
 * at once from the cache while the file's last-write time still matches the stored one. Otherwise
 * the image is decoded on the thread pool, stored, and handed back through the requesting thread's
 * dispatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace FenbeTra.App.Services;

public sealed class AssetThumbnailCache
{
    private const int ThumbnailDecodePixelHeight = 112;

    private readonly Dictionary<string, (DateTime Stamp, BitmapImage Image)> _cache = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _cacheLock = new();

    public void RequestThumbnail(string path, Action<BitmapImage> onLoaded)
    {
        DateTime stamp;
        try
        {
            stamp = File.GetLastWriteTimeUtc(path);
        }
        catch (IOException)
        {
            return;
        }

        lock (_cacheLock)
        {
            // A changed stamp means the file was edited, so it is decoded again; on a hit the
            // callback runs synchronously on the caller's thread.
            if (_cache.TryGetValue(path, out var cached) && cached.Stamp == stamp)
            {
                onLoaded(cached.Image);
                return;
            }
        }

        // Captured before Task.Run, because inside the task CurrentDispatcher would belong to the
        // pool thread.
        var dispatcher = Dispatcher.CurrentDispatcher;
        _ = Task.Run(() =>
        {
            BitmapImage image;
            try
            {
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole file during EndInit, so the file is not held open
                // afterwards.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // The platform's own image cache would hand back the old picture of an edited file.
                image.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                image.DecodePixelHeight = ThumbnailDecodePixelHeight;
                image.UriSource = new Uri(path);
                image.EndInit();
                // Frozen so an image built on a pool thread can be used on the dispatcher thread.
                image.Freeze();
            }
            catch (Exception ex) when (ex is IOException or NotSupportedException or UnauthorizedAccessException or FileFormatException)
            {
                // Skip the thumbnail when the image file is missing or corrupt.
                return;
            }

            lock (_cacheLock)
            {
                _cache[path] = (stamp, image);
            }

            dispatcher.BeginInvoke(() => onLoaded(image));
        });
    }
}
