/*
 * Describes the image output formats: display labels, default extensions, lossy and transparency
 * flags, the fixed order of all six outputs, and a separate set of readable input extensions. The
 * extension-method class only forwards to ImageFormats.DisplayName, so both give the same labels.
 * The input and output sets are kept apart: ".ico" and ".jxr" are readable but have no output
 * format, and PDF is an output that is not readable.
 */
using System;
using System.Collections.Generic;

namespace UnZipTool.Core.Models;

/// <summary>
/// 图片格式展示名的扩展方法形式。
/// </summary>
public static class ImageTargetFormatDisplay
{
    /// <summary>返回格式的展示名。</summary>
    public static string DisplayName(this ImageTargetFormat format) => ImageFormats.DisplayName(format);
}

/// <summary>
/// 受支持的图片格式工具：展示名、扩展名与是否有损。
/// </summary>
/// <remarks>
/// 读端见 <see cref="ReadableExtensions"/>。不从输出格式反推——写得了某格式不等于读得了，反之亦然。
/// </remarks>
public static class ImageFormats
{
    /// <summary>
    /// Unlisted enum values fall back to the enum name here, while Extension maps them to ".png". A
    /// new format needs an arm in each switch and an entry in All.
    /// </summary>
    public static string DisplayName(ImageTargetFormat format) => format switch
    {
        ImageTargetFormat.Png => "PNG（.png，无损，支持透明）",
        ImageTargetFormat.Jpeg => "JPEG（.jpg，有损，可调质量，体积最小）",
        ImageTargetFormat.Bmp => "BMP（.bmp，无压缩，体积很大）",
        ImageTargetFormat.Gif => "GIF（.gif，最多 256 色）",
        ImageTargetFormat.Tiff => "TIFF（.tif，无损，印刷常用）",
        ImageTargetFormat.Pdf => "PDF（.pdf，每张图一页）",
        _ => format.ToString(),
    };

    /// <summary>保存位置时给的默认扩展名（含点）。</summary>
    public static string Extension(ImageTargetFormat format) => format switch
    {
        ImageTargetFormat.Png => ".png",
        ImageTargetFormat.Jpeg => ".jpg",
        ImageTargetFormat.Bmp => ".bmp",
        ImageTargetFormat.Gif => ".gif",
        ImageTargetFormat.Tiff => ".tif",
        ImageTargetFormat.Pdf => ".pdf",
        _ => ".png",
    };

    /// <summary>只有 JPEG 算有损格式。</summary>
    public static bool IsLossy(ImageTargetFormat format) => format is ImageTargetFormat.Jpeg;

    /// <summary>透明通道的支持情况：只有 PNG / TIFF 保留。</summary>
    public static bool SupportsTransparency(ImageTargetFormat format)
    {
        // Every format other than PNG and TIFF reports false, GIF included.
        return format is ImageTargetFormat.Png or ImageTargetFormat.Tiff;
    }

    /// <summary>
    /// 六种输出格式的稳定顺序。
    /// </summary>
    public static IReadOnlyList<ImageTargetFormat> All { get; } =
    [
        ImageTargetFormat.Png,
        ImageTargetFormat.Jpeg,
        ImageTargetFormat.Bmp,
        ImageTargetFormat.Gif,
        ImageTargetFormat.Tiff,
        ImageTargetFormat.Pdf,
    ];

    /// <summary>
    /// 能读入的图片扩展名（不区分大小写）。
    /// </summary>
    public static IReadOnlySet<string> ReadableExtensions { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".jpe", ".jfif", ".bmp", ".gif", ".tif", ".tiff", ".ico", ".wdp", ".jxr",
    };
}
