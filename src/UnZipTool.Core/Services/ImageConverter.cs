/*
 * Decodes a raster image into a frozen in-memory bitmap, optionally shrinks it, and writes it
 * either through a WPF encoder or as PDF through PdfImageWriter. MergeToPdf decodes a list of
 * images the same way and writes them as one PDF. Every load goes through LoadFully, which keeps
 * only the first frame and turns read failures into ArchiveServiceException carrying the file
 * name. Convert runs in order: validate, create the folder, load, resize, write. It then reports
 * the written pixel size along with source and output byte counts. ImagePixelFormats decides by
 * pixel-format name whether a frame must be flattened onto white before encoding.
 */
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>
/// 图片格式转换与合成，基于 WPF 的
/// <see cref="BitmapDecoder"/> / <see cref="BitmapEncoder"/>。
/// </summary>
/// <remarks>
/// <b>纯 .NET，不依赖任何第三方图像库。</b>
///
/// 可用的编码器：Jpeg(`JpegBitmapEncoder`) · Png(`PngBitmapEncoder`) ·
/// Bmp · Gif · Tiff。PDF 输出交给 <see cref="PdfImageWriter"/>。
/// </remarks>
public sealed class ImageConverter : IImageConverter
{
    /// <inheritdoc />
    public bool CanRead(string path) =>
        ImageFormats.ReadableExtensions.Contains(Path.GetExtension(path));

    /// <inheritdoc />
    public ImageConvertResult Convert(ImageConvertOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);

        // Both paths are made absolute once, so the existence check, the folder creation and the
        // FileInfo lengths below all refer to the same files.
        string source = Path.GetFullPath(options.SourcePath);
        string destination = Path.GetFullPath(options.DestinationPath);

        if (!File.Exists(source))
        {
            throw new ArchiveServiceException($"找不到图片：{Path.GetFileName(source)}");
        }
        // Readability is judged only by extension through CanRead; the content itself is checked
        // later, when LoadFully decodes it.
        if (!CanRead(source))
        {
            throw new ArchiveServiceException($"「{Path.GetExtension(source)}」不是本机可读的图片格式。");
        }

        string directory = Path.GetDirectoryName(destination);
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        // The Downscaled flag is discarded because the returned frame's own PixelWidth and
        // PixelHeight already reflect any scaling.
        var (frame, _) = ApplyResize(LoadFully(source), options.MaxWidth, options.MaxHeight);

        try
        {
            if (options.Format == ImageTargetFormat.Pdf)
            {
                PdfImageWriter.WriteSingle(destination, frame);
            }
            else
            {
                Encode(frame, destination, options);
            }
        }
        catch (ArchiveServiceException)
        {
            // Errors that already carry a user-facing message, such as the unsupported-format
            // error thrown inside Encode, pass through so they are not wrapped a second time.
            throw;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or NotSupportedException or InvalidOperationException)
        {
            // Only these four exception types are wrapped with the source file name; any other
            // exception escapes as is.
            throw new ArchiveServiceException($"转换「{Path.GetFileName(source)}」失败：{ex.Message}", ex);
        }

        // Lengths are read after writing, so the result pairs the written frame's pixel size with
        // the source file's byte length and the new file's byte length.
        var written = new FileInfo(destination);
        return new ImageConvertResult(
            destination,
            frame.PixelWidth,
            frame.PixelHeight,
            new FileInfo(source).Length,
            written.Length);
    }

    /// <inheritdoc />
    public ImageConvertResult MergeToPdf(IReadOnlyList<string> sourcePaths, string destinationPath)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);

        // An empty list is refused before anything is touched, so frames[0] below always exists.
        if (sourcePaths.Count == 0)
        {
            throw new ArchiveServiceException("没有可合成的图片。");
        }

        var frames = new List<BitmapSource>();
        long totalBytes = 0;
        // Every image is checked and decoded before the output folder is created or anything is
        // written. A missing or unreadable file anywhere in the list therefore stops the merge
        // with no PDF produced.
        foreach (string path in sourcePaths)
        {
            if (!File.Exists(path))
            {
                throw new ArchiveServiceException($"找不到图片：{Path.GetFileName(path)}");
            }
            frames.Add(LoadFully(path));
            totalBytes += new FileInfo(path).Length;
        }

        string directory = Path.GetDirectoryName(Path.GetFullPath(destinationPath));
        if (!string.IsNullOrEmpty(directory))
        {
            Directory.CreateDirectory(directory);
        }

        PdfImageWriter.Write(destinationPath, frames);

        var written = new FileInfo(destinationPath);
        // Width and height come from the first image only, while the source byte count is the sum
        // over all inputs.
        return new ImageConvertResult(
            destinationPath,
            frames[0].PixelWidth,
            frames[0].PixelHeight,
            totalBytes,
            written.Length);
    }

    /// <summary>
    /// 把图像全部读进内存并断开与文件的关系。
    /// 不冻就去释放源文件，编码阶段会抛 <see cref="InvalidOperationException"/>。
    /// </summary>
    private static BitmapSource LoadFully(string path)
    {
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            // OnLoad makes the decoder read all pixel data during Create, which is what lets the
            // stream close when this block ends.
            var decoder = BitmapDecoder.Create(
                stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count == 0)
            {
                throw new ArchiveServiceException($"「{Path.GetFileName(path)}」里没有图像数据。");
            }

            // Only the first frame is kept, so later pages or animation frames in multi-frame
            // files are dropped.
            BitmapFrame frame = decoder.Frames[0];
            frame.Freeze();
            return frame;
        }
        catch (ArchiveServiceException)
        {
            throw;
        }
        catch (Exception ex) when (ex is NotSupportedException or FileFormatException or IOException or UnauthorizedAccessException)
        {
            throw new ArchiveServiceException($"无法读取「{Path.GetFileName(path)}」：{ex.Message}。文件可能已损坏或格式不受支持。", ex);
        }
    }

    /// <summary>按最长边缩放；宽高都为空则原样返回。</summary>
    private static (BitmapSource Frame, bool Downscaled) ApplyResize(BitmapSource source, int? maxWidth, int? maxHeight)
    {
        if ((maxWidth is null || maxWidth <= 0) && (maxHeight is null || maxHeight <= 0))
        {
            return (source, false);
        }

        // A missing or non-positive limit counts as ratio 1.0, so it never constrains. Example: a
        // 4000×3000 image with MaxWidth 1000 and no MaxHeight gives ratios 0.25 and 1.0, so the
        // scale is 0.25 and the output is about 1000×750. With MaxWidth 8000 the ratio is 2,
        // capped to 1, and the image is returned unchanged.
        double widthRatio = maxWidth is > 0 ? (double)maxWidth.Value / source.PixelWidth : 1.0;
        double heightRatio = maxHeight is > 0 ? (double)maxHeight.Value / source.PixelHeight : 1.0;

        // 取较小的比例，保证两个边都不越界；>= 1 表示图已经够小，不放大
        double scale = Math.Min(1.0, Math.Min(widthRatio, heightRatio));
        if (scale >= 1.0)
        {
            return (source, false);
        }

        // Freezing makes the scaled bitmap immutable, like the frame from LoadFully, so it can be
        // passed on to the encoders or PdfImageWriter in the same way.
        var scaled = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        scaled.Freeze();
        return (scaled, true);
    }

    /// <summary>按目标格式选编码器并写盘。</summary>
    private static void Encode(BitmapSource frame, string destinationPath, ImageConvertOptions options)
    {
        BitmapSource prepared = PrepareForEncoding(frame, options.Format);

        // Quality is clamped to 1–100 and used only for JPEG. Convert sends Pdf to PdfImageWriter,
        // so Pdf never reaches this switch and the default arm covers any other value.
        BitmapEncoder encoder = options.Format switch
        {
            ImageTargetFormat.Png => new PngBitmapEncoder(),
            ImageTargetFormat.Jpeg => new JpegBitmapEncoder { QualityLevel = Math.Clamp(options.Quality, 1, 100) },
            ImageTargetFormat.Bmp => new BmpBitmapEncoder(),
            ImageTargetFormat.Gif => new GifBitmapEncoder(),
            ImageTargetFormat.Tiff => new TiffBitmapEncoder(),
            _ => throw new ArchiveServiceException($"不支持的目标格式：{options.Format}"),
        };

        // The encoder writes a single frame, and File.Create truncates any existing file at the
        // destination.
        encoder.Frames.Add(BitmapFrame.Create(prepared));
        using FileStream output = File.Create(destinationPath);
        encoder.Save(output);
    }

    /// <summary>
    /// 必要时把带 Alpha 的图摊平到白底——JPEG 没有 Alpha 通道，不摊平就是编码失败。
    /// 格式本身支持透明时（PNG/GIF/TIFF）或目标是 PDF 时原样返回。
    /// </summary>
    private static BitmapSource PrepareForEncoding(BitmapSource frame, ImageTargetFormat format)
    {
        // Formats that keep transparency, and PDF output, skip flattening; among the rest, only
        // frames whose pixel format has alpha are redrawn.
        if (ImageFormats.SupportsTransparency(format) || format == ImageTargetFormat.Pdf)
        {
            return frame;
        }

        if (!ImagePixelFormats.HasAlpha(frame.Format))
        {
            return frame;
        }

        var visual = new DrawingVisual();
        using (DrawingContext ctx = visual.RenderOpen())
        {
            // White is painted first so that transparent pixels blend onto white when the image is
            // drawn over it. Both rectangles use the pixel size, which at the 96 DPI target maps
            // the image one-to-one.
            ctx.DrawRectangle(Brushes.White, null, new System.Windows.Rect(0, 0, frame.PixelWidth, frame.PixelHeight));
            ctx.DrawImage(frame, new System.Windows.Rect(0, 0, frame.PixelWidth, frame.PixelHeight));
        }

        // RenderTargetBitmap supports only Pbgra32. After rendering over the opaque white fill,
        // every pixel is fully opaque even though the format still has an alpha channel.
        var flattened = new RenderTargetBitmap(
            frame.PixelWidth, frame.PixelHeight, 96, 96, PixelFormats.Pbgra32);
        flattened.Render(visual);
        flattened.Freeze();
        return flattened;
    }
}

/// <summary>
/// Classifies WPF pixel formats by their ToString name rather than by comparing PixelFormat values.
/// </summary>
internal static class ImagePixelFormats
{
    /// <summary>带 Alpha 的常见 WPF 像素格式。</summary>
    private static readonly HashSet<string> AlphaFormats = new(StringComparer.Ordinal)
    {
        "Bgra32", "Pbgra32", "Rgba64", "Prgba64", "Rgba128Float", "Prgba128Float",
        "Bgr101010", "Indexed8",
    };

    public static bool HasAlpha(PixelFormat format)
    {
        string name = format.ToString();
        // The explicit opaque names are checked first and return false before the set below is
        // consulted. Example: Bgr32 returns false here, while Bgra32 falls through and is found in
        // AlphaFormats.
        if (name is "BlackWhite" or "Gray8" or "Gray16" or "Bgr24" or "Rgb24"
            or "Bgr32" or "Bgr101010" or "Cmyk32" or "Indexed1" or "Indexed2" or "Indexed4" or "Indexed8")
        {
            return false;
        }

        // Names in neither list fall back to a substring test for Rgba, Bgra or Argb; anything
        // else is treated as opaque.
        return AlphaFormats.Contains(name)
            || name.Contains("Rgba", StringComparison.Ordinal)
            || name.Contains("Bgra", StringComparison.Ordinal)
            || name.Contains("Argb", StringComparison.Ordinal);
    }
}
