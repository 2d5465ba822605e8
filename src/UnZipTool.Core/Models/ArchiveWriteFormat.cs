/*
 * Lists the formats and strength levels accepted when creating archives, and maps each format to
 * an interface label and a file extension. DisplayName exists both as an extension method and as a
 * plain static method, and the extension method forwards to the static one. All fixes the order in
 * which formats are offered.
 */
namespace UnZipTool.Core.Models;

/// <summary>
/// 支持写入（创建）的压缩格式。
/// </summary>
public enum ArchiveWriteFormat
{
    Zip,      // .zip
    Tar,      // .tar（无压缩的 tarball）
    TarGz,    // .tar.gz（gzip）
    TarBz2,   // .tar.bz2（bzip2）
    Gz,       // .gz（单文件 gzip）
}

/// <summary>
/// 压缩强度：决定压缩率与速度之间的取舍。
/// </summary>
public enum ArchiveCompressionLevel
{
    Store,    // 仅存储：不压缩
    Fastest,  // 最快
    Normal,   // 标准（默认）
    Best      // 最好：更慢但压得更小
}

/// <summary>
/// 压缩写入支持：供界面使用的显示名查询。
/// </summary>
public static class ArchiveWriteFormatDisplay
{
    public static string DisplayName(this ArchiveWriteFormat format) =>
        ArchiveWriteFormats.DisplayName(format);
}

public static class ArchiveWriteFormats
{
    /// <summary>
    /// Values outside the enum fall back to ToString, which yields the number for a cast integer.
    /// </summary>
    public static string DisplayName(ArchiveWriteFormat format) => format switch
    {
        ArchiveWriteFormat.Zip => "ZIP（.zip，兼容性最好）",
        ArchiveWriteFormat.Tar => "TAR（.tar，仅打包不压缩）",
        ArchiveWriteFormat.TarGz => "tar.gz（.tar.gz）",
        ArchiveWriteFormat.TarBz2 => "tar.bz2（.tar.bz2）",
        ArchiveWriteFormat.Gz => "gz（.gz，仅单文件）",
        _ => format.ToString()
    };

    /// <summary>
    /// Unknown values get .zip, and TarGz yields the double suffix .tar.gz as one string.
    /// </summary>
    public static string Extension(ArchiveWriteFormat format) => format switch
    {
        ArchiveWriteFormat.Zip => ".zip",
        ArchiveWriteFormat.Tar => ".tar",
        ArchiveWriteFormat.TarGz => ".tar.gz",
        ArchiveWriteFormat.TarBz2 => ".tar.bz2",
        ArchiveWriteFormat.Gz => ".gz",
        _ => ".zip"
    };

    /// <summary>是否只允许单个文件（gz 不能直接打包目录）。</summary>
    public static bool IsSingleFileOnly(ArchiveWriteFormat format) => format == ArchiveWriteFormat.Gz;

    /// <summary>
    /// Puts TarGz and TarBz2 before Tar, unlike the enum's declaration order.
    /// </summary>
    public static IReadOnlyList<ArchiveWriteFormat> All { get; } =
    [
        ArchiveWriteFormat.Zip, ArchiveWriteFormat.TarGz, ArchiveWriteFormat.TarBz2,
        ArchiveWriteFormat.Tar, ArchiveWriteFormat.Gz,
    ];
}
