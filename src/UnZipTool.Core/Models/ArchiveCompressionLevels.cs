namespace UnZipTool.Core.Models;

/// <summary>压缩级别的中文显示名 —— 压缩级别数字本身没有语义。</summary>
public static class ArchiveCompressionLevels
{
    /// <summary>
    /// Any level other than Fastest or Best shows the standard name.
    /// </summary>
    public static string DisplayName(this ArchiveCompressionLevel level) => level switch
    {
        ArchiveCompressionLevel.Fastest => "快速（体积较大）",
        ArchiveCompressionLevel.Best => "最大（耗时较长）",
        _ => "标准（推荐）"
    };
}
