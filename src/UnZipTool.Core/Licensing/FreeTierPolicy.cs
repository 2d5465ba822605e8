/*
 * Holds the free-tier limit numbers for each operation and answers which limits apply to a given
 * operation. LimitsFor maps an operation to a file cap and an optional byte cap. When LimitsImages
 * is set, image conversion reuses MaxExtractFiles as its file cap and has no byte cap. IsLimited
 * treats an int.MaxValue file cap with a null byte cap as no limit. The Describe methods and
 * FormatSize turn these values into UI text, and FreeTierGuard also reuses FormatSize for its
 * messages.
 */
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// 单次操作免费可以做到的上限。常量集中在这里，变更只需改这一处。
///
/// <para>
/// 解压、压缩、文档转换各用一组上限，图片转换默认不受限。
/// </para>
/// </summary>
public sealed record FreeTierPolicy(
    // ---- 解压 ----
    int MaxExtractFiles,
    long MaxExtractTotalBytes,
    long MaxArchiveBytes,
    // ---- 压缩 ----
    int MaxCompressFiles,
    long MaxCompressTotalBytes,
    // ---- 文档转换（不含图片） ----
    int MaxDocumentConvertFiles,
    long MaxDocumentConvertBytes,
    // ---- 图片转换 ----
    bool LimitsImages)
{
    public static FreeTierPolicy Default { get; } = new(
        MaxExtractFiles: 200,
        MaxExtractTotalBytes: 200L * 1024 * 1024,
        MaxArchiveBytes: 500L * 1024 * 1024,
        MaxCompressFiles: 200,
        MaxCompressTotalBytes: 200L * 1024 * 1024,
        MaxDocumentConvertFiles: 30,
        MaxDocumentConvertBytes: 100L * 1024 * 1024,
        LimitsImages: false);

    public static FreeTierPolicy Unlimited { get; } = new(
        MaxExtractFiles: int.MaxValue,
        MaxExtractTotalBytes: long.MaxValue,
        MaxArchiveBytes: long.MaxValue,
        MaxCompressFiles: int.MaxValue,
        MaxCompressTotalBytes: long.MaxValue,
        MaxDocumentConvertFiles: int.MaxValue,
        MaxDocumentConvertBytes: long.MaxValue,
        LimitsImages: false);

    /// <summary>
    /// Only MaxExtractFiles is tested, so a policy counts as unlimited whenever that field is
    /// int.MaxValue, whatever the other fields hold.
    /// </summary>
    public bool IsUnlimited => MaxExtractFiles == int.MaxValue;

    /// <summary>解压/压缩/文档转换均按「文件数 + 体积」两项限制；图片转换只看文件数。</summary>
    public (int FileCount, long? TotalBytes) LimitsFor(WorkOperation operation) => operation switch
    {
        WorkOperation.Extract => (MaxExtractFiles, MaxExtractTotalBytes),
        WorkOperation.Compress => (MaxCompressFiles, MaxCompressTotalBytes),
        WorkOperation.ConvertDocument => (MaxDocumentConvertFiles, MaxDocumentConvertBytes),
        WorkOperation.ConvertImage => (LimitsImages ? MaxExtractFiles : int.MaxValue, null),
        _ => (int.MaxValue, null),
    };

    /// <summary>该操作在免费层是否受任何一项上限限制。</summary>
    public bool IsLimited(WorkOperation operation)
    {
        if (IsUnlimited)
        {
            return false;
        }

        var (fileCount, totalBytes) = LimitsFor(operation);
        // Extract, Compress and ConvertDocument always return a byte cap, so they count as
        // limited; ConvertImage with LimitsImages false maps to (int.MaxValue, null) and does not.
        return fileCount != int.MaxValue || totalBytes != null;
    }

    /// <summary>某项操作的免费上限说明，用于 UI。</summary>
    public string DescribeOperation(WorkOperation operation)
    {
        if (!IsLimited(operation))
        {
            return "不限量";
        }

        var (fileCount, totalBytes) = LimitsFor(operation);
        // With Default, Compress takes the two-part form, giving 200 files plus "200 MB"; image
        // conversion under LimitsImages takes the file-only form.
        return totalBytes is null
            ? $"单次最多 {fileCount} 个文件"
            : $"单次最多 {fileCount} 个文件、{FormatSize(totalBytes.Value)}";
    }

    /// <summary>免费层整体限额说明（授权页 / 权益区展示）。</summary>
    public string Describe()
    {
        if (IsUnlimited)
        {
            return "不限量";
        }

        return $"解压/压缩单次 {MaxExtractFiles} 个文件，" +
               $"文档转换单次 {MaxDocumentConvertFiles} 个文件，图片转换不限";
    }

    /// <summary>
    /// Picks the largest unit the value reaches and prints at most one decimal: 209715200 gives
    /// "200 MB", 1536 gives "1.5 KB", and 1023 stays "1023 B".
    /// </summary>
    internal static string FormatSize(long bytes) => bytes switch
    {
        >= 1024L * 1024 * 1024 => $"{bytes / (1024.0 * 1024 * 1024):0.#} GB",
        >= 1024L * 1024 => $"{bytes / (1024.0 * 1024):0.#} MB",
        >= 1024L => $"{bytes / 1024.0:0.#} KB",
        _ => $"{bytes} B",
    };
}
