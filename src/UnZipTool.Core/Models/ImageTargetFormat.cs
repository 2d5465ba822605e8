/*
 * Lists the output formats an image conversion can produce, PDF included.
 */
namespace UnZipTool.Core.Models;

/// <summary>图片转换的输出格式；展示名与扩展名见 <see cref="ImageFormats"/>。</summary>
public enum ImageTargetFormat
{
    Png,
    Jpeg,
    Bmp,
    Gif,
    Tiff,
    Pdf,
}
