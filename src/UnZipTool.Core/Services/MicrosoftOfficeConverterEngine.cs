/*
 * Converts one Word, Excel or PowerPoint document by driving the installed Office application
 * through late-bound COM calls. ConvertAsync checks the paths, the document kind, the target
 * format and its Office format number. It then waits on a static gate and runs
 * ConvertOnDedicatedThread on its own long-running thread. That thread notes which Office
 * processes already exist, creates the application, opens the document, and either exports or
 * saves it. It then closes the document, quits and releases the application, and kills only the
 * processes that appeared during the run. Finally, ConvertAsync requires a non-empty output file.
 */
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>
/// Office 引擎 —— 经由 Office 自身的 COM 自动化接口（<c>Word.Application</c> /
/// <c>Excel.Application</c> / <c>PowerPoint.Application</c>）执行转换。
///
/// 用后期绑定（<see cref="Activator.CreateInstance(Type)"/> +
/// <see cref="Type.InvokeMember"/>）而不是引用 Office 的互操作程序集：
/// 后者随 Office 安装而异，硬编译引用既不稳定也带不去目标机器。
///
/// 并发说明：每次转换都新起一个 COM 实例再
/// <see cref="Marshal.ReleaseComObject"/>，而不是复用单例。复用会让常驻的
/// Office 进程一直占着文件句柄，源文件转完后仍被锁定。
/// 转换走启动 Office 应用并操作文档，耗时不固定，会阻塞调用线程，故经由
/// <see cref="TaskFactory.StartNew(Action, CancellationToken, TaskCreationOptions, TaskScheduler)"/> 移出调用线程执行。同一应用串行（经
/// 静态 <c>SemaphoreSlim</c>），避免并发启动 Office 进程争用实例。
/// </summary>
public sealed class MicrosoftOfficeConverterEngine : IConverterEngine
{
    public ConverterEngine Kind => ConverterEngine.MicrosoftOffice;

    /// <summary>
    /// Re-evaluated on every read, and it checks only that the Word ProgID is registered.
    /// </summary>
    public bool IsAvailable => DetectAvailability();

    public string? UnavailableReason =>
        "未检测到 Microsoft Office。装了 Office 的话会自动使用它（对 Word/Excel/PPT 还原更好）；" +
        "没装也不影响 —— 装个免费的 LibreOffice 同样能转换。";

    /// <summary><c>*.Application</c> 的 ProgID 各自独立，但同机同时起来会争用实例，串行是稳妥的。</summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    public async Task ConvertAsync(ConvertOptions options, CancellationToken cancellationToken)
    {
        // Both paths are made absolute before anything else; these are the paths handed to Office
        // and used in the final output check.
        var sourcePath = Path.GetFullPath(options.SourcePath);
        var destinationPath = Path.GetFullPath(options.DestinationPath);

        if (!File.Exists(sourcePath))
        {
            throw new ArchiveServiceException("找不到源文件：" + Path.GetFileName(sourcePath));
        }

        // Only extensions that Office can open get past this check; everything else fails before
        // any Office process is started.
        var kind = DocumentKinds.Detect(sourcePath);
        if (!DocumentKinds.CanConvert(ConverterEngine.MicrosoftOffice, sourcePath))
        {
            throw new ArchiveServiceException(
                "Microsoft Office 打不开 " + Path.GetExtension(sourcePath) + " 格式的文件。" +
                "它只支持 Word / Excel / PowerPoint 的原生格式；ODF、Markdown、图片等请改装 LibreOffice（免费）。");
        }

        var targetFormat = DocumentTargets.FromExtension(Path.GetExtension(destinationPath));
        if (targetFormat is null)
        {
            throw new ArchiveServiceException("不知道要转成什么格式：" + Path.GetExtension(destinationPath) + "。");
        }

        if (!DocumentTargets.CanConvert(ConverterEngine.MicrosoftOffice, kind, targetFormat.Value))
        {
            throw new ArchiveServiceException(
                "Microsoft Office 无法把" + DocumentKinds.DisplayName(kind) + "转成" + DocumentTargets.DisplayName(targetFormat.Value) + "。");
        }

        // A null here means the kind's table in OfficeSaveFormats has no entry for the target; for
        // example, a presentation has no Csv code.
        var saveCode = OfficeSaveFormats.Resolve(kind, targetFormat.Value);
        if (saveCode is null)
        {
            throw new ArchiveServiceException(DocumentKinds.DisplayName(kind) + "没有到" + DocumentTargets.DisplayName(targetFormat.Value) + "的格式号映射。");
        }

        // GetDirectoryName returns null or empty for a root or a bare file name, and in that case
        // nothing is created.
        var destinationDirectory = Path.GetDirectoryName(destinationPath);
        if (!string.IsNullOrEmpty(destinationDirectory))
        {
            Directory.CreateDirectory(destinationDirectory);
        }

        if (!OperatingSystem.IsWindows())
        {
            throw new ArchiveServiceException("Microsoft Office 引擎仅在 Windows 上可用。");
        }

        // The wait is outside the try, so a wait cancelled by the token throws before a slot is
        // held, and Release is never called for a slot that was not taken.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The token only stops a task that has not started yet; once the COM work is running,
            // it goes to completion and is not interrupted.
            await Task.Factory.StartNew(() =>
            {
                // Repeated inside the lambda so that the call to the Windows-only method sits
                // under its own platform check.
                if (!OperatingSystem.IsWindows())
                {
                    throw new ArchiveServiceException("Microsoft Office 引擎仅在 Windows 上可用。");
                }

                ConvertOnDedicatedThread(kind, sourcePath, destinationPath, targetFormat.Value, saveCode.Value);
            },
                cancellationToken,
                TaskCreationOptions.LongRunning,
                TaskScheduler.Default).ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }

        // A missing file or a zero-length file counts as failure even though no COM call threw.
        if (!File.Exists(destinationPath) || new FileInfo(destinationPath).Length == 0)
        {
            throw new ArchiveServiceException("转换未生成有效文件。可能是源文件已损坏、目标格式不被该应用支持，或被 Office 的弹窗拦住了。");
        }
    }

    /// <summary>
    /// 在专用长运行线程上跑整段 COM 流程。
    ///
    /// 用 <see cref="Task.Factory"/> 的 StartNew + 显式
    /// <see cref="TaskCreationOptions.LongRunning"/> 拿到一个不占用线程池的专用线程，
    /// 耗时的 Office 操作不会拖住线程池。
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void ConvertOnDedicatedThread(
        DocumentKind kind,
        string sourcePath,
        string destinationPath,
        DocumentTargetFormat targetFormat,
        int saveCode)
    {
        // 转换前已经在跑的 Office 进程，收尾时要原样留着。Quit() 有时发不出去，
        // 或返回后对方没完全退出 —— 单靠 Quit 会留下一个后台进程直到手动结束。
        var preexisting = SnapshotOfficeProcessIds(kind);

        // Null comes back when the kind has no ProgID or the ProgID is not registered.
        var application = CreateApplication(kind)
            ?? throw new ArchiveServiceException(
                "无法启动 " + DocumentKinds.DisplayName(kind) + " 的 Office 应用程序，可能是 Office 未正确安装或被安全软件拦截。");

        // Declared outside the try so that the finally block can close whatever was opened before
        // a later step failed.
        object? document = null;

        try
        {
            // Each application exposes only one of these collections, and GetProperty returns null
            // for a missing member, so the chain stops at the first one that exists.
            var documents = GetProperty(application, "Documents")
                ?? GetProperty(application, "Workbooks")
                ?? GetProperty(application, "Presentations")
                ?? throw new ArchiveServiceException("无法访问 Office 文档集合。");

            // 三个文档集合的 Open 形参个数与顺序各不相同，按各自的顺序传参。
            document = kind switch
            {
                DocumentKind.Text => Invoke(documents, "Open", sourcePath, false, true),
                DocumentKind.Spreadsheet => Invoke(documents, "Open", sourcePath, 0, true),
                DocumentKind.Presentation => Invoke(documents, "Open", sourcePath, -1, 0, 0),
                _ => null
            } ?? throw new ArchiveServiceException("无法打开文档：" + Path.GetFileName(sourcePath));

            // Only Word-to-PDF goes through ExportAsFixedFormat, using code 17. Every other pair
            // is passed to SaveAs with the code from the table.
            if (OfficeSaveFormats.UseFixedFormatExport(kind, targetFormat))
            {
                Invoke(document, "ExportAsFixedFormat", destinationPath, saveCode);
            }
            else
            {
                Invoke(document, "SaveAs", destinationPath, saveCode);
            }
        }
        catch (ArchiveServiceException)
        {
            // Errors already worded for the user pass through unchanged. Any other exception, such
            // as a failed InvokeMember, is wrapped with its message.
            throw;
        }
        catch (Exception ex)
        {
            throw new ArchiveServiceException("Office 转换失败：" + ex.Message, ex);
        }
        finally
        {
            // The document is closed without saving (false) before Quit, so Office has no pending
            // changes to prompt about. PowerPoint's Close takes no argument, and one that fails
            // would leave the presentation open in a user's instance that is not quit below.
            if (document is not null)
            {
                if (kind == DocumentKind.Presentation)
                {
                    TryInvoke(document, "Close");
                }
                else
                {
                    TryInvoke(document, "Close", false);
                }

                Release(document);
            }

            // Quit and release run even when the open step threw, so an application that started
            // is always shut down. PowerPoint runs as a single instance: when the user already had
            // it open, creation attached to that instance, and quitting would close their work.
            if (kind != DocumentKind.Presentation || preexisting.Count == 0)
            {
                TryInvoke(application, "Quit");
            }
            Release(application);

            // Quit()+Marshal.ReleaseComObject 后 Office 进程不一定真的退出，
            // 收掉这一次新起的进程，转换前已在跑的不动。
            ForceQuitNewProcesses(kind, preexisting);
        }
    }

    /// <summary>当前以 <paramref name="kind"/> 对应进程名运行的 Office 进程 ID（无权限时为空）。</summary>
    [SupportedOSPlatform("windows")]
    private static HashSet<int> SnapshotOfficeProcessIds(DocumentKind kind)
    {
        // Kinds that have no process name give an empty snapshot, and the cleanup at the end does
        // nothing for them.
        var name = OfficeProcessName(kind);
        if (name is null)
        {
            return [];
        }

        try
        {
            // Each Process handle is disposed as soon as its Id has been read; only the IDs are
            // kept.
            return Process.GetProcessesByName(name).Select(p =>
            {
                var id = p.Id;
                p.Dispose();
                return id;
            }).ToHashSet();
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // If enumeration fails, the snapshot is empty. Every matching process found at cleanup
            // then counts as new, and for PowerPoint the Quit call is made.
            return [];
        }
    }

    [SupportedOSPlatform("windows")]
    private static void ForceQuitNewProcesses(DocumentKind kind, HashSet<int> preexisting)
    {
        var name = OfficeProcessName(kind);
        if (name is null)
        {
            return;
        }

        try
        {
            // The catch wraps the whole loop, so the first process that throws ends the sweep for
            // the rest.
            foreach (var process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    if (preexisting.Contains(process.Id))
                    {
                        continue;
                    }

                    // Each new process gets up to 3000 ms to exit after being killed, and the loop
                    // moves on whether or not it has exited.
                    process.Kill(entireProcessTree: true);
                    process.WaitForExit(3000);
                }
            }
        }
        catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException or System.ComponentModel.Win32Exception)
        {
            // 清理失败不影响转换结果。
        }
    }

    /// <summary>Office 各应用的进程名（不含 .exe）。</summary>
    private static string? OfficeProcessName(DocumentKind kind) => kind switch
    {
        DocumentKind.Text => "WINWORD",
        DocumentKind.Spreadsheet => "EXCEL",
        DocumentKind.Presentation => "POWERPNT",
        _ => null
    };

    [SupportedOSPlatform("windows")]
    private static object? CreateApplication(DocumentKind kind)
    {
        var progId = kind switch
        {
            DocumentKind.Text => "Word.Application",
            DocumentKind.Spreadsheet => "Excel.Application",
            DocumentKind.Presentation => "PowerPoint.Application",
            _ => null
        };

        if (progId is null)
        {
            return null;
        }

        // Returns null when the ProgID is not registered on this machine, and the caller turns
        // that into a start-up error.
        var type = Type.GetTypeFromProgID(progId);
        if (type is null)
        {
            return null;
        }

        // Word and Excel start a new Office process on every call, which is why processes are
        // cleaned up by ID afterwards; PowerPoint attaches to an instance that is already running.
        var application = Activator.CreateInstance(type);

        // 不可见运行，并关掉提示框。PPT 不允许 Visible=false，只能留可见。
        if (kind != DocumentKind.Presentation)
        {
            // Failures are swallowed, so an application that refuses either property still carries
            // on with the conversion.
            TrySetProperty(application, "Visible", false);
        }

        TrySetProperty(application, "DisplayAlerts", false);

        return application;
    }

    private static bool DetectAvailability()
    {
        if (!OperatingSystem.IsWindows())
        {
            return false;
        }

        try
        {
            return Type.GetTypeFromProgID("Word.Application") is not null;
        }
        catch (Exception ex) when (ex is PlatformNotSupportedException or NotSupportedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null instead of throwing, which the collection lookup chain in
    /// ConvertOnDedicatedThread relies on.
    /// </summary>
    private static object? GetProperty(object target, string name)
    {
        try
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MissingMemberException or COMException)
        {
            return null;
        }
    }

    /// <summary>
    /// No catch here: failures go to the catch blocks in ConvertOnDedicatedThread, which wrap them
    /// as a conversion error.
    /// </summary>
    private static object? Invoke(object target, string name, params object?[] args)
    {
        return target.GetType().InvokeMember(name, BindingFlags.InvokeMethod, null, target, args);
    }

    private static void TrySetProperty(object target, string name, object? value)
    {
        try
        {
            target.GetType().InvokeMember(name, BindingFlags.SetProperty, null, target, [value]);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MissingMemberException)
        {
            // 个别 Office 版本不通过自动化接口允许改这些属性 —— 忽略，转换本身不受影响。
        }
    }

    /// <summary>
    /// Used only during cleanup, where a failed Close or Quit must not hide the outcome of the
    /// conversion.
    /// </summary>
    private static void TryInvoke(object target, string name, params object?[] args)
    {
        try
        {
            Invoke(target, name, args);
        }
        catch (Exception ex) when (ex is TargetInvocationException or MissingMemberException or COMException)
        {
            // Close/Quit 报错不影响转换结果，已经拿到目标文件了。
        }
    }

    /// <summary>
    /// ReleaseComObject drops one reference on the runtime wrapper; calls on plain .NET objects are
    /// skipped by the IsComObject check.
    /// </summary>
    [SupportedOSPlatform("windows")]
    private static void Release(object comObject)
    {
        try
        {
            if (Marshal.IsComObject(comObject))
            {
                Marshal.ReleaseComObject(comObject);
            }
        }
        catch (Exception ex) when (ex is ArgumentException or InvalidOperationException)
        {
            // 无 COM 引用计数、或强制释放后已无对应 RCW —— 收尾失败不影响整次转换的实际结果。
        }
    }
}
