/*
 * Tests reading and extracting archives. It builds a zip with ZipFile and a tar.gz with TarWriter
 * over GZipStream, then checks that ArchiveService lists and extracts each one. It also checks
 * that missing, unsupported and corrupt files raise the matching exceptions. SyncProgress reports
 * on the calling thread, so every progress value is collected before the assertions run.
 */
using System.Formats.Tar;
using System.IO.Compression;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Services;

namespace UnZipTool.Core.Tests;

public sealed class ArchiveServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("uzt-extract-").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Fact]
    public async Task ExtractsZipAndTarGzWithSubfolders()
    {
        var zip = Path.Combine(_dir, "a.zip");
        // Disposing the ZipArchive at the end of this block writes its central directory, so the
        // file is complete before it is read.
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
        {
            using var writer = new StreamWriter(archive.CreateEntry("docs/readme.txt").Open());
            writer.Write("hello zip");
        }

        var tarGz = Path.Combine(_dir, "b.tar.gz");
        // Both layers are disposed before the file is opened, which flushes the tar and gzip data
        // to disk.
        using (var gzip = new GZipStream(File.Create(tarGz), CompressionLevel.Optimal))
        using (var tar = new TarWriter(gzip, TarEntryFormat.Ustar))
        {
            var entry = new UstarTarEntry(TarEntryType.RegularFile, "src/main.c")
            {
                DataStream = new MemoryStream("int main;"u8.ToArray()),
            };
            tar.WriteEntry(entry);
        }

        var service = new ArchiveService();
        foreach (var (path, name, content) in new[] { (zip, "docs/readme.txt", "hello zip"), (tarGz, "src/main.c", "int main;") })
        {
            var entries = service.OpenArchive(path);
            var only = Assert.Single(entries);
            Assert.Equal(name, only.FileName);
            // content.Length equals the byte size here because both strings are ASCII.
            Assert.Equal(content.Length, only.Size);

            var output = Path.Combine(_dir, Path.GetFileName(path) + "_out");
            var reports = new List<double>();
            await service.ExtractToDirectoryAsync(path, output, new SyncProgress(reports.Add));
            Assert.Equal(content, File.ReadAllText(Path.Combine(output, name)));
            // The last progress report must be 100, the finished percentage.
            Assert.Equal(100, reports.Last());
        }
    }

    [Fact]
    public void RefusesMissingUnsupportedAndCorruptFiles()
    {
        var service = new ArchiveService();
        Assert.Throws<ArchiveFileNotFoundException>(() => service.OpenArchive(Path.Combine(_dir, "missing.zip")));

        var text = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(text, "plain text");
        Assert.False(service.IsSupportedFile(text));
        // Suffix matching ignores case and looks only at the end of the name, so an upper-case
        // double extension still counts.
        Assert.True(service.IsSupportedFile("X.TAR.BZ2"));
        Assert.Throws<UnsupportedFormatException>(() => service.OpenArchive(text));

        // A .zip name with non-zip content passes the name check. This case therefore reaches the
        // content check, which must report corruption and name the file.
        var fakeZip = Path.Combine(_dir, "fake.zip");
        File.WriteAllText(fakeZip, "this is not a zip archive at all");
        var error = Assert.Throws<CorruptedArchiveException>(() => service.OpenArchive(fakeZip));
        Assert.Contains("fake.zip", error.Message);
    }
}

/// <summary>Reports on the calling thread, so a test sees every value before the call returns.</summary>
internal sealed class SyncProgress(Action<double> report) : IProgress<double>
{
    public void Report(double value) => report(value);
}
