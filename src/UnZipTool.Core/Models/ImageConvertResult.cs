/*
 * Holds an immutable report of a finished image conversion. SavedPercent derives the size change
 * from the two byte counts, and Describe turns it into one status line using FormatSize.
 */
using System.IO;

namespace UnZipTool.Core.Models;

/// <summary>
/// 转换完成后对结果的描述，用于向用户汇报。
/// </summary>
/// <param name="DestinationPath">实际产出文件的完整路径。</param>
/// <param name="PixelWidth">输出图片的像素宽度。</param>
/// <param name="PixelHeight">输出图片的像素高度。</param>
/// <param name="SourceBytes">源图片文件大小（字节）。</param>
/// <param name="DestinationBytes">输出文件大小（字节）。</param>
public sealed record ImageConvertResult(
    string DestinationPath,
    int PixelWidth,
    int PixelHeight,
    long SourceBytes,
    long DestinationBytes)
{
    /// <summary>
    /// 输出相对源文件**节省**的百分比；负数表示文件变大。源文件大小为 0 时返回 0。
    /// </summary>
    public double SavedPercent => SourceBytes > 0
        ? (1d - (double)DestinationBytes / SourceBytes) * 100d
        : 0d;

    /// <summary>
    /// 一行结果描述（状态栏）：节省时写「省 …%」，变大时写「增大 …%」。
    /// </summary>
    public string Describe()
    {
        var saved = SavedPercent;
        // Example: 2000 bytes down to 500 gives 75, shown as "省 75%". 2000 up to 3000 gives -50,
        // which is negated and shown as "增大 50%".
        var delta = saved >= 0 ? $"省 {saved:0.#}%" : $"增大 {-saved:0.#}%";

        // FormatSize switches units at 1024 and 1048576 bytes, so 1536 bytes prints as "1.5 KB".
        return $"{Path.GetFileName(DestinationPath)}：{PixelWidth}×{PixelHeight}，{FormatSize(SourceBytes)} → {FormatSize(DestinationBytes)}（{delta}）";
    }

    /// <summary>字节数格式化为易读的 KB/MB 等单位，用于结果描述。</summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1048576 => $"{bytes / 1048576.0:F2} MB",
        >= 1024 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B",
    };
}
