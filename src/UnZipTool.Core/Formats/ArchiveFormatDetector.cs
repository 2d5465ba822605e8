using UnZipTool.Core.Exceptions;

namespace UnZipTool.Core.Formats;

/// <summary>
/// 按文件名后缀判断是不是能打开的压缩包；真正的格式由 SharpCompress 读文件头再确认。
/// </summary>
public static class ArchiveFormatDetector
{
    /// <summary>
    /// Compressed tars such as ".tar.gz" end in ".gz" and are covered by the single-stream
    /// suffixes; the short forms (.tgz, .tbz2 …) are listed on their own.
    /// </summary>
    private static readonly string[] SupportedSuffixes =
    {
        ".zip", ".rar", ".7z", ".tar",
        ".gz", ".tgz", ".taz",
        ".bz2", ".tbz", ".tbz2", ".tb2", ".tz2",
        ".xz", ".txz",
    };

    public static bool IsSupportedExtension(string path) => MatchSuffix(path) is not null;

    /// <summary>返回匹配到的后缀；不受支持的文件名抛出 <see cref="UnsupportedFormatException"/>。</summary>
    public static string Detect(string path) =>
        MatchSuffix(path) ?? throw new UnsupportedFormatException(path);

    private static string? MatchSuffix(string path)
    {
        var name = Path.GetFileName(path);
        return SupportedSuffixes.FirstOrDefault(suffix => name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase));
    }
}
