/*
 * Tests archive creation against a throwaway folder tree. Each result is read back through
 * ArchiveService, so the written entry names are checked as well as the file's existence. The
 * constructor builds photos/2024/a.txt (4 bytes), photos/b.txt (2 bytes) and notes.txt (5 bytes):
 * three files, 11 bytes in all. Dispose removes the whole temp directory.
 */
using UnZipTool.Core.Models;
using UnZipTool.Core.Services;

namespace UnZipTool.Core.Tests;

public sealed class ArchiveCreateServiceTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own uniquely named temp directory, so tests never share files.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("uzt-create-").FullName;
    private readonly string _folder;
    private readonly string _file;

    public ArchiveCreateServiceTests()
    {
        _folder = Path.Combine(_dir, "photos");
        Directory.CreateDirectory(Path.Combine(_folder, "2024"));
        File.WriteAllText(Path.Combine(_folder, "2024", "a.txt"), "aaaa");
        File.WriteAllText(Path.Combine(_folder, "b.txt"), "bb");
        _file = Path.Combine(_dir, "notes.txt");
        File.WriteAllText(_file, "notes");
    }

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    [Theory]
    [InlineData(ArchiveWriteFormat.Zip)]
    [InlineData(ArchiveWriteFormat.TarBz2)]
    public async Task PacksFolderAndFileThatExtractReadsBack(ArchiveWriteFormat format)
    {
        var destination = Path.Combine(_dir, "out", "pack" + ArchiveWriteFormats.Extension(format));
        var options = new ArchiveCreateOptions([_folder, _file], destination, format, ArchiveCompressionLevel.Best);

        var result = await new ArchiveCreateService().CreateAsync(options);

        // Three files and 4 + 2 + 5 = 11 source bytes, whatever the format.
        Assert.Equal(3, result.EntryCount);
        Assert.Equal(11, result.SourceBytes);
        Assert.Equal(new FileInfo(destination).Length, result.ArchiveBytes);
        // Order() makes the comparison independent of the order in which the writer stored the
        // entries.
        var names = new ArchiveService().OpenArchive(destination).Select(e => e.FileName).Order();
        Assert.Equal(["notes.txt", "photos/2024/a.txt", "photos/b.txt"], names);
    }

    [Fact]
    public async Task WithoutRootFolderOnlyASoleFolderLosesItsPrefix()
    {
        var other = Path.Combine(_dir, "music");
        Directory.CreateDirectory(other);
        File.WriteAllText(Path.Combine(other, "b.txt"), "other b");
        var service = new ArchiveCreateService();
        var sole = Path.Combine(_dir, "sole.zip");
        var both = Path.Combine(_dir, "both.zip");

        await service.CreateAsync(new ArchiveCreateOptions([_folder], sole, IncludeRootFolder: false));
        await service.CreateAsync(new ArchiveCreateOptions([_folder, other], both, IncludeRootFolder: false));

        var archives = new ArchiveService();
        Assert.Equal(["2024/a.txt", "b.txt"], archives.OpenArchive(sole).Select(e => e.FileName).Order());
        // With two folders each keeps its name as a prefix; without the prefixes, both b.txt
        // entries would share one name.
        Assert.Equal(["music/b.txt", "photos/2024/a.txt", "photos/b.txt"], archives.OpenArchive(both).Select(e => e.FileName).Order());
    }

    [Fact]
    public async Task RefusesInvalidSourcesAndDestinations()
    {
        var service = new ArchiveCreateService();
        var gz = Path.Combine(_dir, "x.gz");
        // The refused cases are a folder into single-stream .gz, two files into .gz, a source that
        // does not exist, and a destination inside the folder being packed.
        var refused = new[]
        {
            new ArchiveCreateOptions([_folder], gz, ArchiveWriteFormat.Gz),
            new ArchiveCreateOptions([_file, Path.Combine(_folder, "b.txt")], gz, ArchiveWriteFormat.Gz),
            new ArchiveCreateOptions([Path.Combine(_dir, "gone")], Path.Combine(_dir, "x.zip")),
            new ArchiveCreateOptions([_folder], Path.Combine(_folder, "self.zip")),
        };

        foreach (var options in refused)
        {
            await Assert.ThrowsAsync<ArgumentException>(() => service.CreateAsync(options));
        }

        // Refusal must happen before anything is written, so no .gz or .zip file appears anywhere
        // under the temp directory.
        Assert.Empty(Directory.EnumerateFiles(_dir, "*.gz").Concat(Directory.EnumerateFiles(_dir, "*.zip", SearchOption.AllDirectories)));
    }

    [Fact]
    public async Task CancelledRunLeavesNoArchiveOrPartFile()
    {
        var destination = Path.Combine(_dir, "cancelled.zip");
        using var cts = new CancellationTokenSource();
        // Cancels after the first file is written, so the run stops half-way through the .part file.
        var progress = new SyncProgress(_ => cts.Cancel());

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() =>
            new ArchiveCreateService().CreateAsync(new ArchiveCreateOptions([_folder], destination), progress, cts.Token));

        // After cancellation, neither the final archive nor its .part staging file may remain.
        Assert.False(File.Exists(destination));
        Assert.False(File.Exists(destination + ".part"));
    }
}
