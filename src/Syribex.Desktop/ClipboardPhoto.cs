/*
 * Turns clipboard contents into a size-bounded image and saves images to disk. Read tries PNG
 * data, then the bitmap format, then one dropped photo file; in-memory images go through Prepare,
 * which rejects huge pixel counts and caps the longest edge at 4096. Save shrinks images to 1920,
 * writes opaque images as JPEG and others as PNG, and deletes the file on failure.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Syribex.Desktop;

internal static class ClipboardPhoto
{
    const int MaxEdge = 4096;
    const long MaxPixels = 48_000_000;

    internal static BitmapSource? Read(IDataObject data)
    {
        if (data.GetDataPresent("PNG", false) &&
            data.GetData("PNG", false) is { } png)
        {
            using Stream stream = png switch
            {
                Stream source => source,
                byte[] bytes => new MemoryStream(bytes, false),
                _ => null!
            };
            // PNG data that is neither a stream nor a byte array leaves stream null, so this check
            // fails and the later formats are tried.
            if (stream is { CanSeek: true, Length: > 0 and <= FileLimits.MaxPhotoBytes })
            {
                // Rewinds the stream before decoding, since a clipboard stream may not be at its
                // start.
                stream.Position = 0;
                return Prepare(new PngBitmapDecoder(
                    stream,
                    BitmapCreateOptions.PreservePixelFormat,
                    BitmapCacheOption.Default).Frames[0]);
            }
        }

        if (data.GetData(DataFormats.Bitmap, true) is BitmapSource bitmap) return Prepare(bitmap);
        if (data.GetData(DataFormats.FileDrop, false) is string[] { Length: 1 } files &&
            PhotoDecoder.IsPhoto(null, files[0]))
        {
            FileInfo file = new(files[0]);
            if (file.Length > FileLimits.MaxPhotoBytes)
                throw new InvalidDataException("Файл фото должен быть размером до 25 МБ.");
            return PhotoDecoder.Decode(file.FullName, MaxEdge);
        }

        return null;
    }

    static BitmapSource Prepare(BitmapSource bitmap)
    {
        // The long cast keeps width times height from overflowing int before the 48-million-pixel
        // check.
        if ((long)bitmap.PixelWidth * bitmap.PixelHeight > MaxPixels)
            throw new InvalidDataException("Слишком большое фото. Уменьши его и попробуй снова.");
        // For 8000 by 3000, scale is 4096/8000 = 0.512, giving 4096 by 1536; images already within
        // 4096 keep scale 1.
        double scale = Math.Min(1, MaxEdge / (double)Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        WriteableBitmap copy = new(scale == 1 ? bitmap : new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale)));
        copy.Freeze();
        return copy;
    }

    internal static string Save(BitmapSource bitmap, string directory, Guid id)
    {
        // Normalize large images before the hard 25MB payload gate.
        double scale = Math.Min(1, 1920 /
            (double)Math.Max(bitmap.PixelWidth, bitmap.PixelHeight));
        if (scale < 1) bitmap = new TransformedBitmap(bitmap, new System.Windows.Media.ScaleTransform(scale, scale));

        // Bgra32 puts alpha in every fourth byte, starting at offset 3, which the scan below
        // reads.
        FormatConvertedBitmap source = new(bitmap, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        byte[] row = new byte[source.PixelWidth * 4];
        bool opaque = true;
        for (int y = 0; y < source.PixelHeight && opaque; y++)
        {
            source.CopyPixels(new Int32Rect(0, y, source.PixelWidth, 1), row, row.Length, 0);
            for (int b = 3; b < row.Length && opaque; b += 4) opaque = row[b] == 255;
        }
        Directory.CreateDirectory(directory);
        string ext = opaque ? ".jpg" : ".png";
        string path = Path.Combine(directory, $"photo_{id:N}{ext}");
        // The stream is opened before the try, so if CreateNew finds an existing file, the
        // exception leaves that file undeleted.
        FileStream stream = new(path, FileMode.CreateNew, FileAccess.Write);
        try
        {
            using (stream)
            {
                BitmapEncoder encoder = opaque
                    ? new JpegBitmapEncoder { QualityLevel = 86 }
                    : new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                encoder.Save(stream);

                // Throwing here closes the stream through using, and then the catch deletes the
                // oversized file.
                if (stream.Length > FileLimits.MaxPhotoBytes)
                    throw new InvalidDataException("Фото весит больше 25 МБ. Уменьши его и попробуй снова.");
            }
            return path;
        }
        catch
        {
            if (File.Exists(path)) File.Delete(path);
            throw;
        }
    }
}
