/*
 * Builds ZIP, tar, tar.gz, tar.bz2 or single-file gzip archives from a list of files and folders
 * on a background thread. CreateAsync validates the options first. CreateCore then sizes the job
 * with EstimateWorkload and writes through a SharpCompress writer into a sibling ".part" file.
 * That file is moved over the destination only after the writer has been disposed. Folders are
 * walked recursively by EnumerateFilesSafe, and progress is a share of estimated bytes, reported
 * in whole-percent steps and held below 100 until the end.
 */
using System.Collections.Generic;
using System.IO;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;
using SharpCompress.Common;
using SharpCompress.Compressors.Deflate;
using SharpCompress.Writers;
using SharpCompress.Writers.GZip;
using SharpCompress.Writers.Tar;
using SharpCompress.Writers.Zip;

namespace UnZipTool.Core.Services;

public sealed class ArchiveCreateService : IArchiveCreateService
{
    private const int BufferSize = 64 * 1024;

    /// <summary>
    /// Counts files and sums their sizes, walking folders recursively. Paths that are neither a
    /// file nor a folder are skipped, and a length that cannot be read counts as 0 bytes.
    /// Cancellation is checked before each source and each file, so a large folder can be abandoned
    /// midway.
    /// </summary>
    public (int EntryCount, long TotalBytes) EstimateWorkload(
        IReadOnlyList<string> sourcePaths,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);

        var count = 0;
        long bytes = 0;

        foreach (var path in sourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(path))
            {
                count++;
                bytes += SafeLength(path);
            }
            else if (Directory.Exists(path))
            {
                foreach (var file in EnumerateFilesSafe(path))
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    count++;
                    bytes += SafeLength(file);
                }
            }
        }

        return (count, bytes);
    }

    public async Task<ArchiveCreateResult> CreateAsync(
        ArchiveCreateOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(options);
        Validate(options);

        // Validation runs before the work leaves the calling thread, and because this is an async
        // method its ArgumentException still surfaces through the returned task. A token that is
        // already cancelled stops Task.Run from starting CreateCore at all.
        return await Task.Run(() => CreateCore(options, progress, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    private static void Validate(ArchiveCreateOptions options)
    {
        if (string.IsNullOrWhiteSpace(options.DestinationPath))
        {
            throw new ArgumentException("输出路径不能为空。", nameof(options));
        }

        if (options.SourcePaths.Count == 0)
        {
            throw new ArgumentException("至少要选择一个要压缩的文件或文件夹。", nameof(options));
        }

        // Only sources that exist right now are checked further; missing ones are ignored here and
        // skipped again at write time.
        var validSources = options.SourcePaths
            .Where(p => File.Exists(p) || Directory.Exists(p))
            .ToList();

        if (validSources.Count == 0)
        {
            throw new ArgumentException("所选的源文件或文件夹都不存在。", nameof(options));
        }

        // Single-file formats accept exactly one existing source, and it must be a file, not a
        // folder.
        if (ArchiveWriteFormats.IsSingleFileOnly(options.Format))
        {
            if (validSources.Count > 1 || validSources.Any(Directory.Exists))
            {
                throw new ArgumentException(
                    $"{ArchiveWriteFormats.DisplayName(options.Format)} 只能压缩单个文件，多个文件或文件夹请改用 ZIP 或 tar.gz。",
                    nameof(options));
            }
        }

        // Full paths are compared case-insensitively with a separator appended. For source
        // C:\data, the output C:\data\out.zip is refused, while C:\database.zip passes because it
        // does not start with C:\data\.
        var outputFull = Path.GetFullPath(options.DestinationPath);
        foreach (var source in validSources.Where(Directory.Exists))
        {
            var srcFull = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
            if (outputFull.StartsWith(srcFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException(
                    $"输出文件不能放在要压缩的文件夹里面（{Path.GetFileName(source)}），否则会把压缩包自己也压进去。请换一个位置。",
                    nameof(options));
            }
        }
    }

    private static ArchiveCreateResult CreateCore(
        ArchiveCreateOptions options,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // EstimateWorkload is an instance method, so a fresh service is created from this static
        // context. Its entry count and byte total are also the figures placed in the returned
        // result, not counts taken during the write pass.
        var (totalEntries, totalBytes) = new ArchiveCreateService().EstimateWorkload(options.SourcePaths, cancellationToken);
        // Sources that yield no enumerable files give zero entries, which is raised as an error
        // instead of producing an empty archive.
        if (totalEntries == 0)
        {
            throw new ArchiveServiceException("所选的文件夹里没有可压缩的文件。");
        }

        var destPath = Path.GetFullPath(options.DestinationPath);
        var destDir = Path.GetDirectoryName(destPath);
        if (!string.IsNullOrEmpty(destDir))
        {
            Directory.CreateDirectory(destDir);
        }

        // Writing into a side file leaves any existing archive at the destination untouched until
        // the new one is complete.
        var tempPath = destPath + ".part";

        try
        {
            WriteArchive(options, tempPath, totalBytes, progress, cancellationToken);
            // WriteArchive has already disposed the writer and the stream at this point. The temp
            // file is therefore closed and finalized, including the tar trailer written on close,
            // before it replaces the destination.
            File.Move(tempPath, destPath, overwrite: true);
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file, and the original
            // exception is rethrown.
            TryDelete(tempPath);
            throw;
        }

        // The archive size in the result is read from disk after the move.
        return new ArchiveCreateResult(destPath, totalEntries, totalBytes, new FileInfo(destPath).Length);
    }

    private static void WriteArchive(
        ArchiveCreateOptions options,
        string tempPath,
        long totalBytes,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Disposal runs in reverse order: the writer closes first, flushing and finalizing the
        // archive, and then the file stream closes.
        using var output = File.Create(tempPath);
        using var writer = CreateWriter(output, options);

        long written = 0;
        var lastReported = -1.0;

        // The root folder name is dropped only when the single source is a folder; with several
        // sources, each folder keeps its own name as a prefix.
        var soleDirSource =
            options.SourcePaths.Count == 1 && Directory.Exists(options.SourcePaths[0]);

        foreach (var source in options.SourcePaths)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(source))
            {
                WriteOne(writer, source, Path.GetFileName(source));
                // Progress advances by the file's length only after the whole file is written, so
                // it moves in whole-file steps.
                written += SafeLength(source);
                ReportProgress(progress, written, totalBytes, ref lastReported);
            }
            else if (Directory.Exists(source))
            {
                var root = new DirectoryInfo(source);
                var baseName = root.Name;
                var prefix = baseName + "/";

                foreach (var file in EnumerateFilesSafe(root.FullName))
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    // For root C:\photos and file C:\photos\2020\a.jpg, the relative path is
                    // 2020/a.jpg. That gives the entry photos/2020/a.jpg, or 2020/a.jpg when the
                    // root folder is left out. Backslashes become forward slashes in entry names.
                    var relative = Path.GetRelativePath(root.FullName, file).Replace('\\', '/');
                    var entryName = prefix + relative;
                    if (!options.IncludeRootFolder && soleDirSource)
                    {
                        entryName = relative;
                    }

                    WriteOne(writer, file, entryName);
                    written += SafeLength(file);
                    ReportProgress(progress, written, totalBytes, ref lastReported);
                }
            }
        }

        // Only this final call reports 100, because ReportProgress caps its values at 99.
        progress?.Report(100);
    }

    /// <summary>
    /// Streams one file into the archive under the given entry name, stamped with its last-write
    /// time. Permission and I/O failures become ArchiveServiceException with a message naming the
    /// file.
    /// </summary>
    private static void WriteOne(IWriter writer, string filePath, string entryName)
    {
        try
        {
            using var input = File.OpenRead(filePath);
            writer.Write(entryName, input, File.GetLastWriteTime(filePath));
        }
        catch (UnauthorizedAccessException ex)
        {
            throw new ArchiveServiceException($"没有权限读取 {Path.GetFileName(filePath)}。", ex);
        }
        catch (IOException ex)
        {
            throw new ArchiveServiceException($"{Path.GetFileName(filePath)} 正被其他程序占用，无法读取。请关闭后重试。", ex);
        }
    }

    /// <summary>
    /// Reports at most once per whole percent. With 1000 total bytes, 255 processed gives 25.5,
    /// which is reported and raises lastReported to 25; 258 then gives 25.8 and is skipped. A zero
    /// or negative total reports nothing here, leaving only the final 100.
    /// </summary>
    private static void ReportProgress(IProgress<double>? progress, long processed, long totalBytes, ref double lastReported)
    {
        if (progress is null || totalBytes <= 0)
        {
            return;
        }

        var current = processed * 100d / totalBytes;
        if (Math.Floor(current) > lastReported)
        {
            lastReported = Math.Floor(current);
            progress.Report(Math.Min(current, 99d));
        }
    }

    /// <summary>
    /// Picks the SharpCompress writer for the format. ZIP uses Deflate at the mapped level; the tar
    /// variants are plain, gzip or bzip2 and finalize on close. Gz is a single gzip stream whose
    /// level is the same mapping cast to int. Any other format throws ArgumentOutOfRangeException.
    /// </summary>
    private static IWriter CreateWriter(Stream output, ArchiveCreateOptions options)
    {
        return options.Format switch
        {
            ArchiveWriteFormat.Zip => WriterFactory.Open(
                output,
                ArchiveType.Zip,
                new ZipWriterOptions(CompressionType.Deflate)
                {
                    DeflateCompressionLevel = MapDeflate(options.Level),
                }),
            ArchiveWriteFormat.Tar => WriterFactory.Open(
                output,
                ArchiveType.Tar,
                new TarWriterOptions(CompressionType.None, finalizeArchiveOnClose: true)),
            ArchiveWriteFormat.TarGz => WriterFactory.Open(
                output,
                ArchiveType.Tar,
                new TarWriterOptions(CompressionType.GZip, finalizeArchiveOnClose: true)),
            ArchiveWriteFormat.TarBz2 => WriterFactory.Open(
                output,
                ArchiveType.Tar,
                new TarWriterOptions(CompressionType.BZip2, finalizeArchiveOnClose: true)),
            ArchiveWriteFormat.Gz => WriterFactory.Open(
                output,
                ArchiveType.GZip,
                new GZipWriterOptions { CompressionLevel = (int)MapDeflate(options.Level) }),
            _ => throw new ArgumentOutOfRangeException(nameof(options), options.Format, "不支持的输出格式。"),
        };
    }

    /// <summary>
    /// Fastest and Best map to the two Deflate extremes; any other level, including unlisted
    /// values, uses the library default.
    /// </summary>
    private static CompressionLevel MapDeflate(ArchiveCompressionLevel level) =>
        level switch
        {
            ArchiveCompressionLevel.Fastest => CompressionLevel.BestSpeed,
            ArchiveCompressionLevel.Best => CompressionLevel.BestCompression,
            _ => CompressionLevel.Default,
        };

    /// <summary>
    /// Lists all files under a folder recursively. As an iterator it does nothing until enumerated.
    /// An access error when starting yields no files, and an access error during a step skips that
    /// step and tries the next one.
    /// </summary>
    private static IEnumerable<string> EnumerateFilesSafe(string directory)
    {
        IEnumerable<string> enumerable;
        try
        {
            enumerable = Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories);
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }

        using var enumerator = enumerable.GetEnumerator();
        while (true)
        {
            string current;
            try
            {
                if (!enumerator.MoveNext())
                {
                    yield break;
                }

                current = enumerator.Current;
            }
            catch (UnauthorizedAccessException)
            {
                continue;
            }

            yield return current;
        }
    }

    /// <summary>
    /// Returns 0 when the length cannot be read, so totals and progress undercount instead of
    /// aborting.
    /// </summary>
    private static long SafeLength(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return 0;
        }
    }

    /// <summary>
    /// Best-effort removal after a failed write, so that the exception the caller sees stays the
    /// original one.
    /// </summary>
    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 临时文件清理失败不影响主流程
        }
    }
}
