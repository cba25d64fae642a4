/*
 * Downloads attachments into a per-scope folder under a root directory, keeps them as files named
 * by their GUID, and hands callers either a decoded bitmap or the file path. Every public entry
 * goes through UseAsync, which takes a striped per-path gate, downloads a missing file under the
 * transfer gate, prunes the cache, and then runs the caller's action on the file. Photos are
 * decoded by PhotoDecoder under a separate decode gate. Pruning deletes least recently used files
 * until both the count and byte limits hold.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using SkiaSharp;

namespace Syribex.Desktop;

// A private, bounded cache for downloaded attachments.  Individual file gates
// coalesce duplicate requests across the UI and window; the pool gate keeps a
// gallery of large photos from saturating the connection or decoding threads.
internal sealed class PhotoCache
{
    /// <summary>
    /// Longest edge in pixels for inline previews and for the full viewer; PhotoDecoder scales down
    /// to this and never up.
    /// </summary>
    internal const int ThumbnailEdge = 460;
    internal const int ViewerEdge = 2560;
    /// <summary>
    /// Pruning stops only once the cache holds at most 1500 files and at most 512 MiB.
    /// </summary>
    private const int MaximumItems = 1500;
    private const long MaximumBytes = 512L * 1024 * 1024;

    private readonly string _root;
    private readonly Func<string, string, string, IProgress<int>?, CancellationToken, Task> _download;
    /// <summary>
    /// At most three downloads and two decodes run at once across all callers.
    /// </summary>
    private readonly SemaphoreSlim _transfers = new(3);
    private readonly SemaphoreSlim _decodes = new(2);
    /// <summary>
    /// 32 striped gates; two different paths can hash to the same gate, which only serializes them
    /// and does not mix up their files.
    /// </summary>
    private readonly SemaphoreSlim[] _files = Enumerable.Range(0, 32).Select(_ => new SemaphoreSlim(1)).ToArray();
    /// <summary>
    /// Only one prune walks and deletes at a time.
    /// </summary>
    private readonly object _pruneGate = new();

    /// <summary>
    /// The download delegate receives scope, attachment id, target path, progress and token, and
    /// must leave the complete file at that path.
    /// </summary>
    public PhotoCache(string root, Func<string, string, string, IProgress<int>?, CancellationToken, Task> download)
    {
        _root = root;
        _download = download;
    }

    internal Task<BitmapSource> LoadAsync(string scope, string id, int edge, IProgress<int>? progress, CancellationToken token)
        => UseAsync(scope, id, progress, token, async path =>
        {
            // Waiting here happens after the file gate is held, so a queued decode also holds back
            // other requests for the same path.
            await _decodes.WaitAsync(token).ConfigureAwait(false);
            // The decode runs on the thread pool; the result is frozen so it can be passed back to
            // the UI thread.
            try { return await Task.Run(() => PhotoDecoder.Decode(path, edge), token).ConfigureAwait(false); }
            finally { _decodes.Release(); }
        });

    /// <summary>
    /// The suffix makes a video or voice copy a cache entry separate from an extensionless photo
    /// with the same id; these return the cached path.
    /// </summary>
    internal Task<string> VideoNoteAsync(string scope, string id, IProgress<int>? progress, CancellationToken token)
        => UseAsync(scope, id, progress, token, Task.FromResult, ".mp4");

    internal Task<string> VoiceAsync(string scope, string id, bool aac, IProgress<int>? progress, CancellationToken token)
        => UseAsync(scope, id, progress, token, Task.FromResult, aac ? ".aac" : ".m4a");

    /// <summary>
    /// cacheMime selects which cached copy is saved, so it has to match the suffix the file was
    /// cached under; null means the extensionless photo entry.
    /// </summary>
    internal Task SaveAsync(string scope, string id, string destination, IProgress<int>? progress, CancellationToken token, string? cacheMime = null)
        => UseAsync(scope, id, progress, token, async path =>
        {
            // Save through a private temporary file and replace atomically after a
            // successful copy; a failed or cancelled save cannot truncate the original.
            var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".part";
            try
            {
                await using (var input = File.OpenRead(path))
                await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                    await input.CopyToAsync(output, token).ConfigureAwait(false);
                // A cancel that arrives after the copy still stops before the destination is
                // replaced.
                token.ThrowIfCancellationRequested();
                // After a successful move the temporary file is gone, so the File.Delete in
                // finally has nothing left to delete.
                File.Move(temporary, destination, true);
            }
            finally { File.Delete(temporary); }
            // The value is only there to satisfy UseAsync's generic result.
            return true;
        },
        cacheMime switch
        {
            "audio/aac" => ".aac",
            "video/mp4" => ".mp4",
            null => "",
            _ => ".m4a"
        });

    private async Task<T> UseAsync<T>(string scope, string id, IProgress<int>? progress, CancellationToken token, Func<string, Task<T>> use, string suffix = "")
    {
        // A blank scope or an id that is not a GUID is rejected before any path is built, so the
        // id never reaches the file system as raw text.
        if (string.IsNullOrWhiteSpace(scope) || !Guid.TryParse(id, out var attachment))
            throw new InvalidOperationException("Вложение недоступно.");
        // The scope is hashed with SHA-256 and hex-encoded, so each scope gets a fixed-length
        // folder name built only from hex digits.
        var folder = Path.Combine(_root, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(scope))));
        var path = Path.Combine(folder, attachment.ToString("N") + suffix);
        var gate = Gate(path);
        // From here until release, no other request for this path (or its stripe) can download,
        // read or prune the file.
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            await Task.Run(() => Directory.CreateDirectory(folder), token).ConfigureAwait(false);
            // An existing file counts as a hit; nothing here checks whether it is complete, so a
            // bad file shows up only when use throws InvalidDataException.
            if (!File.Exists(path))
            {
                await _transfers.WaitAsync(token).ConfigureAwait(false);
                try { await _download(scope, id, path, progress, token).ConfigureAwait(false); }
                finally { _transfers.Release(); }
                // Pruning runs only after a new download and is told to keep the file just
                // fetched.
                await Task.Run(() => Prune(path), token).ConfigureAwait(false);
            }
            try
            {
                var value = await use(path).ConfigureAwait(false);
                // Touching the write time marks the entry as recently used, which is the order
                // Prune deletes in; failing to touch it is ignored.
                try { File.SetLastWriteTimeUtc(path, DateTime.UtcNow); } catch (IOException) { }
                return value;
            }
            catch (InvalidDataException)
            {
                // A file the decoder rejects is deleted so that the next request downloads it
                // again.
                File.Delete(path);
                throw;
            }
        }
        finally { gate.Release(); }
    }

    /// <summary>
    /// Masking the sign bit keeps the index non-negative: a hash of -5 becomes 2147483643, and
    /// 2147483643 % 32 = 27.
    /// </summary>
    private SemaphoreSlim Gate(string path) => _files[(StringComparer.Ordinal.GetHashCode(path) & int.MaxValue) % _files.Length];

    // Called only while the file's own pin is held, so an in-flight caller cannot be
    // passed the file while it is being removed.
    private void Prune(string keep)
    {
        lock (_pruneGate)
        {
            try
            {
                // Only files named as N-format GUIDs with a known suffix are counted, oldest write
                // time first.
                var files = new DirectoryInfo(_root).EnumerateFiles("*", SearchOption.AllDirectories)
                    .Where(file => file.Extension is "" or ".aac" or ".m4a" or ".mp4" &&
                        Guid.TryParseExact(Path.GetFileNameWithoutExtension(file.Name), "N", out _))
                    .OrderBy(file => file.LastWriteTimeUtc)
                    .ToArray();
                var bytes = files.Sum(file => file.Exists ? file.Length : 0);
                var count = files.Length;
                foreach (var file in files)
                {
                    // The loop stops once both limits hold; otherwise the oldest files go first.
                    if (bytes <= MaximumBytes && count <= MaximumItems) break;
                    var fileGate = Gate(file.FullName);
                    // Wait(0) skips any file whose stripe is busy instead of blocking, including
                    // the stripe this caller already holds, which would otherwise deadlock.
                    if (file.FullName == keep || !fileGate.Wait(0)) continue;
                    try
                    {
                        // Exists reflects the snapshot taken at enumeration, so a file removed
                        // since then may still reach Delete, which does not throw for a missing
                        // file.
                        if (!file.Exists) continue;
                        var length = file.Length;
                        file.Delete();
                        bytes -= length;
                        count--;
                    }
                    catch (IOException) { }
                    finally { fileGate.Release(); }
                }
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}

internal static class PhotoDecoder
{
    /// <summary>
    /// A specific image MIME type decides the answer; only a missing or generic octet-stream type
    /// falls back to the file extension.
    /// </summary>
    internal static bool IsPhoto(string? mime, string name)
    {
        // Parameters after ';' are dropped, so "image/png; q=1" counts as image/png.
        var declared = mime?.Split(';', 2)[0].Trim().ToLowerInvariant();
        if (declared is "image/jpeg" or "image/jpg" or "image/png" or "image/webp" or "image/gif") return true;
        if (declared is not (null or "" or "application/octet-stream" or "binary/octet-stream")) return false;
        var extension = Path.GetExtension(name)?.ToLowerInvariant();
        return extension is ".jpg" or ".jpeg" or ".png" or ".webp" or ".gif";
    }

    internal static BitmapSource Decode(string path, int maxEdge)
    {
        using var codec = SKCodec.Create(path);
        // Only these four formats are accepted, whatever the file name claims.
        if (codec is null || codec.EncodedFormat is not (SKEncodedImageFormat.Jpeg or SKEncodedImageFormat.Png or SKEncodedImageFormat.Webp or SKEncodedImageFormat.Gif))
            throw new InvalidDataException("Файл не является поддерживаемым изображением.");
        var original = codec.Info;
        // Images over 48 million pixels are refused before any pixel buffer is allocated.
        if (original.Width < 1 || original.Height < 1 || (long)original.Width * original.Height > 48_000_000)
            throw new InvalidDataException("Слишком большое изображение.");

        // For example, a 4000×3000 photo at edge 460 gives a scale of 0.115 and a target of
        // 460×345; a smaller image keeps scale 1.
        var scale = Math.Min(1, (float)maxEdge / Math.Max(original.Width, original.Height));
        // The codec may decode only to sizes it supports, so the result can differ from the exact
        // target and is resized below.
        var dimensions = codec.GetScaledDimensions(scale);
        var decoded = new SKImageInfo(dimensions.Width, dimensions.Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        using var bitmap = new SKBitmap(decoded);
        if (codec.GetPixels(decoded, bitmap.GetPixels()) != SKCodecResult.Success)
            throw new InvalidDataException("Изображение повреждено или загружено не полностью.");
        var target = new SKImageInfo(Math.Max(1, (int)Math.Round(original.Width * scale)), Math.Max(1, (int)Math.Round(original.Height * scale)), SKColorType.Bgra8888, SKAlphaType.Premul);
        // Resizing happens only when the codec size differs from the target.
        using var scaled = bitmap.Width == target.Width && bitmap.Height == target.Height ? null : bitmap.Resize(target, new SKSamplingOptions(SKFilterMode.Linear));
        var source = scaled ?? bitmap;
        // Premultiplied BGRA matches Pbgra32, so the pixels are copied without conversion; checked
        // throws rather than wrapping on an oversized buffer.
        var image = BitmapSource.Create(source.Width, source.Height, 96, 96, System.Windows.Media.PixelFormats.Pbgra32, null,
            source.GetPixels(), checked(source.RowBytes * source.Height), source.RowBytes);
        image.Freeze();
        // The EXIF origin is applied after scaling, so width and height may swap for rotated
        // origins.
        return Orient(image, codec.EncodedOrigin);
    }

    private static BitmapSource Orient(BitmapSource image, SKEncodedOrigin orientation)
    {
        if (orientation == SKEncodedOrigin.TopLeft) return image;
        var transform = new System.Windows.Media.TransformGroup();
        // The mirrored origins get a horizontal flip before any rotation.
        if (orientation is SKEncodedOrigin.TopRight or SKEncodedOrigin.LeftTop or SKEncodedOrigin.RightBottom)
            transform.Children.Add(new System.Windows.Media.ScaleTransform(-1, 1));
        if (orientation == SKEncodedOrigin.BottomLeft)
            transform.Children.Add(new System.Windows.Media.ScaleTransform(1, -1));
        var rotation = orientation switch
        {
            SKEncodedOrigin.BottomRight => 180,
            SKEncodedOrigin.RightTop or SKEncodedOrigin.RightBottom => 90,
            SKEncodedOrigin.LeftTop or SKEncodedOrigin.LeftBottom => -90,
            _ => 0
        };
        if (rotation != 0) transform.Children.Add(new System.Windows.Media.RotateTransform(rotation));
        var transformed = new System.Windows.Media.Imaging.TransformedBitmap(image, transform);
        transformed.Freeze();
        return transformed;
    }
}
