/*
 * Turns one or more bitmaps into a PDF file that has one page per image. Each frame is first
 * encoded as JPEG. The PDF is then built in a memory stream: the catalog is object 1, the page
 * tree is object 2, and each image adds three more objects. The byte offset of every object is
 * recorded as it is written, so the cross-reference table and trailer can point at them. The
 * finished bytes are written to the destination in a single call.
 */
using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace UnZipTool.Core.Services;

/// <summary>
/// 把已经解码好的图片合成一份最小化 PDF —— 每张图占一页，页面按图片的物理尺寸走，
/// 图片本身作为 <c>DCTDecode</c> JPEG 流嵌入。
/// </summary>
internal static class PdfImageWriter
{
    // 图片按 96 DPI 计，PDF 用户空间按 1/72 英寸走。
    // 像素到 PDF 点 = 像素 / 96 * 72 = 像素 * 0.75。
    private const double SourceDpi = 96.0;
    /// <summary>
    /// The ratio is 72/96 = 0.75, so an 800×600 px image gives a 600×450 pt page.
    /// </summary>
    private const double PdfDpi = 72.0;

    // JPEG 编码质量。
    private const int JpegQuality = 92;

    /// <summary>
    /// Wraps the single frame in a one-item list and runs the same path as Write.
    /// </summary>
    public static void WriteSingle(string destinationPath, BitmapSource frame) =>
        Write(destinationPath, [frame]);

    public static void Write(string destinationPath, IReadOnlyList<BitmapSource> frames)
    {
        // An empty list is rejected because a PDF page tree here must have at least one page.
        if (frames.Count == 0)
        {
            throw new ArgumentException("至少需要一张图片。", nameof(frames));
        }

        // 每张图只编码一次，后面取长宽算 MediaBox 也读这些字段。
        var encoded = frames.Select(EncodeJpeg).ToList();

        using var output = new MemoryStream();
        // The list index is the object number, so offsets[n] is where object n starts.
        var offsets = new List<long> { 0 }; // 交叉引用表第 0 号对象是空项

        WriteAscii(output, "%PDF-1.4\n");
        output.Write([0x25, 0xE2, 0xE3, 0xCF, 0xD3, 0x0A]); // 二进制注释

        // 每页占三个对象号：页面、内容流、图片。
        var pageIds = new List<int>();
        // Page i gets object 3+3i. With two images, the pages are 3 and 6, the content streams 4
        // and 7, and the images 5 and 8.
        for (var i = 0; i < encoded.Count; i++)
        {
            pageIds.Add(3 + i * 3);
        }

        // 1：Catalog
        WriteObject(output, offsets, id: 1, "<< /Type /Catalog /Pages 2 0 R >>");

        // 2：Pages
        var kids = string.Join(" ", pageIds.Select(id => $"{id} 0 R"));
        WriteObject(output, offsets, 2, $"<< /Type /Pages /Kids [{kids}] /Count {encoded.Count} >>");

        for (var i = 0; i < encoded.Count; i++)
        {
            var (data, width, height) = encoded[i];
            var pageId = pageIds[i];
            var contentId = pageId + 1;
            var imageId = pageId + 2;

            var mediaWidth = width * (PdfDpi / SourceDpi);
            var mediaHeight = height * (PdfDpi / SourceDpi);
            // The invariant culture keeps '.' as the decimal separator, and at most three decimals
            // are written; 1001 px becomes 750.75.
            var media = FormattableString.Invariant($"[0 0 {mediaWidth:0.###} {mediaHeight:0.###}]");

            // 页 —— 名字一定要是 /Im0：下面的内容流直接写死了这个名字。
            WriteObject(
                output,
                offsets,
                pageId,
                $"<< /Type /Page /Parent 2 0 R /MediaBox {media} " +
                $"/Resources << /XObject << /Im0 {imageId} 0 R >> >> " +
                $"/Contents {contentId} 0 R >>");

            // 内容流：按图片真实尺寸铺满页面。q/cm/Do/Q 是 PDF 操作符。
            var content = FormattableString.Invariant($"q\n{mediaWidth:0.###} 0 0 {mediaHeight:0.###} 0 0 cm\n/Im0 Do\nQ\n");
            // Passing null writes a dictionary that holds only /Length.
            WriteStreamObject(output, offsets, contentId, Encoding.ASCII.GetBytes(content), extraDictionary: null);

            // 图片 XObject（DCTDecode = 原样嵌入 JPEG）
            WriteStreamObject(
                output,
                offsets,
                imageId,
                data,
                $"/Type /XObject /Subtype /Image /Width {width} /Height {height} " +
                $"/ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode");
        }

        // 交叉引用表
        long xrefOffset = output.Position;
        // This is the highest object number plus one; for two pages it is 9, which matches the
        // /Size in the trailer.
        var total = offsets.Count;
        WriteAscii(output, $"xref\n0 {total}\n");
        WriteAscii(output, "0000000000 65535 f \n"); // 必须正好 20 字节（含行尾）
        for (var i = 1; i < total; i++)
        {
            // Each entry is a ten-digit byte offset, generation 00000 and the in-use flag n,
            // giving the same fixed width as the free entry above.
            WriteAscii(output, $"{offsets[i]:D10} 00000 n \n");
        }
        WriteAscii(output, $"trailer\n<< /Size {total} /Root 1 0 R >>\nstartxref\n{xrefOffset}\n%%EOF\n");

        // Nothing reaches the disk until the whole PDF has been built, so a failure earlier in the
        // method leaves no partial file.
        File.WriteAllBytes(destinationPath, output.ToArray());
    }

    /// <summary>
    /// The list is padded so that any ID can be filled in. The offset is taken before the "obj"
    /// header, because the cross-reference table points there.
    /// </summary>
    private static void WriteObject(MemoryStream output, List<long> offsets, int id, string body)
    {
        while (offsets.Count <= id)
        {
            offsets.Add(0);
        }
        offsets[id] = output.Position;
        WriteAscii(output, $"{id} 0 obj\n{body}\nendobj\n");
    }

    /// <summary>
    /// /Length counts only the payload bytes, not the newline written before endstream.
    /// </summary>
    private static void WriteStreamObject(MemoryStream output, List<long> offsets, int id, byte[] data, string? extraDictionary)
    {
        while (offsets.Count <= id)
        {
            offsets.Add(0);
        }
        offsets[id] = output.Position;

        var dictionary = extraDictionary is null
            ? $"<< /Length {data.Length} >>"
            : $"<< /Length {data.Length} {extraDictionary} >>";

        WriteAscii(output, $"{id} 0 obj\n{dictionary}\nstream\n");
        output.Write(data);
        WriteAscii(output, "\nendstream\nendobj\n");
    }

    private static void WriteAscii(Stream output, string text) =>
        output.Write(Encoding.ASCII.GetBytes(text));

    private sealed record EncodedImage(byte[] Bytes, int Width, int Height);

    /// <summary>
    /// 编码成 JPEG。带 alpha 的图片先铺到白底再编码 —— JPEG 不支持透明，
    /// 直接丢给 JPEG 编码会被当作黑底。
    /// </summary>
    private static EncodedImage EncodeJpeg(BitmapSource frame)
    {
        // Images with an alpha channel are composited onto white first, because JPEG cannot store
        // transparency. Opaque ones are converted to Bgr24, so a grayscale or CMYK image still
        // encodes as the three-component JPEG that the /DeviceRGB image dictionary declares.
        var source = HasAlpha(frame)
            ? FlattenOntoWhite(frame)
            : new FormatConvertedBitmap(frame, PixelFormats.Bgr24, null, 0);

        var encoder = new JpegBitmapEncoder { QualityLevel = JpegQuality };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using var stream = new MemoryStream();
        encoder.Save(stream);

        // The size is read from the converted source, which has the same pixel dimensions as the
        // input frame.
        return new EncodedImage(stream.ToArray(), source.PixelWidth, source.PixelHeight);
    }

    private static bool HasAlpha(BitmapSource frame) => ImagePixelFormats.HasAlpha(frame.Format);

    /// <summary>把带透明度的图片按 Over 合成到白底上，输出不透明帧。</summary>
    private static BitmapSource FlattenOntoWhite(BitmapSource frame)
    {
        // A white rectangle is drawn first and the image over it, both in pixel-sized bounds.
        var visual = new DrawingVisual();
        using (var context = visual.RenderOpen())
        {
            var bounds = new Rect(0, 0, frame.PixelWidth, frame.PixelHeight);
            context.DrawRectangle(Brushes.White, null, bounds);
            context.DrawImage(frame, bounds);
        }

        // Rendering at 96 DPI makes one device-independent unit equal one pixel, so the drawing
        // fills the bitmap exactly. Freeze makes the result read-only before it is handed to the
        // encoder.
        var target = new RenderTargetBitmap(frame.PixelWidth, frame.PixelHeight, SourceDpi, SourceDpi, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }
}
