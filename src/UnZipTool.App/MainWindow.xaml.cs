/*
 * Code-behind for the main window that turns drag and drop, file and folder pickers, mode radio
 * buttons and menu clicks into calls and property sets on one MainViewModel, which the constructor
 * builds around an ArchiveService. That view model is also the DataContext, so XAML bindings and
 * these handlers share the same state. Results come back through the view model's
 * ExtractionCompleted event. The window moves that event onto the UI thread and either shows a
 * message box or sends a quota overrun into the activation flow. The drop zone's original brushes
 * are captured at startup so that highlighting can be undone.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using UnZipTool.App.ViewModels;
using UnZipTool.App.Controls;
using UnZipTool.Core.Models;
using UnZipTool.Core.Services;

namespace UnZipTool.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// The single view model shared by bindings and every handler, assigned once in the
    /// constructor.
    /// </summary>
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Brushes as defined in XAML, so that SetDragHighlight(false) can put the drop zone back
    /// exactly as it was.
    /// </summary>
    private Brush? _defaultDragBackground;
    private Brush? _defaultDashStroke;

    public MainWindow()
    {
        InitializeComponent();
        _viewModel = new MainViewModel(new ArchiveService());
        DataContext = _viewModel;
        _viewModel.ExtractionCompleted += OnExtractionCompleted;
        // These lines must follow InitializeComponent, because DragArea and DragDash only exist
        // after it runs.
        _defaultDragBackground = DragArea.Background;
        _defaultDashStroke = DragDash.Stroke;
    }

    // ---------- 拖放（虚线框态） ----------

    private static bool IsFileDrop(DragEventArgs e) =>
        e.Data.GetDataPresent(DataFormats.FileDrop);

    private void DragArea_OnDragOver(object sender, DragEventArgs e)
    {
        // DragOver fires repeatedly, so each call re-checks the data; non-file data such as text
        // gets no effect and no highlight.
        var acceptable = IsFileDrop(e);
        e.Effects = acceptable ? DragDropEffects.Copy : DragDropEffects.None;
        // Marking the event handled keeps the Effects chosen here from being changed by handlers
        // further along the route.
        e.Handled = true;
        SetDragHighlight(acceptable);
    }

    /// <summary>
    /// DragLeave also fires when the pointer crosses child elements; the next DragOver then turns
    /// the highlight back on.
    /// </summary>
    private void DragArea_OnDragLeave(object sender, DragEventArgs e) => SetDragHighlight(false);

    /// <summary>
    /// Clicking the drop zone reuses the archive browse handler; MouseButtonEventArgs is a
    /// RoutedEventArgs, so it can be passed straight through.
    /// </summary>
    private void DragArea_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e) =>
        BrowseArchiveButton_Click(sender, e);

    private async void DragArea_OnDrop(object sender, DragEventArgs e)
    {
        // The drop ends the drag, so the highlight is cleared before the load.
        SetDragHighlight(false);
        // Only a non-empty string array matches, and only the first path is loaded; dropping three
        // files loads just paths[0].
        if (e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } paths)
        {
            await _viewModel.LoadFileAsync(paths[0]);
        }
    }

    // 拖入时虚线框改为强调色，并填充淡色背景
    private void SetDragHighlight(bool highlight)
    {
        if (highlight)
        {
            // `as` gives null if the resource is not a SolidColorBrush, and the method then falls
            // through to the default brushes.
            var accent = FindResource("AccentFillColorDefaultBrush") as SolidColorBrush;
            if (accent is not null)
            {
                // 虚线框改色
                DragDash.Stroke = accent;

                // 区域淡淡的强调色背景填充（配合虚线框）
                DragArea.Background = new SolidColorBrush(accent.Color) { Opacity = 0.15 };
                // Returning here skips the reset below, which is reached both for highlight ==
                // false and when the accent lookup fails.
                return;
            }
        }

        // The null-forgiving operators only silence warnings; if XAML set no brush, null is
        // restored.
        DragDash.Stroke = _defaultDashStroke!;
        DragArea.Background = _defaultDragBackground!;
    }

    // ---------- 浏览 ----------

    private async void BrowseArchiveButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择压缩包",
            Filter = "压缩文件|*.zip;*.rar;*.7z;*.tar;*.tgz;*.gz;*.bz2;*.xz|所有文件|*.*",
        };

        // ShowDialog returns bool?, so comparing with true treats both cancel and null as "do
        // nothing".
        if (dialog.ShowDialog(this) == true)
        {
            await _viewModel.LoadFileAsync(dialog.FileName);
        }
    }

    private void BrowseOutputButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择解压目录",
        };

        // The whitespace guard means an empty selection never overwrites the current output
        // directory.
        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _viewModel.OutputDirectory = dialog.FolderName;
        }
    }

    // ---------- 创建压缩包 ----------

    private void AddFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要压缩的文件",
            Multiselect = true,
            Filter = "所有文件|*.*",
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.AddSourcePaths(dialog.FileNames);
        }
    }

    private void AddFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择要压缩的文件夹",
            Multiselect = true,
        };

        // This is a multi-select folder picker; the length check avoids passing an empty list.
        if (dialog.ShowDialog(this) == true && dialog.FolderNames.Length > 0)
        {
            _viewModel.AddSourcePaths(dialog.FolderNames);
        }
    }

    private void RemoveSource_Click(object sender, RoutedEventArgs e)
    {
        // The row's button carries its source path in Tag; a sender without a string Tag is
        // ignored.
        if (sender is FrameworkElement { Tag: string path })
        {
            _viewModel.RemoveSource(path);
        }
    }

    private void BrowseDestination_Click(object sender, RoutedEventArgs e)
    {
        // The format is read once, so the suggested name, filter and default extension all agree.
        // With no destination yet, the name is "archive" plus the extension (".zip" gives
        // "archive.zip"); otherwise only the file name of the current destination is kept.
        var format = _viewModel.SelectedFormat;
        var dialog = new SaveFileDialog
        {
            Title = "选择保存位置",
            FileName = string.IsNullOrEmpty(_viewModel.DestinationPath)
                ? "archive" + ArchiveWriteFormats.Extension(format)
                : Path.GetFileName(_viewModel.DestinationPath),
            Filter = $"{ArchiveWriteFormats.DisplayName(format)}|*{ArchiveWriteFormats.Extension(format)}|所有文件|*.*",
            DefaultExt = ArchiveWriteFormats.Extension(format),
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.DestinationPath = dialog.FileName;
        }
    }

    // ---------- 文档转换 ----------

    private void AddConvertFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要转换的文档",
            Multiselect = true,
            Filter = "可转换的文档|*.doc;*.docx;*.rtf;*.odt;*.txt;*.md;*.xls;*.xlsx;*.ods;*.csv;*.ppt;*.pptx;*.odp;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|所有文件|*.*",
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.AddConvertFiles(dialog.FileNames);
        }
    }

    private void RemoveConvertFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string path })
        {
            _viewModel.RemoveConvertFile(path);
        }
    }

    /// <summary>
    /// 手动定位转换引擎。找不到 LibreOffice 时程序不应“坏掉”，而应让用户自己指过去。
    /// 选中的路径会被记下。
    /// </summary>
    private void LocateEngine_Click(object sender, RoutedEventArgs e)
    {
        // CheckFileExists makes the dialog refuse a path that does not exist.
        var dialog = new OpenFileDialog
        {
            Title = "找到 LibreOffice 的 soffice.exe",
            Filter = "LibreOffice 主程序|soffice.exe|所有程序|*.exe",
            CheckFileExists = true,
        };
        if (dialog.ShowDialog(this) != true)
        {
            return;
        }

        // GetDirectoryName returns null for a root path, which is treated the same as a missing
        // soffice.bin.
        var directory = Path.GetDirectoryName(dialog.FileName);
        // 同目录下应有 soffice.bin —— 这是个有用的健全性检查，但不是安全边界。
        if (directory is null || !File.Exists(Path.Combine(directory, "soffice.bin")))
        {
            // The user may still accept a location that looks wrong; only an explicit Yes
            // continues.
            var proceed = MessageBox.Show(
                this,
                "这个位置看起来不是 LibreOffice 的 program 目录（同目录下没有 soffice.bin）。\n\n" +
                "仍然要用它吗？",
                "位置可疑",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (proceed != MessageBoxResult.Yes)
            {
                return;
            }
        }

        // The path is stored before RefreshEnginesCommand runs, so the refresh follows the save.
        ConverterSettings.Save(dialog.FileName, null);
        _viewModel.RefreshEnginesCommand.Execute(null);
    }

    private void BrowseConvertOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择转换后的输出目录",
        };

        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _viewModel.ConvertOutputDirectory = dialog.FolderName;
        }
    }

    // ---------- 图片转换 ----------

    private void AddImageFiles_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "选择要转换的图片",
            Multiselect = true,
            Filter = "图片|*.png;*.jpg;*.jpeg;*.jpe;*.jfif;*.bmp;*.gif;*.tif;*.tiff;*.ico|所有文件|*.*",
        };

        if (dialog.ShowDialog(this) == true)
        {
            _viewModel.AddImageFiles(dialog.FileNames);
        }
    }

    private void RemoveImageFile_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string path })
        {
            _viewModel.RemoveImageFile(path);
        }
    }

    private void BrowseImageOutput_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "选择图片输出目录",
        };

        if (dialog.ShowDialog(this) == true && !string.IsNullOrWhiteSpace(dialog.FolderName))
        {
            _viewModel.ImageOutputDirectory = dialog.FolderName;
        }
    }

    // ---------- 模式切换 ----------

    private void ExtractMode_Checked(object sender, RoutedEventArgs e)
    {
        // Checked can fire during InitializeComponent when XAML presets IsChecked, before
        // _viewModel is assigned; the null check covers that moment.
        if (_viewModel is not null) { _viewModel.IsExtractMode = true; }
    }

    private void CreateMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) { _viewModel.IsCreateMode = true; }
    }

    private void ConvertMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) { _viewModel.IsConvertMode = true; }
    }

    private void ImageMode_Checked(object sender, RoutedEventArgs e)
    {
        if (_viewModel is not null) { _viewModel.IsImageMode = true; }
    }

    // ---------- 反馈 ----------

    private void OnExtractionCompleted(object? sender, ExtractionCompletedEventArgs e)
    {
        // The event may be raised off the UI thread; InvokeAsync runs the message boxes on the
        // window's dispatcher so they can be owned by this window.
        Dispatcher.InvokeAsync(() =>
        {
            if (e.Result == ExtractionResult.QuotaExceeded)
            {
                // Store 版不弹激活窗口，只给出提示。
                if (ProductEdition.Current.IsStoreEdition)
                {
                    // The Store edition's message adds the edition hint text and then stops; it
                    // does not offer activation.
                    MessageBox.Show(
                        this,
                        e.Message + "\n\n" + ProductEdition.Current.QuotaExceededHint,
                        "超出免费版单次限额",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                    return;
                }

                // In other editions, the user is asked whether to open activation.
                PromptActivation(e.Message);
                return;
            }

            // The verb comes from the mode at display time: create mode first, then convert or
            // image mode, otherwise extract.
            string verb = _viewModel.IsCreateMode ? "压缩" :
                          _viewModel.IsConvertMode || _viewModel.IsImageMode ? "转换" : "解压";
            // Success gives an information icon and Cancelled a warning; any other result is
            // reported as "<verb> failed" with an error icon.
            var (title, icon) = e.Result switch
            {
                ExtractionResult.Success => ($"{verb}完成", MessageBoxImage.Information),
                ExtractionResult.Cancelled => ("已取消", MessageBoxImage.Warning),
                _ => ($"{verb}失败", MessageBoxImage.Error),
            };

            MessageBox.Show(this, e.Message, title, MessageBoxButton.OK, icon);
        });
    }

    // ---------- 激活与授权 ----------

    private void Activate_Click(object sender, RoutedEventArgs e) => ShowActivation();

    /// <summary>
    /// The About dialog is modal and owned by this window, so it stays centred on and above it.
    /// </summary>
    private void About_Click(object sender, RoutedEventArgs e) =>
        new AboutWindow { Owner = this }.ShowDialog();

    /// <summary>
    /// 仅在超出免费额度、且用户同意时打开激活窗口。
    /// </summary>
    private void PromptActivation(string reason)
    {
        // Activation opens only on Yes; No simply leaves the quota message acknowledged.
        var answer = MessageBox.Show(
            this,
            reason + "\n\n是否现在激活完整版？激活后不限量解压，且无需联网。",
            "需要激活",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);

        if (answer == MessageBoxResult.Yes)
        {
            ShowActivation();
        }
    }

    /// <summary>
    /// 注销授权，回到免费版。
    /// </summary>
    private void Deactivate_Click(object sender, RoutedEventArgs e)
    {
        // Falls back to a generic label when there is no license payload or it names no licensee.
        var who = _viewModel.License.Current.Payload?.Licensee ?? "当前用户";
        var answer = MessageBox.Show(
            this,
            $"将注销本机的授权（{who}），并删除本地授权文件。\n\n" +
            "注销后回到免费版：单次解压最多 200 个文件、200 MB。\n\n" +
            "如果你还留着当初那份授权码，随时可以在「激活」里重新导入；\n" +
            "若已丢失，需要联系签发方重新签发。\n\n" +
            "确定注销？",
            "注销授权",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer == MessageBoxResult.Yes)
        {
            _viewModel.Deactivate();
        }
    }

    private void ContactIssuer_Click(object sender, RoutedEventArgs e)
    {
        // Without an issuer address the click does nothing.
        var email = _viewModel.IssuerEmail;
        if (string.IsNullOrWhiteSpace(email))
        {
            return;
        }
        // 邮件内容含本机身份码。
        var subject = Uri.EscapeDataString("UnZipTool 授权咨询");
        // EscapeDataString percent-encodes the newlines and non-ASCII text so the mailto URI stays
        // well-formed.
        var body = Uri.EscapeDataString(
            "版本：UnZipTool v1.0.0\n" +
            $"本机身份码：{_viewModel.MachineId}\n\n请描述你的问题：\n");
        try
        {
            // UseShellExecute is required for a mailto URI to be handed to the registered mail
            // handler rather than launched as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = $"mailto:{email}?subject={subject}&body={body}",
                UseShellExecute = true,
            });
        }
        catch (Exception ex)
        {
            // If no handler can be started, the address is shown so the user can write manually.
            MessageBox.Show(this, "无法打开邮件客户端：" + ex.Message + "\n\n你可以手动发邮件到：\n" + email,
                "联系签发方", MessageBoxButton.OK, MessageBoxImage.Information);
        }
    }

    private void ShowActivation()
    {
        // The activation window works on the view model's own license object.
        var window = new ActivationWindow(_viewModel.License) { Owner = this };
        window.ShowDialog();
        // License state is refreshed only when the dialog reports an activation or deactivation.
        if (window.LicenseActivated || window.LicenseDeactivated)
        {
            _viewModel.RefreshLicenseState();
        }
    }
}
