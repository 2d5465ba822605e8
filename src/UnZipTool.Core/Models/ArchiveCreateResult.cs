/*
 * Holds the outcome of creating an archive and renders it as one summary line, with sizes
 * formatted by FormatSize and the saving taken from CompressionRatio.
 */
namespace UnZipTool.Core.Models;

/// <summary>
/// 压缩包创建结果。
/// </summary>
public sealed record ArchiveCreateResult(
    string DestinationPath,   // 实际创建的文件路径
    int    EntryCount,        // 打包的文件数
    long   SourceBytes,       // 原始体积（所有被打包文件之和）
    long   ArchiveBytes       // 生成的压缩包体积
)
{
    /// <summary>压缩比（值越大说明越省空间；若无法计算返回 0）。</summary>
    public double CompressionRatio => SourceBytes > 0
        ? (1 - (double)ArchiveBytes / SourceBytes) * 100.0
        : 0;

    public string Describe()
    {
        // Goes negative when the archive outgrows its sources: 100 B packed into 120 B gives -20.
        var saved = CompressionRatio;
        return $"已创建 {Path.GetFileName(DestinationPath)}：{EntryCount} 个文件，" +
               $"{FormatSize(SourceBytes)} → {FormatSize(ArchiveBytes)}（省 {saved:0.#}%）";
    }

    /// <summary>
    /// Uses the largest unit the value reaches: 1536 gives 1.5 KB and 1023 stays 1023 B, while MB
    /// and GB show two decimals.
    /// </summary>
    private static string FormatSize(long bytes) =>
        bytes switch
        {
            >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):F2} GB",
            >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):F2} MB",
            >= 1024L => $"{bytes / 1024.0:F1} KB",
            _ => $"{bytes} B"
        };
}
