/*
 * Caches rendered PNG bytes for a block under a key derived from its kind and content, and is
 * shareable across threads. GetOrAdd may run render more than once when callers race on the same
 * new key.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace FenbeTra.App.Rendering;

public sealed class BlockImageCache
{
    private readonly ConcurrentDictionary<string, byte[]> _pngByKey = new();

    public bool TryGet(string kind, string content, out byte[] pngBytes) =>
        _pngByKey.TryGetValue(MakeKey(kind, content), out pngBytes!);

    public void Set(string kind, string content, byte[] pngBytes) => _pngByKey[MakeKey(kind, content)] = pngBytes;

    public byte[] GetOrAdd(string kind, string content, Func<byte[]> render) =>
        _pngByKey.GetOrAdd(MakeKey(kind, content), _ => render());

    /// <summary>
    /// Kind and content are joined with a space before hashing, so two pairs that join to the same
    /// text (for example "a b" with "c", and "a" with "b c") share one entry.
    /// </summary>
    private static string MakeKey(string kind, string content)
    {
        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(kind + " " + content));
        return Convert.ToHexString(bytes);
    }
}
