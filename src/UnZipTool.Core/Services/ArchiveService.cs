/*
 * Lists and extracts archives through SharpCompress, first with the random-access archive API and,
 * when needed, with the forward-only reader. Two kinds of file take the reader path: those whose
 * name marks a compressed tar but that open as GZip, and those the archive factory cannot
 * identify. Both public operations check the path and that the file exists. They map library
 * exceptions to the application's corrupted, encrypted and unsupported-format exceptions.
 * Extraction runs on a thread pool thread and reports progress by entry count.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Formats;
using UnZipTool.Core.Models;
using SharpCompress;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace UnZipTool.Core.Services;

/// <summary>ZIP / RAR / 7z / TAR 及常见压缩 tar 的读取与解压封装。</summary>
public sealed class ArchiveService : IArchiveService
{
    /// <summary>
    /// Lowercase name endings treated as compressed tar; they are consulted only when the archive
    /// factory has opened the file as GZip.
    /// </summary>
    private static readonly string[] CompressedTarSuffixes =
    {
        ".tar.gz", ".tgz", ".taz",
        ".tar.bz2", ".tbz", ".tbz2", ".tb2", ".tz2",
        ".tar.xz", ".txz",
    };

    /// <summary>
    /// Message text matched by IsUnknownFormatError, so the reader fallback depends on the library
    /// using this exact wording.
    /// </summary>
    private const string UnknownFormatMessage = "Cannot determine compressed stream type";

    public bool IsSupportedFile(string filePath) =>
        ArchiveFormatDetector.IsSupportedExtension(filePath);

    public IReadOnlyList<ArchiveEntryInfo> OpenArchive(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ThrowIfFileMissing(path);
        ArchiveFormatDetector.Detect(path);

        try
        {
            using var archive = ArchiveFactory.Open(path);

            // A compressed tar opened as GZip is listed through the reader, which walks the
            // entries one by one.
            if (archive.Type == ArchiveType.GZip && IsCompressedTarName(path))
            {
                return ListEntriesWithReader(path);
            }

            // Directory entries are dropped, so only files are listed.
            return archive.Entries
                .Where(entry => !entry.IsDirectory)
                .Select(ToEntryInfo)
                .ToArray();
        }
        catch (InvalidOperationException ex) when (IsUnknownFormatError(ex))
        {
            // An unrecognized format gets a second try with the reader, which throws
            // UnsupportedFormatException if it fails too.
            return ListEntriesWithReader(path);
        }
        catch (InvalidFormatException ex)
        {
            throw new CorruptedArchiveException(path, ex);
        }
        catch (IncompleteArchiveException ex)
        {
            throw new CorruptedArchiveException(path, ex);
        }
        catch (IOException ex)
        {
            throw new CorruptedArchiveException(path, ex);
        }
    }

    public async Task ExtractToDirectoryAsync(
        string archivePath,
        string destDir,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(destDir);
        ThrowIfFileMissing(archivePath);
        ArchiveFormatDetector.Detect(archivePath);

        await Task.Run(() => ExtractCore(archivePath, destDir, progress, cancellationToken), cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// The destination folder is created first. The same GZip-name and unknown-format checks as in
    /// OpenArchive then choose between entry-by-entry extraction and the reader.
    /// </summary>
    private static void ExtractCore(string archivePath, string destDir, IProgress<double>? progress, CancellationToken ct)
    {
        Directory.CreateDirectory(destDir);

        try
        {
            using var archive = ArchiveFactory.Open(archivePath);

            if (archive.Type == ArchiveType.GZip && IsCompressedTarName(archivePath))
            {
                ExtractWithReader(archivePath, destDir, progress, ct);
                return;
            }

            ExtractWithArchiveEntries(archive, destDir, progress, ct);
        }
        catch (InvalidOperationException ex) when (IsUnknownFormatError(ex))
        {
            ExtractWithReader(archivePath, destDir, progress, ct);
        }
        catch (InvalidFormatException ex)
        {
            throw new CorruptedArchiveException(archivePath, ex);
        }
        catch (IncompleteArchiveException ex)
        {
            throw new CorruptedArchiveException(archivePath, ex);
        }
        catch (CryptographicException ex)
        {
            // Encryption errors become ArchiveEncryptedException, kept apart from the
            // corrupted-archive mapping.
            throw new ArchiveEncryptedException(archivePath, ex);
        }
        catch (IOException ex)
        {
            throw new CorruptedArchiveException(archivePath, ex);
        }
    }

    /// <summary>
    /// Progress counts entries, not bytes: with 4 files it reports 0, 25, 50, 75 and 100. With no
    /// files it reports 100 at once.
    /// </summary>
    private static void ExtractWithArchiveEntries(IArchive archive, string destDir, IProgress<double>? progress, CancellationToken ct)
    {
        var fileEntries = archive.Entries.Where(entry => !entry.IsDirectory).ToArray();
        if (fileEntries.Length == 0)
        {
            progress?.Report(100);
            return;
        }

        progress?.Report(0);
        var options = BuildExtractionOptions();
        var throttleMs = ReadThrottleMs();

        for (var index = 0; index < fileEntries.Length; index++)
        {
            ct.ThrowIfCancellationRequested();
            fileEntries[index].WriteToDirectory(destDir, options);
            if (throttleMs > 0)
            {
                Thread.Sleep(throttleMs);
            }

            progress?.Report((index + 1) * 100d / fileEntries.Length);
        }
    }

    /// <summary>
    /// Reads a delay in milliseconds from the environment. A missing, non-numeric, zero or negative
    /// value gives 0, which disables the pause after each entry.
    /// </summary>
    private static int ReadThrottleMs()
    {
        var value = Environment.GetEnvironmentVariable("UZIPTOOL_TEST_THROTTLE_MS");
        return int.TryParse(value, out var ms) && ms > 0 ? ms : 0;
    }

    /// <summary>
    /// A forward-only reader cannot give the entry count in advance. A first pass therefore counts
    /// non-directory entries to get the progress denominator, and a second pass on a freshly opened
    /// stream extracts them.
    /// </summary>
    private static void ExtractWithReader(string archivePath, string destDir, IProgress<double>? progress, CancellationToken ct)
    {
        try
        {
            var totalFiles = 0;
            using (var scanStream = File.OpenRead(archivePath))
            using (var scanReader = ReaderFactory.Open(scanStream))
            {
                while (scanReader.MoveToNextEntry())
                {
                    ct.ThrowIfCancellationRequested();
                    if (!scanReader.Entry.IsDirectory)
                    {
                        totalFiles++;
                    }
                }
            }

            if (totalFiles == 0)
            {
                progress?.Report(100);
                return;
            }

            progress?.Report(0);
            var options = BuildExtractionOptions();
            var extractedFiles = 0;

            using var stream = File.OpenRead(archivePath);
            using var reader = ReaderFactory.Open(stream);
            while (reader.MoveToNextEntry())
            {
                ct.ThrowIfCancellationRequested();
                if (reader.Entry.IsDirectory)
                {
                    continue;
                }

                reader.WriteEntryToDirectory(destDir, options);
                extractedFiles++;
                progress?.Report(extractedFiles * 100d / totalFiles);
            }
        }
        catch (InvalidOperationException ex) when (IsUnknownFormatError(ex))
        {
            // This path has no further fallback, so an unknown format is reported as unsupported.
            throw new UnsupportedFormatException(archivePath, ex);
        }
        catch (InvalidFormatException ex)
        {
            throw new CorruptedArchiveException(archivePath, ex);
        }
        catch (CryptographicException ex)
        {
            throw new ArchiveEncryptedException(archivePath, ex);
        }
        catch (IOException ex)
        {
            throw new CorruptedArchiveException(archivePath, ex);
        }
    }

    /// <summary>
    /// Same reader walk as extraction, but it only collects file entries.
    /// </summary>
    private static IReadOnlyList<ArchiveEntryInfo> ListEntriesWithReader(string path)
    {
        try
        {
            using var stream = File.OpenRead(path);
            using var reader = ReaderFactory.Open(stream);
            var entries = new List<ArchiveEntryInfo>();
            while (reader.MoveToNextEntry())
            {
                if (!reader.Entry.IsDirectory)
                {
                    entries.Add(ToEntryInfo(reader.Entry));
                }
            }

            return entries;
        }
        catch (InvalidOperationException ex) when (IsUnknownFormatError(ex))
        {
            throw new UnsupportedFormatException(path, ex);
        }
        catch (InvalidFormatException ex)
        {
            throw new CorruptedArchiveException(path, ex);
        }
        catch (IOException ex)
        {
            throw new CorruptedArchiveException(path, ex);
        }
    }

    /// <summary>
    /// Rebuilds the folder structure from entry paths, overwrites existing files and keeps entry
    /// timestamps.
    /// </summary>
    private static ExtractionOptions BuildExtractionOptions() =>
        new() { ExtractFullPath = true, Overwrite = true, PreserveFileTime = true };

    private static ArchiveEntryInfo ToEntryInfo(IEntry entry)
    {
        // A null key becomes an empty name, and a missing modification time stays null.
        var fullName = entry.Key ?? string.Empty;
        return new ArchiveEntryInfo(
            fullName,
            entry.Size,
            entry.CompressedSize,
            entry.LastModifiedTime is { } modified ? new DateTimeOffset(modified) : null);
    }

    /// <summary>
    /// Matching is case-insensitive through lowercasing: Backup.TGZ becomes backup.tgz and matches
    /// .tgz.
    /// </summary>
    private static bool IsCompressedTarName(string path)
    {
        var name = Path.GetFileName(path).ToLowerInvariant();
        return CompressedTarSuffixes.Any(suffix => name.EndsWith(suffix, StringComparison.Ordinal));
    }

    private static bool IsUnknownFormatError(InvalidOperationException ex) =>
        ex.Message.Contains(UnknownFormatMessage, StringComparison.Ordinal);

    private static void ThrowIfFileMissing(string path)
    {
        if (!File.Exists(path))
        {
            throw new ArchiveFileNotFoundException(path);
        }
    }
}
