/*
 * Holds one row of the image conversion list. The constructor reads the file name, the upper-cased
 * extension without its dot and the file size once, and DetailText joins them into the subtitle.
 */
using System.IO;

namespace UnZipTool.App.ViewModels;

/// <summary>
/// 图片转换列表中的一行：图片文件及信息。支持作为 ListBox 绑定源（小条目零额外成本）。
/// </summary>
public sealed class ImageItem
{
    /// <summary>按文件路径构造一项：文件名、格式（扩展名大写）、大小。</summary>
    public ImageItem(string sourcePath)
    {
        SourcePath = sourcePath;
        FileName = Path.GetFileName(sourcePath);
        // photo.jpg gives JPG, and a name with no extension gives an empty string, which
        // DetailText then leaves out.
        Extension = Path.GetExtension(sourcePath).TrimStart('.').ToUpperInvariant();
        try
        {
            // Only I/O and access errors are caught and turned into size 0; any other exception
            // escapes the constructor.
            SizeBytes = new FileInfo(sourcePath).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SizeBytes = 0;
        }
    }

    /// <summary>源文件完整路径。</summary>
    public string SourcePath { get; }

    /// <summary>完整文件名（含扩展名），列表主标题。</summary>
    public string FileName { get; }

    /// <summary>扩展名（大写，不带点；未知时为空串），列表副标题。</summary>
    public string Extension { get; }

    /// <summary>文件大小（字节）；读取失败时为 0。</summary>
    public long SizeBytes { get; }

    /// <summary>副标题文案：「JPG · 3.5 MB」（未知格式时只有大小）。</summary>
    public string DetailText => string.IsNullOrEmpty(Extension)
        ? FormatSize(SizeBytes)
        : $"{Extension} · {FormatSize(SizeBytes)}";

    /// <summary>
    /// The largest unit is MB, so a 3 GB file shows as 3072.00 MB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1 << 20 => $"{bytes / (double)(1 << 20):F2} MB",
        >= 1 << 10 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B",
    };
}
