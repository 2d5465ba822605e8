/*
 * Declares the contracts for reading and extracting archives, creating archives and converting
 * images; the Core service named in each summary implements them.
 */
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>读取与解压压缩包，见 <see cref="ArchiveService"/>。</summary>
public interface IArchiveService
{
    bool IsSupportedFile(string filePath);

    IReadOnlyList<ArchiveEntryInfo> OpenArchive(string path);

    /// <summary>
    /// Progress and cancellation are optional; the tests show extraction reporting a percentage
    /// that ends at 100.
    /// </summary>
    Task ExtractToDirectoryAsync(
        string archivePath,
        string destDir,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>创建压缩包，见 <see cref="ArchiveCreateService"/>。</summary>
public interface IArchiveCreateService
{
    (int EntryCount, long TotalBytes) EstimateWorkload(
        IReadOnlyList<string> sourcePaths,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// The tests show that invalid sources or destinations raise ArgumentException, and that
    /// cancellation leaves neither the archive nor its .part file behind.
    /// </summary>
    Task<ArchiveCreateResult> CreateAsync(
        ArchiveCreateOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

/// <summary>图片格式转换与合成 PDF，见 <see cref="ImageConverter"/>。</summary>
public interface IImageConverter
{
    /// <summary>按扩展名判断能否读入。</summary>
    bool CanRead(string path);

    ImageConvertResult Convert(ImageConvertOptions options);

    ImageConvertResult MergeToPdf(IReadOnlyList<string> sourcePaths, string destinationPath);
}
