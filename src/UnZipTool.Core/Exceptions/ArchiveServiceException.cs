/*
 * Defines the errors that the archive, compression and conversion services raise for the UI. Each
 * of the four subclasses builds its Chinese message from the archive's file name alone, so the
 * full path is left out of the text.
 */
namespace UnZipTool.Core.Exceptions;

/// <summary>
/// 压缩、解压与转换服务抛给界面的错误；Message 直接展示给用户，所以一律写成中文人话。
/// </summary>
public class ArchiveServiceException : Exception
{
    public ArchiveServiceException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// The underlying library error is kept as InnerException, while the message stays readable for
    /// the user.
    /// </summary>
    public ArchiveServiceException(string message, Exception? innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>压缩包文件不存在。</summary>
public sealed class ArchiveFileNotFoundException(string path)
    : ArchiveServiceException($"找不到文件：{Path.GetFileName(path)}");

/// <summary>压缩包已损坏或不完整。</summary>
public sealed class CorruptedArchiveException(string path, Exception innerException)
    : ArchiveServiceException($"压缩包「{Path.GetFileName(path)}」已损坏或不完整，无法读取。", innerException);

/// <summary>压缩包加了密码。</summary>
public sealed class ArchiveEncryptedException(string path, Exception innerException)
    : ArchiveServiceException($"压缩包「{Path.GetFileName(path)}」已加密，需要密码才能解压。", innerException);

/// <summary>不是受支持的压缩格式。</summary>
public sealed class UnsupportedFormatException(string path, Exception? innerException = null)
    : ArchiveServiceException(
        $"不支持的格式：{Path.GetFileName(path)}（支持 zip / rar / 7z / tar / tar.gz / tar.bz2 / tar.xz）",
        innerException);
