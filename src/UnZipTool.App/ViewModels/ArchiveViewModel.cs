/*
 * Drives the archive page: LoadArchiveAsync checks the format, reads the entry list on a
 * thread-pool thread and fills Entries, while ExtractAsync creates the output folder and awaits
 * the service's extraction with a progress reporter and a cancellation token. IsExtracting is the
 * shared gate: while it is true, open and extract are disabled, cancel is enabled, and
 * LoadArchiveAsync returns at once. Progress and StatusText are the values the view binds to, and
 * every extraction outcome ends by setting StatusText.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UnZipTool.App.Models;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Services;

namespace UnZipTool.App.ViewModels;

/// <summary>压缩包页的视图模型：打开压缩包、解压、取消、进度与状态文案。</summary>
public partial class ArchiveViewModel : ObservableObject
{
    private readonly IArchiveService _archiveService;
    /// <summary>
    /// Non-null only while an extraction runs: it is created just before the service call and
    /// disposed and cleared in the finally block, so Cancel outside a run does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    /// <summary>快速解压针对的压缩包路径（通常是拖进来的那一个）。</summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractCommand))]
    private string? _archivePath;

    /// <summary>
    /// Changing this re-queries all three commands, so the open, extract and cancel buttons flip
    /// together when a run starts or ends.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    private bool _isExtracting;

    /// <summary>解压进度，范围 0~100（供进度条绑定）。</summary>
    [ObservableProperty]
    private double _progress;

    /// <summary>底部状态栏文案。</summary>
    [ObservableProperty]
    private string _statusText = "拖拽或选择一个压缩包开始（zip / rar / 7z / tar.gz / tar.bz2 / tar.xz）";

    /// <summary>压缩包内条目列表（解压前由 <see cref="LoadArchiveAsync"/> 填充）。</summary>
    public ObservableCollection<ArchiveEntry> Entries { get; } = new();

    public ArchiveViewModel(IArchiveService? archiveService = null)
    {
        // With no service given, the view model builds its own ArchiveService.
        _archiveService = archiveService ?? new ArchiveService();
    }

    private bool CanOpen() => !IsExtracting && !string.IsNullOrWhiteSpace(ArchivePath);

    private bool CanExtract() => !IsExtracting && !string.IsNullOrWhiteSpace(ArchivePath);

    private bool CanCancel() => IsExtracting;

    /// <summary>
    /// The null-forgiving ArchivePath relies on CanOpen, which rejects a blank path before this can
    /// run.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task OpenAsync() => LoadArchiveAsync(ArchivePath!);

    /// <summary>开始后台解压；<paramref name="targetDirectory"/> 为 null 时解压到压缩包旁的 "&lt;压缩包名&gt;_解压后" 文件夹。</summary>
    [RelayCommand(CanExecute = nameof(CanExtract))]
    private async Task ExtractAsync(string? targetDirectory = null)
    {
        var archivePath = ArchivePath!;
        // A blank target falls back to the default folder, e.g. C:\a\b.zip gives C:\a\b_解压后.
        var outputDirectory = string.IsNullOrWhiteSpace(targetDirectory)
            ? BuildOutputDirectory(archivePath)
            : targetDirectory;

        try
        {
            // This runs before IsExtracting is set, so a failure here leaves the page idle and
            // only changes the status text.
            Directory.CreateDirectory(outputDirectory);
        }
        catch (Exception ex)
        {
            StatusText = "无法创建输出目录：" + ex.Message;
            return;
        }

        IsExtracting = true;
        Progress = 0;
        _cts = new CancellationTokenSource();
        // Captured on the calling thread so the progress callback can queue its updates back onto
        // the UI thread.
        var dispatcher = Application.Current.Dispatcher;
        var progress = new Progress<double>(percent =>
        {
            // Progress<T> already posts to the context it was created on; BeginInvoke also puts
            // the update on the UI thread when that context is absent, and queues it instead of
            // blocking the worker. Being queued twice, a late report can run after the run has
            // ended; it is dropped then, so it cannot undo the final 100 and status text.
            dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsExtracting) return;
                Progress = percent;
                StatusText = $"正在解压（{percent:F0}%）…";
            }));
        });

        try
        {
            await _archiveService.ExtractToDirectoryAsync(archivePath, outputDirectory, progress, _cts.Token);
            Progress = 100;
            StatusText = "解压完成！输出目录：" + outputDirectory;
        }
        catch (OperationCanceledException)
        {
            // After a cancel, Progress keeps the last reported value and only the text changes.
            StatusText = "已取消解压。";
        }
        catch (ArchiveServiceException ex)
        {
            // Service errors and any other exception produce the same message.
            StatusText = "解压失败：" + ex.Message;
        }
        catch (Exception ex)
        {
            StatusText = "解压失败：" + ex.Message;
        }
        finally
        {
            IsExtracting = false;
            // Disposed and nulled together so a later Cancel finds null instead of a disposed
            // source.
            _cts?.Dispose();
            _cts = null;
        }
    }

    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>读取压缩包目录并填充到 <see cref="Entries"/> 列表。失败时状态栏给人话。</summary>
    public async Task LoadArchiveAsync(string path)
    {
        // A call during extraction or with a blank path is ignored and leaves the status text
        // unchanged.
        if (IsExtracting || string.IsNullOrWhiteSpace(path))
        {
            return;
        }

        // An unsupported file leaves ArchivePath and Entries as they were.
        if (!_archiveService.IsSupportedFile(path))
        {
            StatusText = "不支持的格式：" + Path.GetFileName(path) +
                         "（支持 zip / rar / 7z / tar / tar.gz / tar.bz2 / tar.xz）";
            return;
        }

        // Set before the read, so even when opening fails the new path stays selected and the
        // commands are enabled for it.
        ArchivePath = path;
        Progress = 0;

        try
        {
            // The archive is read off the UI thread, and the await resumes on the caller's
            // context, where Entries is changed.
            var entryInfos = await Task.Run(() => _archiveService.OpenArchive(path));
            // Cleared only after the read succeeds, so the old list stays visible while loading.
            Entries.Clear();
            foreach (var info in entryInfos)
            {
                Entries.Add(ToUiEntry(info));
            }

            var totalBytes = entryInfos.Sum(e => e.Size);
            StatusText = $"已就绪：{Path.GetFileName(path)}（共 {entryInfos.Count} 个文件，合计 {FormatSize(totalBytes)}）";
        }
        catch (ArchiveServiceException ex)
        {
            // Only ArchiveServiceException is handled here, and any other exception propagates to
            // the caller.
            Entries.Clear();
            StatusText = "打开失败：" + ex.Message;
        }
    }

    private static ArchiveEntry ToUiEntry(Core.Models.ArchiveEntryInfo info)
        => new(info.FileName, info.Size, info.CompressedSize, info.ModifiedTime);

    /// <summary>默认输出目录：压缩包所在目录下，名为 "&lt;压缩包名（去掉最后一个扩展名）&gt;_解压后" 的文件夹。</summary>
    private static string BuildOutputDirectory(string archivePath)
    {
        // When the path has no directory part, for example a root path, the desktop is used
        // instead.
        var directory = Path.GetDirectoryName(archivePath)
                        ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        // Only the last extension is removed, so a.tar.gz gives a.tar_解压后.
        var baseName = Path.GetFileNameWithoutExtension(archivePath);

        return Path.Combine(directory, baseName + "_解压后");
    }

    /// <summary>
    /// Uses binary thresholds: 1,572,864 bytes is at least 1 &lt;&lt; 20 and shows as 1.50 MB,
    /// while 1,500 bytes shows as 1.5 KB.
    /// </summary>
    private static string FormatSize(long bytes) => bytes switch
    {
        >= 1 << 30 => $"{bytes / (double)(1 << 30):F2} GB",
        >= 1 << 20 => $"{bytes / (double)(1 << 20):F2} MB",
        >= 1 << 10 => $"{bytes / 1024.0:F1} KB",
        _ => $"{bytes} B",
    };
}
