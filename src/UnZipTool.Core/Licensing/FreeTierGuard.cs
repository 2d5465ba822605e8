/*
 * Applies a FreeTierPolicy to a pending batch and returns a QuotaCheck that carries a reason for
 * the user when it blocks. The archive overload checks the archive's own size first. It then sums
 * the entry sizes and passes them to the per-operation overload as Extract. That overload tests
 * file count before total bytes, so only the first limit exceeded is reported.
 */
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Licensing;

public static class FreeTierGuard
{
    /// <summary>
    /// 检查一批待处理文件是否落在免费额度内。策略对该操作不设限时直接放行。
    ///
    /// <para>
    /// 每项操作只按自己那一组上限判定。
    /// </para>
    /// </summary>
    public static QuotaCheck Check(
        FreeTierPolicy policy,
        WorkOperation operation,
        int fileCount,
        long totalBytes)
    {
        if (!policy.IsLimited(operation))
        {
            return QuotaCheck.Pass;
        }

        var (maxFiles, maxBytes) = policy.LimitsFor(operation);
        var label = LabelFor(operation);

        // The comparison is strictly greater-than: with the Default extract limits, 200 files pass
        // and 201 are blocked.
        if (fileCount > maxFiles)
        {
            return QuotaCheck.Block(
                $"待处理的 {fileCount} 个文件超出免费额度（{label}上限 {maxFiles} 个）。");
        }

        // A null byte limit, as image conversion has, skips this check entirely.
        if (maxBytes is { } cap && totalBytes > cap)
        {
            return QuotaCheck.Block(
                $"待处理体积 {FreeTierPolicy.FormatSize(totalBytes)} 超出免费额度" +
                $"（{label}上限 {FreeTierPolicy.FormatSize(cap)}）。");
        }

        return QuotaCheck.Pass;
    }

    /// <summary>解压前：先校验压缩包体积，再按目录信息检查文件数与解压后体积。</summary>
    public static QuotaCheck Check(
        FreeTierPolicy policy,
        long archiveBytes,
        IReadOnlyCollection<ArchiveEntryInfo> entries)
    {
        // An unlimited policy passes even an oversized archive, because MaxArchiveBytes is only
        // consulted after this point.
        if (policy.IsUnlimited)
        {
            return QuotaCheck.Pass;
        }

        if (archiveBytes > policy.MaxArchiveBytes)
        {
            return QuotaCheck.Block(
                $"压缩包体积 {FreeTierPolicy.FormatSize(archiveBytes)} 超出免费额度" +
                $"（上限 {FreeTierPolicy.FormatSize(policy.MaxArchiveBytes)}）。");
        }

        return Check(policy, WorkOperation.Extract, entries.Count, entries.Sum(e => e.Size));
    }

    private static string LabelFor(WorkOperation operation) => operation switch
    {
        WorkOperation.Extract => "解压",
        WorkOperation.Compress => "压缩",
        WorkOperation.ConvertDocument => "文档转换",
        WorkOperation.ConvertImage => "图片转换",
        _ => "操作",
    };
}
