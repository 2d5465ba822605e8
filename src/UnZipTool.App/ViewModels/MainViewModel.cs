/*
 * Backs a WPF window with four mutually exclusive workspaces: extracting archives, creating
 * archives, converting documents and converting images. Each workspace keeps its own list and
 * options and hands the real work to an injected service, after first asking the license store's
 * free-tier policy whether the batch is allowed. All long jobs share IsBusy, the single _cts
 * cancellation source, the progress and status properties, and the ExtractionCompleted event that
 * the view listens to for result dialogs. Command availability depends on IsBusy and on list or
 * path state, so every change to that state must be followed by a CanExecute notification. License
 * changes re-raise change notifications for all license-derived display properties.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using UnZipTool.Core.Models;
using UnZipTool.Core.Services;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Licensing;

namespace UnZipTool.App.ViewModels;

public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Opens archive listings and extracts them; when no service is passed to the constructor, a
    /// default ArchiveService is created.
    /// </summary>
    private readonly IArchiveService _archiveService;
    /// <summary>
    /// Single source for licensed state, entitlement details and the free-tier Policy used by every
    /// quota check; its Changed event is re-raised as property notifications in the constructor.
    /// </summary>
    private readonly LicenseStore _license;

    // 当前正在执行的任务的取消源
    private CancellationTokenSource? _cts;

    /// <summary>
    /// Set by LoadFileAsync only after the format check passes; Open, ExtractHere and
    /// ExtractToDesktop all read it in CanExecute, so each is re-evaluated when it changes.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractHereCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractToDesktopCommand))]
    private string? _archiveFilePath;

    /// <summary>
    /// Filled by BuildOutputDirectory after each successful open; only ExtractHere requires it,
    /// since ExtractToDesktop builds its own target.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ExtractHereCommand))]
    private string? _outputDirectory;

    /// <summary>
    /// True for the whole run of any extract, create or convert job, so every job command is
    /// re-evaluated when it flips. Queued progress callbacks also check it and drop their report
    /// once it is false again.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(OpenCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractHereCommand))]
    [NotifyCanExecuteChangedFor(nameof(ExtractToDesktopCommand))]
    [NotifyCanExecuteChangedFor(nameof(CancelCommand))]
    [NotifyCanExecuteChangedFor(nameof(CreateArchiveCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConvertFilesCommand))]
    [NotifyCanExecuteChangedFor(nameof(ConvertImagesCommand))]
    private bool _isBusy;

    /// <summary>
    /// Percent in the 0–100 range, written by progress callbacks or loop counters and forced to 100
    /// on success.
    /// </summary>
    [ObservableProperty]
    private double _progressValue;

    /// <summary>
    /// Text form of ProgressValue, rounded to a whole percent with F0, so 66.67 shows as "67%".
    /// </summary>
    [ObservableProperty]
    private string _progressText = "0%";

    // 首次启动与解压模式下的空闲提示。
    private const string ExtractIdleHint = "拖拽压缩包到虚线区域，或点击“浏览”选择文件";
    /// <summary>
    /// The four idle hints are chosen by IdleHintFor from the current workspace, which may append
    /// the free-tier limit for that operation.
    /// </summary>
    private const string ImageIdleHint = "点「添加图片」选择要转换的图片；支持 PNG / JPG / BMP / GIF / TIFF，无需安装任何额外软件。";
    private const string ConvertIdleHint = "点「添加文件」选择要转换的文档；支持 Word / Excel / PPT / ODF / 图片，目标格式见下方。";
    private const string CreateIdleHint = "点「添加文件 / 添加文件夹」选择要压缩的内容，或直接把文件拖到窗口里。";

    /// <summary>
    /// Shared bottom status line; jobs, idle mode switches, engine refreshes and license actions
    /// all overwrite it, so the last writer wins.
    /// </summary>
    [ObservableProperty]
    private string _statusText = ExtractIdleHint;

    /// <summary>
    /// Listing from the most recent open; it is cleared when an open fails and is also passed to
    /// the extraction quota check.
    /// </summary>
    public ObservableCollection<ArchiveEntryInfo> Entries { get; } = new();

    /// <summary>
    /// Sums entry sizes through FormatSize; for example, three entries of 1024, 2048 and 512 bytes
    /// total 3584 bytes and show as "3.5 KB".
    /// </summary>
    public string EntriesSummary => Entries.Count == 0
        ? string.Empty
        : $"共 {Entries.Count} 项 · 合计 {FormatSize(Entries.Sum(entry => entry.Size))}";

    /// <summary>
    /// Not a generated property, so its change notification is raised by hand from the
    /// Entries.CollectionChanged handler in the constructor.
    /// </summary>
    public bool HasEntries => Entries.Count > 0;

    /// <summary>
    /// Raised for the outcome of every workspace, not only extraction, carrying the result kind and
    /// a message the view shows.
    /// </summary>
    public event EventHandler<ExtractionCompletedEventArgs>? ExtractionCompleted;

    // --- 四个工作区的共用状态。左侧模式大卡是唯一切换入口：解压 / 压缩 / 转换 / 图片。
    //     各项的限额见 FreeTierPolicy。---
    /// <summary>默认进入「解压」——这是所有人都一定用得到的那一个。</summary>
    [ObservableProperty]
    private bool _isExtractMode = true;

    /// <summary>
    /// The four mode flags are kept mutually exclusive by their generated change handlers calling
    /// ClearOtherModes.
    /// </summary>
    [ObservableProperty]
    private bool _isCreateMode;

    [ObservableProperty]
    private bool _isConvertMode;

    [ObservableProperty]
    private bool _isImageMode;

    // --- 「压缩」工作区 ---

    private readonly IArchiveCreateService _creator;

    /// <summary>
    /// Changed only through AddSourcePaths, RemoveSource and ClearSources, which raise HasSources,
    /// SourceSummary and the create command's CanExecute by hand.
    /// </summary>
    public ObservableCollection<string> SourcePaths { get; } = new();

    /// <summary>
    /// Filled with a default by AddSourcePaths when blank; CreateArchive stays disabled while it is
    /// blank.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(CreateArchiveCommand))]
    private string? _destinationPath;

    /// <summary>
    /// With no initializer this starts at the enum's default value; a change refreshes the format
    /// hint and the combo box wrapper SelectedFormatOption.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(FormatSummary))]
    [NotifyPropertyChangedFor(nameof(SelectedFormatOption))]
    private ArchiveWriteFormat _selectedFormat;

    /// <summary>
    /// Starts at Normal; SelectedLevelOption is the combo box wrapper over it.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedLevelOption))]
    private ArchiveCompressionLevel _selectedLevel = ArchiveCompressionLevel.Normal;

    /// <summary>「压缩」可选的全部输出格式。</summary>
    public IReadOnlyList<EnumOption<ArchiveWriteFormat>> AvailableFormats { get; } =
        ArchiveWriteFormats.All
            .Select(f => new EnumOption<ArchiveWriteFormat>(f, ArchiveWriteFormats.DisplayName(f)))
            .ToList();

    /// <summary>「压缩」可选的全部压缩等级。取值见 <see cref="ArchiveCompressionLevels"/>。</summary>
    public IReadOnlyList<EnumOption<ArchiveCompressionLevel>> AvailableLevels { get; } =
        new[] { ArchiveCompressionLevel.Fastest, ArchiveCompressionLevel.Normal, ArchiveCompressionLevel.Best }
            .Select(l => new EnumOption<ArchiveCompressionLevel>(l, ArchiveCompressionLevels.DisplayName(l)))
            .ToList();

    // --- 「转换」工作区：文档转换，作用与解压、压缩并列，各自独立 ---

    private readonly IDocumentConverter _converter;

    /// <summary>
    /// When blank, BuildConvertDestination writes each output next to its source file.
    /// </summary>
    [ObservableProperty]
    private string? _convertOutputDirectory;

    /// <summary>
    /// The chosen document target; RefreshAvailableConvertTargets moves it to the first offered
    /// target when the previous one is no longer offered.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ConvertTargetHint))]
    private DocumentTargetFormat _convertTarget;

    /// <summary>待转换的文件，见 <see cref="ConvertItem"/>。</summary>
    public ObservableCollection<ConvertItem> ConvertItems { get; } = new();

    /// <summary>所有可转换文件共有的目标格式。</summary>
    public ObservableCollection<DocumentTarget> AvailableConvertTargets { get; } = new();

    // --- 「图片」工作区：图片格式转换，零依赖 ---

    /// <summary>图片的零依赖转换；和文档转换、解压缩分属三个完全独立的工作区。</summary>
    private readonly IImageConverter _imageConverter;

    /// <summary>待转换的图片，见 <see cref="ImageItem"/>。</summary>
    public ObservableCollection<ImageItem> ImageItems { get; } = new();

    /// <summary>「图片」界面里「转换成什么格式」下拉框的选项，顺序沿用 <see cref="ImageFormats.All"/>。</summary>
    public IReadOnlyList<EnumOption<ImageTargetFormat>> AvailableImageFormats { get; } =
        ImageFormats.All
            .Select(f => new EnumOption<ImageTargetFormat>(f, ImageFormats.DisplayName(f)))
            .ToList();

    /// <summary>
    /// Defaults to JPEG; a change refreshes the format hint, the quality slider visibility and
    /// label, and the combo box wrapper.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageFormatSummary))]
    [NotifyPropertyChangedFor(nameof(IsQualityRelevant))]
    [NotifyPropertyChangedFor(nameof(ImageQualityLabel))]
    [NotifyPropertyChangedFor(nameof(SelectedImageFormatOption))]
    private ImageTargetFormat _selectedImageFormat = ImageTargetFormat.Jpeg;

    /// <summary>
    /// Passed unchanged into each ImageConvertOptions; it only affects lossy formats, per
    /// IsQualityRelevant.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ImageQualityLabel))]
    private int _imageQuality = 90;

    /// <summary>
    /// Width and height caps reach the converter only when LimitImageSize is on; otherwise null is
    /// passed and the image keeps its size.
    /// </summary>
    [ObservableProperty]
    private int? _imageMaxWidth = 1920;

    [ObservableProperty]
    private int? _imageMaxHeight = 1080;

    /// <summary>
    /// When blank, BuildImageDestination writes next to the source image.
    /// </summary>
    [ObservableProperty]
    private string? _imageOutputDirectory;

    /// <summary>「是否限制输出尺寸」开关；关掉时尺寸上限不限，图片按原尺寸输出。</summary>
    [ObservableProperty]
    private bool _limitImageSize;

    /// <summary>
    /// Every dependency is optional; a null argument is replaced by the default concrete service,
    /// so callers can inject substitutes selectively.
    /// </summary>
    public MainViewModel(
        IArchiveService? archiveService = null,
        LicenseStore? licenseStore = null,
        IArchiveCreateService? createService = null,
        IDocumentConverter? converter = null,
        IImageConverter? imageConverter = null)
    {
        _archiveService = archiveService ?? new ArchiveService();
        _license = licenseStore ?? new LicenseStore();
        _creator = createService ?? new ArchiveCreateService();
        _converter = converter ?? new DocumentConverter();
        _imageConverter = imageConverter ?? new ImageConverter();
        // Re-set here through IdleHintFor, because the field initializer only holds the bare hint,
        // while the free-tier limit note depends on the license store created above.
        StatusText = IdleHintFor(WorkOperation.Extract);

        // 用 HasEntries / EntriesSummary 通知视图刷新，避免 XAML 的 DataTrigger 对新增项显示滞后
        Entries.CollectionChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(EntriesSummary));
            OnPropertyChanged(nameof(HasEntries));
        };

        // Re-raises the same six license properties that RefreshLicenseState raises, but leaves
        // StatusText alone.
        _license.Changed += (_, _) =>
        {
            OnPropertyChanged(nameof(IsLicensed));
            OnPropertyChanged(nameof(LicenseStatusText));
            OnPropertyChanged(nameof(QuotaText));
            OnPropertyChanged(nameof(LicenseTooltip));
            OnPropertyChanged(nameof(CanActivate));
            OnPropertyChanged(nameof(CanDeactivate));
        };
    }

    public bool IsLicensed => _license.IsLicensed;

    /// <summary>
    /// Chooses between three cases: inactive shows the free edition, a Store entitlement shows its
    /// display name when present, and otherwise the license payload supplies licensee and plan.
    /// </summary>
    public string LicenseStatusText
    {
        get
        {
            EntitlementState entitlement = _license.Entitlement;
            if (!entitlement.IsActive)
            {
                return "免费版";
            }
            if (entitlement.Kind == EntitlementKind.MicrosoftStore)
            {
                return string.IsNullOrEmpty(entitlement.DisplayName)
                    ? "已解锁：Microsoft Store"
                    : "已解锁：" + entitlement.DisplayName;
            }
            // An active non-Store entitlement without a payload falls back to a generic licensed
            // label.
            LicensePayload? payload = _license.Current.Payload;
            if (payload == null)
            {
                return "已授权";
            }
            string planName = payload.PlanDisplayName;
            // The plan name is appended only when it is non-empty, for example licensee plus " · "
            // plus plan.
            return string.IsNullOrEmpty(planName)
                ? "已授权：" + payload.Licensee
                : "已授权：" + payload.Licensee + " · " + planName;
        }
    }

    /// <summary>
    /// Multi-line hover text: the quota text when inactive, otherwise the source and validity, plus
    /// optional detail or ID lines, joined with newlines.
    /// </summary>
    public string LicenseTooltip
    {
        get
        {
            EntitlementState entitlement = _license.Entitlement;
            if (!entitlement.IsActive)
            {
                return QuotaText;
            }
            if (entitlement.Kind == EntitlementKind.MicrosoftStore)
            {
                var storeLines = new List<string>
                {
                    "来源：Microsoft Store",
                    "授权：" + (entitlement.IsPerpetual
                        ? "永久有效"
                        : $"有效期至 {entitlement.ExpiresAt!.Value:yyyy-MM-dd}"),
                };
                // Store detail text is added only when it has visible characters.
                if (!string.IsNullOrWhiteSpace(entitlement.Detail))
                {
                    storeLines.Add(entitlement.Detail);
                }
                return string.Join("\n", storeLines);
            }

            LicensePayload payload = _license.Current.Payload!;
            var lines = new List<string>
            {
                "被授权人：" + payload.Licensee,
                "授权：" + payload.DescribeValidity(),
                "版本：" + payload.Edition,
            };
            // The license ID line is added only when the payload carries one.
            if (!string.IsNullOrWhiteSpace(payload.LicenseId))
            {
                lines.Add("编号：" + payload.LicenseId);
            }
            return string.Join("\n", lines);
        }
    }

    /// <summary>
    /// An unlimited policy reports all four modes as unlocked; the Store edition shows the limits
    /// without the clause that says activating removes them.
    /// </summary>
    public string QuotaText
    {
        get
        {
            if (_license.Policy.IsUnlimited)
            {
                return "已解锁：四个模式都不限量。";
            }
            return ProductEdition.Current.IsStoreEdition
                ? "免费版限额：" + _license.Policy.Describe() + "。"
                : "免费版：" + _license.Policy.Describe() + "。激活后解除限制。";
        }
    }

    /// <summary>
    /// Static pass-through, so it does not depend on the current license state.
    /// </summary>
    public string MachineId => LicenseStore.MachineId;

    /// <summary>授权里带的签发邮箱；没有时回落到默认联系邮箱。</summary>
    public string IssuerEmail
    {
        get
        {
            // Falls back to a fixed contact address when there is no payload or its issuer email
            // is blank.
            string? email = _license.Current.Payload?.IssuerEmail;
            return string.IsNullOrWhiteSpace(email) ? "support@mail.example" : email;
        }
    }

    /// <summary>
    /// Always opposites of each other, both driven by IsLicensed and re-raised on every license
    /// change.
    /// </summary>
    public bool CanActivate => !_license.IsLicensed;
    public bool CanDeactivate => _license.IsLicensed;

    /// <summary>设置窗口需要直接调用授权状态与安装/解绑能力。</summary>
    public LicenseStore License => _license;

    /// <summary>「打开」仅在空闲且已有压缩包路径时可用，防止误操作产生空事件。</summary>
    private bool CanOpen() => !IsBusy && !string.IsNullOrWhiteSpace(ArchiveFilePath);

    /// <summary>解压到当前输出目录前，需确保路径非空。</summary>
    private bool CanExtractHere() =>
        !IsBusy
        && !string.IsNullOrWhiteSpace(ArchiveFilePath)
        && !string.IsNullOrWhiteSpace(OutputDirectory);

    /// <summary>「解压到桌面」在任务空闲且已选择有效压缩包（ArchiveFilePath 非空）时可用，与「打开」共用同一选择条件。</summary>
    private bool CanExtractToDesktop() => !IsBusy && !string.IsNullOrWhiteSpace(ArchiveFilePath);

    /// <summary>取消按钮仅在任务运行中可用；非忙碌状态点击无意义。</summary>
    private bool CanCancel() => IsBusy;

    /// <summary>
    /// Reloads whatever path is currently in ArchiveFilePath through the same path as drag-and-drop
    /// or browse loading.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanOpen))]
    private Task OpenAsync() => LoadFileAsync(ArchiveFilePath!);

    [RelayCommand(CanExecute = nameof(CanExtractHere))]
    private Task ExtractHereAsync() => ExtractToAsync(OutputDirectory!);

    /// <summary>
    /// The target folder is the archive name without its last extension plus the same suffix
    /// BuildOutputDirectory uses, for example "data.tar.gz" gives "data.tar" plus the suffix on the
    /// desktop.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanExtractToDesktop))]
    private Task ExtractToDesktopAsync()
    {
        string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        string folderName = Path.GetFileNameWithoutExtension(ArchiveFilePath!) + "_解压后";
        string target = Path.Combine(desktop, folderName);

        return ExtractToAsync(target);
    }

    /// <summary>
    /// 请求取消当前任务。取消是非阻塞的：仅触发 CancellationToken。
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCancel))]
    private void Cancel() => _cts?.Cancel();

    /// <summary>
    /// Ignored while busy or for a blank path; an unsupported file only updates the status and
    /// leaves ArchiveFilePath unchanged. It does not set IsBusy, and only ArchiveServiceException
    /// is caught here.
    /// </summary>
    public async Task LoadFileAsync(string path)
    {
        if (IsBusy || string.IsNullOrWhiteSpace(path)) return;
        if (!_archiveService.IsSupportedFile(path))
        {
            StatusText = "不支持的格式：" + Path.GetFileName(path) + "（支持 zip / rar / 7z / tar / tar.gz / tar.bz2 / tar.xz）";
            return;
        }

        // The path is stored before opening, so the open and extract commands become available
        // even if the open then fails.
        ArchiveFilePath = path;
        ProgressValue = 0;
        ProgressText = "0%";

        try
        {
            // 打开本身是同步 I/O + 压缩索引解析，放后台线程以免锁 UI。
            IReadOnlyList<ArchiveEntryInfo> entries =
                await Task.Run(() => _archiveService.OpenArchive(path));

            // Runs after the await, back on the calling context, so the observable collection is
            // changed on the UI thread.
            Entries.Clear();
            foreach (ArchiveEntryInfo entry in entries) Entries.Add(entry);
            // The output folder is recomputed for every newly loaded archive, replacing any folder
            // chosen for the previous one.
            OutputDirectory = BuildOutputDirectory(path);

            // Total of the entry sizes reported by the service, formatted with FormatSize for the
            // ready message.
            long realSize = entries.Sum(e => e.Size);
            StatusText = $"已就绪：{Path.GetFileName(path)}（共 {entries.Count} 个文件，" +
                         $"合计 {FormatSize(realSize)}）";
        }
        catch (ArchiveServiceException ex)
        {
            Entries.Clear();
            StatusText = "打开失败：" + ex.Message;
        }
    }

    /// <summary>
    /// 解压核心：先做免费额度校验，
    /// 再解压到指定目录并填充 ProgressBar，最后通过 ExtractionCompleted 事件通知 View 弹窗提示。
    /// </summary>
    private async Task ExtractToAsync(string outputDirectory)
    {
        // The quota check runs before anything touches the disk, so a refused batch never creates
        // the output folder or sets IsBusy.
        QuotaCheck quota = CheckQuota();
        if (!quota.Allowed)
        {
            StatusText = quota.Reason;
            RaiseCompleted(ExtractionResult.QuotaExceeded, quota.Reason);
            return;
        }

        try
        {
            // Creating a folder that already exists does nothing, so re-extracting into the same
            // folder gets past this step.
            Directory.CreateDirectory(outputDirectory);
        }
        catch (Exception ex)
        {
            StatusText = "无法创建输出目录：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "无法创建输出目录：" + ex.Message);
            return;
        }

        // IsBusy is set before the progress callback exists, so early reports pass its IsBusy gate
        // and are shown.
        IsBusy = true;
        ProgressValue = 0;
        ProgressText = "0%";
        _cts = new CancellationTokenSource();

        // Captured on the calling thread so the callback can post back to it whatever thread the
        // service reports from.
        Dispatcher dispatcher = Application.Current.Dispatcher;
        // Each report is queued onto the dispatcher, so ProgressValue is always written on the UI
        // thread. A report that runs after the task has ended is dropped, so it cannot overwrite
        // the forced 100.
        var progress = new Progress<double>(percent =>
        {
            dispatcher.BeginInvoke(() =>
            {
                if (!IsBusy) return;
                ProgressValue = percent;
                ProgressText = $"{percent:F0}%";
            });
        });

        try
        {
            // The service receives the live token, so Cancel ends the extraction with
            // OperationCanceledException, which is handled below.
            await _archiveService.ExtractToDirectoryAsync(
                ArchiveFilePath!,
                outputDirectory,
                progress,
                _cts.Token);

            // Forced to 100 after success, because the last reported percent may be lower or may
            // arrive after IsBusy is cleared.
            ProgressValue = 100;
            ProgressText = "100%";
            StatusText = "解压完成！输出目录：" + outputDirectory;
            RaiseCompleted(ExtractionResult.Success, "解压完成！\n输出目录：" + outputDirectory);
        }
        catch (OperationCanceledException)
        {
            StatusText = "已取消解压。";
            RaiseCompleted(ExtractionResult.Cancelled, "解压已取消。");
        }
        catch (ArchiveServiceException ex)
        {
            StatusText = "解压失败：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "解压失败：" + ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "解压失败：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "解压失败：" + ex.Message);
        }
        finally
        {
            // Clearing IsBusy re-enables every job command and makes still-queued progress posts
            // no-ops; nulling _cts turns a later Cancel into a no-op.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Turning one mode on clears the others, whose own handlers then run with false and only
    /// refresh the verb and hint. The handlers run after the new flag is stored, so
    /// CurrentOperation already sees the new mode. If every flag ends up false, the hint and verb
    /// fall back to extraction.
    /// </summary>
    partial void OnIsCreateModeChanged(bool value)
    {
        if (value) ClearOtherModes(nameof(IsCreateMode));
        NotifyModeChanged();
    }

    partial void OnIsConvertModeChanged(bool value)
    {
        if (value) ClearOtherModes(nameof(IsConvertMode));
        NotifyModeChanged();
    }

    partial void OnIsImageModeChanged(bool value)
    {
        if (value) ClearOtherModes(nameof(IsImageMode));
        NotifyModeChanged();
    }

    partial void OnIsExtractModeChanged(bool value)
    {
        if (value) ClearOtherModes(nameof(IsExtractMode));
        NotifyModeChanged();
    }

    /// <summary>
    /// 四个工作区共用左侧那一个大卡，同一时刻只应该有一个被选中；
    /// 所以任何一个置为 true 都要把其余三个清回去，单靠数据绑定没法自动互斥。
    /// </summary>
    private void ClearOtherModes(string keep)
    {
        // Each flag is written only if it is currently true, so untouched modes raise no change
        // events and no handler chains.
        if (keep != nameof(IsExtractMode) && IsExtractMode) IsExtractMode = false;
        if (keep != nameof(IsCreateMode) && IsCreateMode) IsCreateMode = false;
        if (keep != nameof(IsConvertMode) && IsConvertMode) IsConvertMode = false;
        if (keep != nameof(IsImageMode) && IsImageMode) IsImageMode = false;
    }

    /// <summary>
    /// ProgressVerb is always refreshed, but the hint replaces StatusText only when idle, so a
    /// running job's status text is not overwritten by a mode switch.
    /// </summary>
    private void NotifyModeChanged()
    {
        OnPropertyChanged(nameof(ProgressVerb));
        if (!IsBusy)
        {
            // 空闲时把底部的桥接文案换成当前模式的提示语（本来就是内部预设文案，不是真实任务进度）。
            StatusText = IdleHintFor(CurrentOperation);
        }
    }

    /// <summary>
    /// 当前工作区对应的授权业务。每个模式只计入自己的免费额度。
    /// </summary>
    private WorkOperation CurrentOperation =>
        IsCreateMode ? WorkOperation.Compress
        : IsConvertMode ? WorkOperation.ConvertDocument
        : IsImageMode ? WorkOperation.ConvertImage
        : WorkOperation.Extract;

    /// <summary>
    /// Maps the operation to its hint and, only when the policy limits that operation, appends the
    /// limit description after an ideographic space. The non-Store edition also adds a clause
    /// saying that activating removes the limit.
    /// </summary>
    private string IdleHintFor(WorkOperation operation)
    {
        string hint = operation switch
        {
            WorkOperation.Compress => CreateIdleHint,
            WorkOperation.ConvertDocument => ConvertIdleHint,
            WorkOperation.ConvertImage => ImageIdleHint,
            _ => ExtractIdleHint,
        };
        if (!_license.Policy.IsLimited(operation))
        {
            return hint;
        }
        string limit = _license.Policy.DescribeOperation(operation);
        return ProductEdition.Current.IsStoreEdition
            ? hint + "\u3000（免费版" + limit + "）"
            : hint + "\u3000（免费版" + limit + "，激活后解除）";
    }

    /// <summary>
    /// Create mode wins over conversion; document and image conversion share one verb; anything
    /// else, including no mode, reads as extraction.
    /// </summary>
    public string ProgressVerb =>
        IsCreateMode ? "压缩"
        : IsConvertMode || IsImageMode ? "转换"
        : "解压";

    /// <summary>
    /// Checked in order: a format limited to a single file first, then plain Tar, then the general
    /// hint for multi-file formats.
    /// </summary>
    public string FormatSummary
    {
        get
        {
            ArchiveWriteFormat format = SelectedFormat;
            if (ArchiveWriteFormats.IsSingleFileOnly(format))
            {
                return "该格式只能压缩单个文件；多个文件或文件夹请选 ZIP 或 tar.gz。";
            }
            return format == ArchiveWriteFormat.Tar
                ? "仅打包、不压缩，体积基本不变，主要用于 Unix 归档。"
                : "支持多文件与文件夹，会自动递归包含子目录。";
        }
    }

    public bool HasSources => SourcePaths.Count > 0;

    /// <summary>
    /// Each read calls EstimateWorkload over every source, so it is recomputed whenever it is
    /// notified; for example, 2 sources holding 15 files and 3145728 bytes show "3.00 MB".
    /// </summary>
    public string SourceSummary
    {
        get
        {
            if (SourcePaths.Count == 0) return string.Empty;

            try
            {
                (int fileCount, long totalBytes) = _creator.EstimateWorkload(SourcePaths);
                return $"{SourcePaths.Count} 项来源 · 共 {fileCount} 个文件 · 合计 {FormatSize(totalBytes)}";
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 列表里的条目可能在测算过程中消失（用户在加表过程中删文件）。
                // 退化为只显示来源个数，由创建流程正式报错，这里不要抛异常打断界面刷新。
                return $"{SourcePaths.Count} 项来源";
            }
        }
    }

    /// <summary>把路径加入待压缩列表，自动跳过空白与重复项（按完整路径判重，不区分大小写）。</summary>
    public void AddSourcePaths(IEnumerable<string> paths)
    {
        // Duplicates are tested against SourcePaths as it grows, so case variants inside one batch
        // are also dropped; for example, "C:\a", "c:\A" and a blank entry add one path.
        bool changed = false;
        foreach (string path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (SourcePaths.Any(existing => string.Equals(existing, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            SourcePaths.Add(path);
            changed = true;
        }

        // Nothing is raised when every path was blank or already present.
        if (!changed) return;

        OnPropertyChanged(nameof(HasSources));
        OnPropertyChanged(nameof(SourceSummary));
        // SourcePaths is not an observable property, so the create command's CanExecute must be
        // refreshed by hand.
        CreateArchiveCommand.NotifyCanExecuteChanged();

        // 还没指定输出位置时给一个合理默认值，省去用户先去选目录的一步。
        if (string.IsNullOrWhiteSpace(DestinationPath))
        {
            // Built after the batch is added, so the name counts every source; once set it is not
            // renamed by later additions or removals.
            DestinationPath = BuildDefaultDestination();
        }
    }

    /// <summary>
    /// Remove uses the collection's default string equality, so the exact stored spelling is
    /// needed; DestinationPath is left as it is.
    /// </summary>
    [RelayCommand]
    public void RemoveSource(string? path)
    {
        if (path == null || !SourcePaths.Remove(path)) return;

        OnPropertyChanged(nameof(HasSources));
        OnPropertyChanged(nameof(SourceSummary));
        CreateArchiveCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Leaves DestinationPath in place, so the next AddSourcePaths keeps the old destination rather
    /// than building a new default.
    /// </summary>
    [RelayCommand]
    private void ClearSources()
    {
        if (SourcePaths.Count == 0) return;

        SourcePaths.Clear();
        OnPropertyChanged(nameof(HasSources));
        OnPropertyChanged(nameof(SourceSummary));
        CreateArchiveCommand.NotifyCanExecuteChanged();
    }

    private bool CanCreateArchive() =>
        !IsBusy
        && SourcePaths.Count > 0
        && !string.IsNullOrWhiteSpace(DestinationPath);

    [RelayCommand(CanExecute = nameof(CanCreateArchive))]
    private Task CreateArchiveAsync() => CreateArchiveCoreAsync();

    /// <summary>
    /// The quota check walks the sources only when compression is limited; a refused batch raises
    /// QuotaExceeded without setting IsBusy.
    /// </summary>
    private async Task CreateArchiveCoreAsync()
    {
        // 压缩前先把目标路径取一份快照，忙碌期间用户改界面参数不会串到本次任务。
        string destination = DestinationPath!;
        QuotaCheck quota = CheckCreateQuota(out (int FileCount, long TotalBytes) workload);
        if (!quota.Allowed)
        {
            StatusText = quota.Reason;
            RaiseCompleted(ExtractionResult.QuotaExceeded, quota.Reason);
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        ProgressText = "0%";
        _cts = new CancellationTokenSource();

        Dispatcher dispatcher = Application.Current.Dispatcher;
        var progress = new Progress<double>(percent =>
        {
            dispatcher.BeginInvoke(() =>
            {
                if (!IsBusy) return;
                ProgressValue = percent;
                ProgressText = $"{percent:F0}%";
            });
        });

        try
        {
            // SourcePaths is copied into a new list when the options are built, and options are
            // built inside the try, so an ArgumentException from them is reported as a user-facing
            // message.
            var options = new ArchiveCreateOptions(
                SourcePaths.ToList(), destination, SelectedFormat, SelectedLevel, IncludeRootFolder: true);

            // The create service reports progress through the same dispatcher-gated callback shape
            // as extraction.
            ArchiveCreateResult result =
                await _creator.CreateAsync(options, progress, _cts.Token);

            ProgressValue = 100;
            ProgressText = "100%";
            // The result's own description is both the status text and the message of the
            // completion event.
            StatusText = result.Describe();
            RaiseCompleted(ExtractionResult.Success, result.Describe());
        }
        catch (OperationCanceledException)
        {
            StatusText = "已取消压缩。";
            RaiseCompleted(ExtractionResult.Cancelled, "压缩已取消。");
        }
        catch (ArchiveServiceException ex)
        {
            StatusText = "压缩失败：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "压缩失败：" + ex.Message);
        }
        catch (ArgumentException ex)
        {
            // 参数问题（如格式不支持多文件）属于用户输入校验，直接给出可操作的说明
            StatusText = ex.Message;
            RaiseCompleted(ExtractionResult.Failed, ex.Message);
        }
        catch (Exception ex)
        {
            StatusText = "压缩失败：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "压缩失败：" + ex.Message);
        }
        finally
        {
            // Same cleanup as extraction: re-enable commands, stop late progress posts, and drop
            // the cancellation source.
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    // ---------------- 转换工作区 ----------------

    /// <summary>
    /// 只用作免费额度里「这批东西有多大」的近似估算；读不到的文件按 0 计。
    /// </summary>
    private long EstimateConvertBytes()
    {
        // Example: three files of 10, 20 and an unreadable one total 30 bytes, because read errors
        // add nothing.
        long total = 0;
        foreach (ConvertItem item in ConvertItems)
        {
            try { total += new FileInfo(item.SourcePath).Length; }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
        return total;
    }

    private QuotaCheck CheckCreateQuota(out (int FileCount, long TotalBytes) workload)
    {
        // Workload stays (0, 0) when compression is unlimited, since no estimate is needed to
        // pass.
        workload = (0, 0);
        if (!_license.Policy.IsLimited(WorkOperation.Compress))
        {
            return QuotaCheck.Pass;
        }
        try
        {
            workload = _creator.EstimateWorkload(SourcePaths);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // 来源在检查时刻已经不存在。额度检查不掩盖真正错误；压缩服务会稍后给出原始异常。
            return QuotaCheck.Pass;
        }
        // Only reached when the policy limits compression and the estimate succeeded; the guard
        // compares file count and bytes against the limits.
        return FreeTierGuard.Check(_license.Policy, WorkOperation.Compress, workload.FileCount, workload.TotalBytes);
    }

    /// <summary>未显式选择输出位置时，默认输出到「第一项所在目录」，文件名沿用该项名称。</summary>
    private string BuildDefaultDestination()
    {
        // With no sources there is no sensible name, so an empty string is returned and
        // CreateArchive stays disabled.
        string first = SourcePaths.FirstOrDefault() ?? string.Empty;
        if (string.IsNullOrWhiteSpace(first)) return string.Empty;

        string? directory = Path.GetDirectoryName(first);
        // A bare name such as "file.txt" has an empty directory part, so the output goes to the
        // desktop.
        if (string.IsNullOrEmpty(directory))
        {
            directory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        }

        // Folders use DirectoryInfo.Name, so a folder named "v1.2" keeps its full name instead of
        // losing ".2" as an extension.
        string name = Directory.Exists(first)
            ? new DirectoryInfo(first).Name
            : Path.GetFileNameWithoutExtension(first);
        // With several sources the count is appended, e.g. "report" with three sources becomes
        // "report" plus a marker for 3 items.
        if (SourcePaths.Count > 1) name = $"{name}等{SourcePaths.Count}项";

        // The extension comes from the format selected at this moment; changing the format later
        // does not update an existing destination.
        return Path.Combine(directory, name + ArchiveWriteFormats.Extension(SelectedFormat));
    }

    /// <summary>转换引擎是否可用，来自 DocumentConverter.IsAvailable。</summary>
    public bool IsConversionAvailable => _converter.IsAvailable;

    /// <summary>文档转换引擎探测摘要。</summary>
    public string ConversionEngineSummary => _converter.CapabilitySummary;

    /// <summary>检测结果整体状态；「转换」页始终显示，引擎齐备时给出格式范围说明。</summary>
    public string ConversionEngineStatusText
    {
        get
        {
            // Unavailable engines show their reason. Both engines list Office and ODF targets;
            // without LibreOffice the per-application target lists are shown; LibreOffice alone
            // omits the Office family.
            if (!_converter.IsAvailable)
            {
                return _converter.UnavailableReason;
            }
            IReadOnlyList<ConverterEngine> engines = _converter.AvailableEngineKinds;
            bool hasNative = engines.Contains(ConverterEngine.Native);
            bool hasLibreOffice = engines.Contains(ConverterEngine.LibreOffice);
            if (hasNative && hasLibreOffice)
            {
                return "转换引擎：" + _converter.CapabilitySummary +
                    "。可转换 Word / Excel / PPT / ODF / 图片，" +
                    "目标格式覆盖 PDF、纯文本、网页、RTF、Office 与 ODF 系列。";
            }
            if (!hasLibreOffice)
            {
                return "转换引擎：" + _converter.CapabilitySummary +
                    "。Word 可转 PDF / txt / html / rtf / docx / doc / odt / xml，" +
                    "Excel 可转 PDF / csv / txt / xlsx / xls / ods / html / xml，" +
                    "PPT 可转 PDF / odp / pptx / ppt / rtf。" +
                    "装 LibreOffice 可再解锁更多 ODF 组合。";
            }
            return "转换引擎：" + _converter.CapabilitySummary +
                "。可转换 Word / Excel / PPT / ODF / 图片，" +
                "目标格式覆盖 PDF、纯文本、网页、RTF 与 ODF 系列。";
        }
    }

    /// <summary>转换引擎不可用时的原因说明。</summary>
    public string ConversionUnavailableReason => _converter.UnavailableReason;

    /// <summary>随目标格式变的简短说明，挂在「转换格式」下拉框旁边，和 <see cref="FormatSummary"/> 同一排版。</summary>
    public string ConvertTargetHint => AvailableConvertTargets.FirstOrDefault(t => t.Format == ConvertTarget)?.Hint
        ?? DocumentTargets.Get(ConvertTarget).Hint;

    /// <summary>
    /// 「转换格式」下拉框当前选中的目标，与 <see cref="ConvertTarget"/> 双向对应。
    /// </summary>
    public DocumentTarget? SelectedConvertTarget
    {
        // Returns null when ConvertTarget is not among the offered targets. The setter ignores
        // null and unchanged values, so clearing the bound list cannot reset ConvertTarget through
        // it.
        get => AvailableConvertTargets.FirstOrDefault(t => t.Format == ConvertTarget);
        set
        {
            if (value == null || value.Format == ConvertTarget) return;
            ConvertTarget = value.Format;
        }
    }

    public bool HasConvertItems => ConvertItems.Count > 0;

    /// <summary>
    /// Example: 5 files of which 3 can convert reports that 2 cannot currently be converted.
    /// </summary>
    public string ConvertSummary
    {
        get
        {
            if (ConvertItems.Count == 0) return string.Empty;
            int convertible = ConvertItems.Count(i => i.Plan.CanConvert);
            return convertible == ConvertItems.Count
                ? $"共 {ConvertItems.Count} 个文件，可全部转换"
                : $"共 {ConvertItems.Count} 个文件，其中 {ConvertItems.Count - convertible} 个当前无法转换";
        }
    }

    /// <summary>
    /// Paths are deduplicated case-insensitively; unlike images, files that cannot be converted are
    /// still added, with a plan that says so.
    /// </summary>
    public void AddConvertFiles(IEnumerable<string> paths)
    {
        bool changed = false;
        foreach (string path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (ConvertItems.Any(existing => string.Equals(existing.SourcePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }

            ConvertItems.Add(ConvertItem.Create(path, _converter));
            changed = true;
        }

        if (changed) NotifyConvertStateChanged();
    }

    /// <summary>
    /// Matched with ordinal string equality, so the exact stored path must be given.
    /// </summary>
    public void RemoveConvertFile(string? path)
    {
        ConvertItem? item = ConvertItems.FirstOrDefault(i => i.SourcePath == path);
        if (item == null || !ConvertItems.Remove(item)) return;

        NotifyConvertStateChanged();
    }

    [RelayCommand]
    private void ClearConvertItems()
    {
        if (ConvertItems.Count == 0) return;

        ConvertItems.Clear();
        NotifyConvertStateChanged();
    }

    /// <summary>
    /// 用户把 LibreOffice 装好以后不用重启程序——
    /// 能力由 DocumentConverter.IsAvailable 实时给出，只需把已有的各项计算重做一遍。
    /// </summary>
    [RelayCommand]
    private void RefreshEngines()
    {
        // Each item recomputes its plan against the converter's current engines, then the shared
        // targets are rebuilt from the new plans.
        foreach (ConvertItem item in ConvertItems)
        {
            item.RefreshPlan(_converter);
        }

        OnPropertyChanged(nameof(IsConversionAvailable));
        OnPropertyChanged(nameof(ConversionEngineSummary));
        OnPropertyChanged(nameof(ConversionEngineStatusText));
        OnPropertyChanged(nameof(ConversionUnavailableReason));
        NotifyConvertStateChanged();
        StatusText = _converter.IsAvailable
            ? "已重新检测：转换引擎 " + _converter.CapabilitySummary + " 可用。"
            : "仍未检测到可用的转换引擎，请先安装 LibreOffice。";
    }

    /// <summary>
    /// Targets are rebuilt first, so ConvertTarget is already valid when the summary and the
    /// convert command are refreshed.
    /// </summary>
    private void NotifyConvertStateChanged()
    {
        RefreshAvailableConvertTargets();
        OnPropertyChanged(nameof(HasConvertItems));
        OnPropertyChanged(nameof(ConvertSummary));
        ConvertFilesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// 把每个已就绪文件自己那份格式列表求交集：
    /// 一个文件能转的格式里必须带着这个目标，点「转换」才有意义。
    /// 无文件时仍保留一个 PDF 选项，免得下拉框为空（面板另有提示语）。
    /// </summary>
    private void RefreshAvailableConvertTargets()
    {
        // Captured before the list is cleared, so the selection can be kept if the rebuilt list
        // still offers it.
        DocumentTargetFormat previous = ConvertTarget;
        AvailableConvertTargets.Clear();

        // With no files the list holds a single PDF option, and ConvertTarget is left unchanged.
        if (ConvertItems.Count == 0)
        {
            AvailableConvertTargets.Add(DocumentTargets.Get(DocumentTargetFormat.Pdf));
            OnPropertyChanged(nameof(AvailableConvertTargets));
            return;
        }

        // Files that cannot convert, or that offer no targets, are left out so they do not empty
        // the intersection.
        List<IReadOnlyList<DocumentTarget>> lists = ConvertItems
            .Where(i => i.Plan.CanConvert)
            .Select(i => ConvertItem.AvailableTargets(_converter, i.SourcePath))
            .Where(list => list.Count > 0)
            .ToList();
        if (lists.Count == 0)
        {
            AvailableConvertTargets.Add(DocumentTargets.Get(DocumentTargetFormat.Pdf));
            OnPropertyChanged(nameof(AvailableConvertTargets));
            return;
        }

        // 以第一个文件的顺序为基准，保留在每个文件里都出现过的格式
        List<DocumentTarget> shared = lists[0].ToList();
        // Keeps only formats every file offers, in the first file's order; for example, [PDF, TXT,
        // HTML] and [HTML, PDF] give [PDF, HTML].
        foreach (IReadOnlyList<DocumentTarget> others in lists.Skip(1))
        {
            shared = shared.Where(t => others.Any(o => o.Format == t.Format)).ToList();
        }

        foreach (DocumentTarget target in shared)
        {
            AvailableConvertTargets.Add(target);
        }

        // An empty intersection falls back to PDF so the combo box is never empty.
        if (AvailableConvertTargets.Count == 0)
        {
            AvailableConvertTargets.Add(DocumentTargets.Get(DocumentTargetFormat.Pdf));
        }

        // The previous target survives if still offered; otherwise the first option becomes
        // current, which also refreshes the hint.
        if (!AvailableConvertTargets.Any(t => t.Format == previous))
        {
            ConvertTarget = AvailableConvertTargets[0].Format;
        }
        OnPropertyChanged(nameof(AvailableConvertTargets));
        OnPropertyChanged(nameof(SelectedConvertTarget));
        OnPropertyChanged(nameof(ConvertTargetHint));
    }

    /// <summary>
    /// Enabled only when idle and at least one file has a convertible plan.
    /// </summary>
    private bool CanConvertFiles() => !IsBusy && ConvertItems.Any(i => i.Plan.CanConvert);

    [RelayCommand(CanExecute = nameof(CanConvertFiles))]
    private Task ConvertFilesAsync() => ConvertFilesCoreAsync();

    private async Task ConvertFilesCoreAsync()
    {
        // The quota counts every listed file, including unconvertible ones, with bytes from
        // EstimateConvertBytes.
        QuotaCheck quota = FreeTierGuard.Check(
            _license.Policy, WorkOperation.ConvertDocument, ConvertItems.Count, EstimateConvertBytes());
        if (!quota.Allowed)
        {
            StatusText = quota.Reason;
            RaiseCompleted(ExtractionResult.QuotaExceeded, quota.Reason);
            return;
        }

        // Snapshot of convertible items, so edits to ConvertItems during the run do not change the
        // loop.
        List<ConvertItem> pending = ConvertItems.Where(i => i.Plan.CanConvert).ToList();
        if (pending.Count == 0)
        {
            StatusText = "没有可转换的文件。";
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        ProgressText = "0%";
        _cts = new CancellationTokenSource();

        var succeeded = new List<string>();
        var failed = new List<(string File, string Reason)>();

        try
        {
            for (int i = 0; i < pending.Count; i++)
            {
                // Checked before each file, so Cancel stops the batch between files as well as
                // inside a conversion.
                _cts.Token.ThrowIfCancellationRequested();

                ConvertItem item = pending[i];
                string destination = BuildConvertDestination(item.SourcePath);
                try
                {
                    await _converter.ConvertAsync(
                        new ConvertOptions(item.SourcePath, destination), _cts.Token);
                    succeeded.Add(Path.GetFileName(item.SourcePath));
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown to end the whole batch; any other error is recorded
                    // for that file and the loop moves on.
                    throw;
                }
                catch (Exception ex)
                {
                    failed.Add((Path.GetFileName(item.SourcePath), ex.Message));
                }

                // Progress advances once per processed file; for 3 files it reads 33, 67 and 100
                // percent.
                double percent = (i + 1) * 100.0 / pending.Count;
                ProgressValue = percent;
                ProgressText = $"{percent:F0}%";
                StatusText = $"正在转换（{i + 1}/{pending.Count}）：{Path.GetFileName(item.SourcePath)}";
            }

            ReportConvertOutcome(succeeded, failed);
        }
        catch (OperationCanceledException)
        {
            StatusText = "已取消转换。";
            RaiseCompleted(ExtractionResult.Cancelled, "转换已取消。");
        }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>
    /// Full success raises Success with the count, the target name and the active engine. Any
    /// failure raises Failed listing at most five failures, e.g. 8 failures show five lines plus a
    /// note that 3 more failed.
    /// </summary>
    private void ReportConvertOutcome(List<string> succeeded, List<(string File, string Reason)> failed)
    {
        if (failed.Count == 0)
        {
            string summary = $"已转换 {succeeded.Count} 个文件为 {DocumentTargets.DisplayName(ConvertTarget)}"
                + $"（{ConvertResult.EngineName(_converter.ActiveEngine)}）。";
            StatusText = summary;
            RaiseCompleted(ExtractionResult.Success, summary);
            return;
        }

        var lines = new List<string>();
        if (succeeded.Count > 0) lines.Add($"成功 {succeeded.Count} 个。");
        lines.Add($"失败 {failed.Count} 个：");
        lines.AddRange(failed.Take(5).Select(f => "· " + f.File + "：" + f.Reason));
        if (failed.Count > 5) lines.Add($"…另有 {failed.Count - 5} 个失败。");

        StatusText = $"转换完成（成功 {succeeded.Count}，失败 {failed.Count}）。";
        RaiseCompleted(ExtractionResult.Failed, string.Join("\n", lines));
    }

    /// <summary>
    /// 不指定输出目录时输出到原文件所在目录，文件名沿用原名、扩展名换成目标格式的。
    /// </summary>
    private string BuildConvertDestination(string sourcePath)
    {
        // Example: "D:\docs\a.docx" converted to PDF with no output folder gives "D:\docs\a" plus
        // the PDF extension.
        string directory = !string.IsNullOrWhiteSpace(ConvertOutputDirectory)
            ? ConvertOutputDirectory!
            : Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory;
        string name = Path.GetFileNameWithoutExtension(sourcePath)
            + DocumentTargets.Extension(ConvertTarget);
        return Path.Combine(directory, name);
    }

    // ---------------- 图片工作区 ----------------

    /// <summary>「图片」界面里「转换成什么格式」下拉框当前选中的那一项。</summary>
    public EnumOption<ImageTargetFormat>? SelectedImageFormatOption
    {
        // Same adapter pattern as the other two option wrappers: the getter finds the matching
        // option, and the setter ignores null and unchanged values.
        get => AvailableImageFormats.FirstOrDefault(o => o.Value == SelectedImageFormat);
        set
        {
            if (value != null && value.Value != SelectedImageFormat) SelectedImageFormat = value.Value;
        }
    }

    /// <summary>「格式」下拉框当前选中的那一项；和 <see cref="SelectedImageFormatOption"/> 同样的做法。</summary>
    public EnumOption<ArchiveWriteFormat>? SelectedFormatOption
    {
        get => AvailableFormats.FirstOrDefault(o => o.Value == SelectedFormat);
        set
        {
            if (value != null && value.Value != SelectedFormat) SelectedFormat = value.Value;
        }
    }

    /// <summary>「压缩等级」下拉框当前选中的那一项。</summary>
    public EnumOption<ArchiveCompressionLevel>? SelectedLevelOption
    {
        get => AvailableLevels.FirstOrDefault(o => o.Value == SelectedLevel);
        set
        {
            if (value != null && value.Value != SelectedLevel) SelectedLevel = value.Value;
        }
    }

    /// <summary>
    /// 只有有损格式会把「质量」塞进编码器，对它们调才会改变输出大小；
    /// 其余格式调这个滑块什么也不会发生，界面就把它收起来，免得用户以为坏了。
    /// </summary>
    public bool IsQualityRelevant => ImageFormats.IsLossy(SelectedImageFormat);

    /// <summary>
    /// Re-raised by ImageQuality and SelectedImageFormat changes through their generated
    /// notifications.
    /// </summary>
    public string ImageQualityLabel => $"质量 {ImageQuality}";

    /// <summary>
    /// PDF gets the merge note first; formats without transparency get the white-fill warning;
    /// lossy formats get the quality advice; others show only their name.
    /// </summary>
    public string ImageFormatSummary
    {
        get
        {
            ImageTargetFormat format = SelectedImageFormat;
            if (format == ImageTargetFormat.Pdf)
            {
                return "把每张图片转成一页 PDF；多张图片会按列表顺序合成一个文件。";
            }
            if (!ImageFormats.SupportsTransparency(format))
            {
                return ImageFormats.DisplayName(format) +
                    "　注意：该格式不支持透明通道，透明区域会填成白色（图片处理软件的通行做法）。";
            }
            return ImageFormats.IsLossy(format)
                ? "有损压缩，质量越低文件越小；照片类图片建议 80-90。"
                : ImageFormats.DisplayName(format);
        }
    }

    public bool HasImageItems => ImageItems.Count > 0;

    /// <summary>
    /// File lengths are re-read on every notification; unreadable files count as 0 bytes.
    /// </summary>
    public string ImageSummary
    {
        get
        {
            if (ImageItems.Count == 0) return string.Empty;
            long totalBytes = 0;
            foreach (ImageItem item in ImageItems)
            {
                try { totalBytes += new FileInfo(item.SourcePath).Length; }
                catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            }
            return $"共 {ImageItems.Count} 张 · 合计 {FormatSize(totalBytes)}";
        }
    }

    /// <summary>
    /// Duplicates and files the image converter cannot read are skipped silently, so fewer items
    /// may appear than were dropped.
    /// </summary>
    public void AddImageFiles(IEnumerable<string> paths)
    {
        bool changed = false;
        foreach (string path in paths.Where(p => !string.IsNullOrWhiteSpace(p)))
        {
            if (ImageItems.Any(existing => string.Equals(existing.SourcePath, path, StringComparison.OrdinalIgnoreCase)))
            {
                continue;
            }
            if (!_imageConverter.CanRead(path))
            {
                continue;
            }

            ImageItems.Add(new ImageItem(path));
            changed = true;
        }

        if (changed) NotifyImageStateChanged();
    }

    public void RemoveImageFile(string? path)
    {
        // Matched with ordinal string equality, so the exact stored path must be given.
        ImageItem? item = ImageItems.FirstOrDefault(i => i.SourcePath == path);
        if (item == null || !ImageItems.Remove(item)) return;

        NotifyImageStateChanged();
    }

    [RelayCommand]
    private void ClearImageItems()
    {
        if (ImageItems.Count == 0) return;
        ImageItems.Clear();
        NotifyImageStateChanged();
    }

    /// <summary>
    /// ImageItems is not an observable property, so the convert command's CanExecute is refreshed
    /// by hand here.
    /// </summary>
    private void NotifyImageStateChanged()
    {
        OnPropertyChanged(nameof(HasImageItems));
        OnPropertyChanged(nameof(ImageSummary));
        ConvertImagesCommand.NotifyCanExecuteChanged();
    }

    private bool CanConvertImages() => !IsBusy && ImageItems.Count > 0;

    [RelayCommand(CanExecute = nameof(CanConvertImages))]
    private Task ConvertImagesAsync() => ConvertImagesCoreAsync();

    private async Task ConvertImagesCoreAsync()
    {
        // Only the image count is checked against the limit; the byte argument is always 0.
        QuotaCheck quota = FreeTierGuard.Check(_license.Policy, WorkOperation.ConvertImage, ImageItems.Count, 0);
        if (!quota.Allowed)
        {
            StatusText = quota.Reason;
            RaiseCompleted(ExtractionResult.QuotaExceeded, quota.Reason);
            return;
        }

        IsBusy = true;
        ProgressValue = 0;
        ProgressText = "0%";
        _cts = new CancellationTokenSource();

        try
        {
            var succeeded = new List<string>();
            var failed = new List<(string File, string Reason)>();

            // A single image with the PDF target goes through the per-image path and produces its
            // own file.
            if (SelectedImageFormat == ImageTargetFormat.Pdf && ImageItems.Count > 1)
            {
                // PDF 是唯一天然支持多张图的目标格式：合成一个文件，而不是给每张图各配一份。
                await MergeImagesToPdfAsync(succeeded);
            }
            else
            {
                await ConvertImagesIndividuallyAsync(succeeded, failed);
            }

            ReportImageOutcome(succeeded, failed);
        }
        catch (OperationCanceledException)
        {
            StatusText = "已取消转换。";
            RaiseCompleted(ExtractionResult.Cancelled, "图片转换已取消。");
        }
        catch (Exception ex)
        {
            // Only the PDF merge lets an error out: one unreadable image fails the whole file.
            StatusText = "转换失败：" + ex.Message;
            RaiseCompleted(ExtractionResult.Failed, "图片转换失败：" + ex.Message);
        }
        finally
        {
            IsBusy = false;
            _cts?.Dispose();
            _cts = null;
        }
    }

    /// <summary>多张图合成一个 PDF（按列表顺序）。</summary>
    private async Task MergeImagesToPdfAsync(List<string> succeeded)
    {
        // Output is named after the first image plus a merge suffix, in the current PDF format, in
        // the chosen or source folder.
        List<string> sources = ImageItems.Select(i => i.SourcePath).ToList();
        string destination = BuildImageDestination(sources[0], "_合并");

        StatusText = $"正在把 {sources.Count} 张图片合成 PDF…";
        ProgressText = "50%";
        CancellationToken token = _cts!.Token;
        // The token is given only to Task.Run, so it can stop the merge before it starts, but not
        // once it is running.
        ImageConvertResult result = await Task.Run(
            () => _imageConverter.MergeToPdf(sources, destination), token);

        ProgressValue = 100;
        ProgressText = "100%";
        // A single entry makes ReportImageOutcome use this description directly as the success
        // message.
        succeeded.Add(result.Describe());
        StatusText = result.Describe();
    }

    private async Task ConvertImagesIndividuallyAsync(List<string> succeeded, List<(string File, string Reason)> failed)
    {
        // Snapshot of the list, so edits during the run do not affect the loop.
        List<ImageItem> items = ImageItems.ToList();
        CancellationToken token = _cts!.Token;

        for (int i = 0; i < items.Count; i++)
        {
            token.ThrowIfCancellationRequested();

            ImageItem item = items[i];
            // An empty suffix and the explicit current format give, for example, "cat.png" to JPEG
            // as "cat" plus the JPEG extension.
            string destination = BuildImageDestination(item.SourcePath, string.Empty, SelectedImageFormat);
            try
            {
                var options = new ImageConvertOptions(
                    item.SourcePath, destination, SelectedImageFormat,
                    ImageQuality, LimitImageSize ? ImageMaxWidth : null, LimitImageSize ? ImageMaxHeight : null);
                // Conversion runs on the thread pool; the await returns to the UI context before
                // the progress properties are written.
                ImageConvertResult result = await Task.Run(() => _imageConverter.Convert(options), token);
                succeeded.Add(result.Describe());
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                failed.Add((Path.GetFileName(item.SourcePath), ex.Message));
            }

            double percent = (i + 1) * 100.0 / items.Count;
            ProgressValue = percent;
            ProgressText = $"{percent:F0}%";
            StatusText = $"正在转换（{i + 1}/{items.Count}）：{Path.GetFileName(item.SourcePath)}";
        }
    }

    /// <summary>
    /// One success shows the converter's own description; several show a count with the target
    /// format; any failure lists at most five.
    /// </summary>
    private void ReportImageOutcome(List<string> succeeded, List<(string File, string Reason)> failed)
    {
        if (failed.Count == 0)
        {
            string summary = succeeded.Count == 1
                ? succeeded[0]
                : $"已转换 {succeeded.Count} 张图片为 {ImageFormats.DisplayName(SelectedImageFormat)}。";
            StatusText = summary;
            RaiseCompleted(ExtractionResult.Success, summary);
            return;
        }

        var lines = new List<string>();
        if (succeeded.Count > 0) lines.Add($"成功 {succeeded.Count} 张。");
        lines.Add($"失败 {failed.Count} 张：");
        lines.AddRange(failed.Take(5).Select(f => "· " + f.File + "：" + f.Reason));
        if (failed.Count > 5) lines.Add($"…另有 {failed.Count - 5} 张失败。");

        StatusText = $"转换完成（成功 {succeeded.Count}，失败 {failed.Count}）。";
        RaiseCompleted(ExtractionResult.Failed, string.Join("\n", lines));
    }

    /// <summary>
    /// 未指定输出目录时输出到原文件所在目录。
    /// <paramref name="suffix"/> 追加在原文件名之后；未给出 <paramref name="format"/> 时用当前选中的格式。
    /// </summary>
    private string BuildImageDestination(
        string sourcePath, string suffix, ImageTargetFormat? format = null)
    {
        // A blank ImageOutputDirectory sends output next to the source; a path without a directory
        // part uses the current directory.
        string directory = !string.IsNullOrWhiteSpace(ImageOutputDirectory)
            ? ImageOutputDirectory!
            : Path.GetDirectoryName(sourcePath) ?? Environment.CurrentDirectory;
        ImageTargetFormat target = format ?? SelectedImageFormat;
        string name = Path.GetFileNameWithoutExtension(sourcePath)
            + suffix
            + ImageFormats.Extension(target);
        return Path.Combine(directory, name);
    }

    /// <summary>
    /// 按当前压缩包的文件大小与 <see cref="Entries"/> 做解压额度检查；
    /// 读文件长度几乎是瞬时的，不影响时间性能。
    /// </summary>
    private QuotaCheck CheckQuota()
    {
        // Bytes stay 0 when there is no path, the file is missing, or its length cannot be read,
        // so only Entries limits the check then.
        long archiveBytes = 0;
        try
        {
            if (!string.IsNullOrWhiteSpace(ArchiveFilePath) && File.Exists(ArchiveFilePath))
            {
                archiveBytes = new FileInfo(ArchiveFilePath!).Length;
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            archiveBytes = 0;
        }

        return FreeTierGuard.Check(_license.Policy, archiveBytes, Entries);
    }

    /// <summary>
    /// Wraps every job outcome into the event; with no subscriber nothing happens.
    /// </summary>
    private void RaiseCompleted(ExtractionResult result, string message) =>
        ExtractionCompleted?.Invoke(this, new ExtractionCompletedEventArgs(result, message));

    /// <summary>激活；成功后授权即时生效、免费额度失效，由视图接管弹窗与关闭。</summary>
    public LicenseCheckResult Activate(string licenseText)
    {
        // A failed activation prefixes its message with a failure label; a valid one shows the
        // store's message as it is.
        LicenseCheckResult result = _license.Activate(licenseText);
        StatusText = result.IsValid ? result.Message : "激活失败：" + result.Message;
        return result;
    }

    /// <summary>注销授权（回到免费版）。</summary>
    public void Deactivate()
    {
        // The six license properties are re-raised by the store's Changed handler from the
        // constructor, not here.
        _license.Deactivate();
        StatusText = "已注销授权，恢复为免费版。";
    }

    /// <summary>通知设置窗口的授权状态已外部变化。</summary>
    public void RefreshLicenseState()
    {
        // Same six notifications as the Changed handler, plus a status line from the license
        // message or the free-tier limits.
        OnPropertyChanged(nameof(IsLicensed));
        OnPropertyChanged(nameof(LicenseStatusText));
        OnPropertyChanged(nameof(QuotaText));
        OnPropertyChanged(nameof(LicenseTooltip));
        OnPropertyChanged(nameof(CanActivate));
        OnPropertyChanged(nameof(CanDeactivate));
        StatusText = _license.IsLicensed
            ? _license.Current.Message
            : "免费版：" + _license.Policy.Describe() + "。";
    }

    /// <summary>接入商店授权并刷新一次；查询失败不影响使用，继续按现有授权状态刷新界面。</summary>
    public async Task InitializeStoreEntitlementsAsync(
        IStoreEntitlementProvider provider,
        CancellationToken cancellationToken = default)
    {
        // A null provider throws immediately; it is installed before the refresh so the refresh
        // can use it.
        ArgumentNullException.ThrowIfNull(provider);
        _license.UseStoreEntitlements(provider);
        try
        {
            // Resumes on the UI context, so RefreshLicenseState below raises its notifications
            // there.
            await _license.RefreshStoreEntitlementAsync(cancellationToken).ConfigureAwait(true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation propagates and skips the final refresh; any other error is swallowed so
            // the current state is still shown.
            throw;
        }
        catch (Exception)
        {
        }
        RefreshLicenseState();
    }

    private static string BuildOutputDirectory(string archivePath)
    {
        // A path with no directory part, such as a root, falls back to the desktop; for example,
        // "D:\dl\photos.zip" gives "D:\dl\photos" plus the suffix.
        string directory = Path.GetDirectoryName(archivePath) ?? Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
        string folderName = Path.GetFileNameWithoutExtension(archivePath) + "_解压后";
        return Path.Combine(directory, folderName);
    }

    /// <summary>
    /// Uses binary units: 1023 gives "1023 B", 1536 gives "1.5 KB", and 5368709120 gives "5.00 GB";
    /// KB uses one decimal place while MB and GB use two.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        const long KB = 1024;
        const long MB = KB * 1024;
        const long GB = MB * 1024;

        return bytes >= GB ? $"{bytes / (double)GB:F2} GB" :
               bytes >= MB ? $"{bytes / (double)MB:F2} MB" :
               bytes >= KB ? $"{bytes / (double)KB:F1} KB" :
               $"{bytes} B";
    }
}
