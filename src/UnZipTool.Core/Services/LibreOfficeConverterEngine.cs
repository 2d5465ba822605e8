/*
 * Runs an installed LibreOffice in headless mode to convert a document to whatever format the
 * destination extension names. Each call locates soffice.exe afresh and converts into a new
 * temporary work folder under the process-wide Gate. It waits for the output to appear and stop
 * growing, moves it onto the destination, then deletes the work folder. That folder also holds the
 * profile passed with -env:UserInstallation, so each call gets its own profile. Discovery tries
 * the configured path or UNZIPTOOL_SOFFICE variable, then the registry, fixed install folders,
 * portable folders and PATH, and finds nothing outside Windows.
 */
using System.Diagnostics;
using Microsoft.Win32;
using UnZipTool.Core.Exceptions;
using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>
/// 用本机装的 LibreOffice 做文档转换——Word / Excel / PowerPoint → PDF，以及反向。
/// </summary>
/// <remarks>
/// <para>
/// LibreOffice 在无头模式下转换 <b>Word / Excel / PowerPoint → PDF 的还原度很好</b>，
/// 这是小工具自己做不到的。
/// </para>
/// <para>
/// <b>探测而非捆绑。</b>只在本机装了时才用——探测线索按可靠性从高到低：
/// 显式配置 → 安装器登记的注册表 → 常见安装路径 → 便携版路径 → <c>PATH</c>。
/// </para>
/// <para>
/// <b>并发。</b>LibreOffice 的 <c>--convert-to</c> 有一个眼熟的怪癖：它写到
/// <c>-env:UserInstallation</c> 指定的配置目录，<b>而这个目录默认是用户主目录下
/// 共享的那一份</b>。两个进程并发转换会互相锁死、或者转出一个 0 字节的文件。
/// 所以本引擎用 <see cref="Gate"/> 把转换串行化，并且<b>每次调用都用一个独立的
/// 配置目录</b>。
/// </para>
/// <para>
/// 命令行形式：
/// <code>
/// soffice --headless --convert-to &lt;filter&gt;[:&lt;format&gt;] --outdir &lt;dir&gt; &lt;files&gt;
/// soffice -env:UserInstallation=file:///C:/profile --headless ...
/// </code>
/// </para>
/// </remarks>
public sealed class LibreOfficeConverterEngine : IConverterEngine
{
    /// <summary>
    /// 进程级的转换串行化——见类注释。<b>绝不能是实例字段</b>：两个引擎实例
    /// 就足以并发成两个 soffice。
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// 进程退出后轮询输出文件的最长时间。进程已经退出，不会再有新输出，只需等几百毫秒的异步 flush。
    /// </summary>
    private static readonly TimeSpan OutputTimeout = TimeSpan.FromSeconds(10);

    /// <summary>
    /// 用户在设置里显式指定的 <c>soffice.exe</c> 路径。最可靠的"探测"。
    /// 运行时可直接赋值，下一次转换就生效；不触发注册表或目录遍历。
    /// </summary>
    public static string? ConfiguredPath { get; set; }

    /// <summary>显式配置优先于环境变量：运行时赋值才是用户意图。</summary>
    private static string? FromEnvironment
    {
        get
        {
            // The variable is read on every probe, so a change takes effect without a restart;
            // blank or whitespace values count as unset.
            var value = Environment.GetEnvironmentVariable("UNZIPTOOL_SOFFICE");
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
    }

    /// <inheritdoc />
    public ConverterEngine Kind => ConverterEngine.LibreOffice;

    /// <summary>探测到的 <c>soffice.exe</c> 路径；未安装则为 <c>null</c>。每次读取都重新探测。</summary>
    public string? ExecutablePath => Locate();

    /// <inheritdoc />
    public bool IsAvailable => ExecutablePath is not null;

    /// <inheritdoc />
    public string UnavailableReason =>
        "未检测到 LibreOffice。它可免费用于商业用途，"
        + "安装后即可转换 Word / Excel / PPT 等文档。"
        + "下载：https://www.libreoffice.org/download/";

    /// <inheritdoc />
    public async Task ConvertAsync(ConvertOptions options, CancellationToken cancellationToken)
    {
        // The executable path is probed once here and reused, because each read of ExecutablePath
        // repeats the whole search.
        string executable = ExecutablePath ?? throw new ArchiveServiceException(UnavailableReason);

        string sourcePath = Path.GetFullPath(options.SourcePath);
        string destinationPath = Path.GetFullPath(options.DestinationPath);

        if (!File.Exists(sourcePath))
        {
            throw new ArchiveServiceException($"找不到源文件：{Path.GetFileName(sourcePath)}");
        }

        // For a full path, this is null only when the destination is a root, which is rejected
        // before any process starts.
        string outputDirectory = Path.GetDirectoryName(destinationPath)
            ?? throw new ArchiveServiceException("输出路径无效。");
        Directory.CreateDirectory(outputDirectory);

        // 目标格式交给 LibreOffice 判断（它支持几十种导出格式），
        // 我们只保证输出文件确实生成了。
        string targetFormat = Path.GetExtension(destinationPath).TrimStart('.').ToLowerInvariant();
        // The format is the destination extension without its dot, lowercased: report.PDF gives
        // pdf, which goes straight to --convert-to. A destination with no extension gives an empty
        // string and is refused.
        if (string.IsNullOrEmpty(targetFormat))
        {
            throw new ArchiveServiceException("输出文件缺少扩展名，无法判断要转成什么格式。");
        }

        // LibreOffice names its output after the source, so it writes into a folder of its own: a
        // file of that name beside the destination is neither overwritten nor taken as the result.
        // The folder also holds the per-call profile, and both are deleted when the call ends.
        string workDirectory = Path.Combine(Path.GetTempPath(), "uzt-lo-" + Guid.NewGuid().ToString("N")[..8]);

        // The wait sits outside the try, so a cancellation here throws without releasing a gate it
        // never acquired and without touching the work folder.
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // The folder is created only after the gate is held; the finally below deletes it
            // whether the conversion succeeds or throws.
            Directory.CreateDirectory(workDirectory);
            await RunLibreOfficeAsync(executable, sourcePath, workDirectory, targetFormat, cancellationToken).ConfigureAwait(false);

            // LibreOffice 按「原文件名换扩展名」命名输出，不管 --outdir 指哪里。
            string produced = Path.Combine(
                workDirectory,
                Path.GetFileNameWithoutExtension(sourcePath) + "." + targetFormat);

            // Example: source C:\in\a.docx with target pdf is looked for as a.pdf inside the work
            // folder. If WaitForOutputAsync ran out of time without the file appearing, the call
            // fails here.
            if (!File.Exists(produced))
            {
                throw new ArchiveServiceException(
                    $"转换未生成输出文件。可能是「{Path.GetExtension(sourcePath)}」不被 LibreOffice 支持，"
                    + "或源文件已损坏。");
            }

            // The produced file lies in the work folder, so it never equals the destination and is
            // always moved.
            if (!string.Equals(produced, destinationPath, StringComparison.OrdinalIgnoreCase))
            {
                // overwrite: true replaces an existing destination.
                File.Move(produced, destinationPath, overwrite: true);
            }
        }
        finally
        {
            // The gate is released before cleanup, so the next conversion does not wait for the
            // folder deletion. Deleting the folder also removes the per-call profile inside it.
            Gate.Release();
            try
            {
                Directory.Delete(workDirectory, recursive: true);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // 临时目录清理失败不影响转换结果。
            }
        }
    }

    // ---------------------------------------------------------------
    // 启动与等待
    // ---------------------------------------------------------------

    private static async Task RunLibreOfficeAsync(
        string executable,
        string sourcePath,
        string outputDirectory,
        string targetFormat,
        CancellationToken cancellationToken)
    {
        // 独立配置目录：不与用户正在开着的 LibreOffice 共享锁。
        var profileDir = Path.Combine(outputDirectory, "profile");

        // Each ArgumentList entry is passed as its own argument, so paths containing spaces need
        // no manual quoting.
        var psi = new ProcessStartInfo
        {
            FileName = executable,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        // file:/// 路径里的反斜杠在 profile URL 里是非法字符，手动换掉。
        psi.ArgumentList.Add("-env:UserInstallation=file:///" + profileDir.Replace('\\', '/'));
        // Headless mode with no document recovery and no startup window lets the process run
        // unattended.
        psi.ArgumentList.Add("--headless");
        psi.ArgumentList.Add("--norestore");
        psi.ArgumentList.Add("--invisible");
        psi.ArgumentList.Add("--convert-to");
        // The bare extension is given as the target, leaving LibreOffice to choose its default
        // export filter for that format.
        psi.ArgumentList.Add(targetFormat);
        // The output folder is the work folder, so the produced file lands beside the profile and
        // is deleted with it unless moved out first.
        psi.ArgumentList.Add("--outdir");
        psi.ArgumentList.Add(outputDirectory);
        psi.ArgumentList.Add(sourcePath);

        // Process.Start returns null when no new process was started, which is reported as a
        // launch failure.
        using var process = Process.Start(psi)
            ?? throw new ArchiveServiceException("无法启动 LibreOffice。");

        // 用户取消要能真的停得下来，而不是让转换跑完。
        using var reg = cancellationToken.Register(() =>
        {
            // Killing the whole tree also stops any child processes. The swallowed exceptions
            // cover a process that exits or is disposed between the check and the kill. reg is
            // declared after process, so it is disposed first and the callback is unregistered
            // before the process object goes away.
            try
            {
                if (!process.HasExited)
                {
                    process.Kill(entireProcessTree: true);
                }
            }
            catch (Exception ex) when (ex is InvalidOperationException or NotSupportedException)
            {
            }
        });

        // On cancellation this also throws OperationCanceledException while the callback kills the
        // process. The exit code is never read.
        await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);

        // 退出码不可靠（soffice 常在已生成输出后返回非 0），以输出文件为准。
        await WaitForOutputAsync(outputDirectory, sourcePath, targetFormat, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 轮询等输出文件出现且大小稳定，或超时。
    /// LibreOffice 在 Windows 上可能异步 flush：进程退出时文件
    /// 有时已经可读、有时还差几百毫秒。
    /// </summary>
    private static async Task WaitForOutputAsync(
        string outputDirectory,
        string sourcePath,
        string targetFormat,
        CancellationToken cancellationToken)
    {
        // This must match the name ConvertAsync looks for afterwards: the source name without its
        // extension plus the target format.
        string expected = Path.Combine(outputDirectory, Path.GetFileNameWithoutExtension(sourcePath) + "." + targetFormat);
        var deadline = DateTime.UtcNow + OutputTimeout;
        // -1 never equals a real length, so at least two polls are needed before the wait can end.
        long lastLength = -1;

        // When the deadline passes, the loop simply ends without throwing, and ConvertAsync's
        // existence check decides the outcome.
        while (DateTime.UtcNow < deadline)
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (File.Exists(expected))
            {
                long length = new FileInfo(expected).Length;
                // Stable means non-zero and equal to the previous poll 250 ms earlier. Example:
                // the 0 ms poll sees 48000 bytes and the 250 ms poll sees 48000 again, so the wait
                // ends. A zero-length file keeps polling.
                if (length > 0 && length == lastLength)
                {
                    return;
                }

                lastLength = length;
            }

            await Task.Delay(250, cancellationToken).ConfigureAwait(false);
        }
    }

    // ---------------------------------------------------------------
    // 探测
    // ---------------------------------------------------------------

    /// <summary>
    /// 按可靠性从高到低依次探测 <c>soffice.exe</c>；非 Windows 平台不探测。
    /// </summary>
    private static string? Locate()
    {
        // Off Windows nothing is probed, so IsAvailable is false and ConvertAsync throws the
        // unavailable message.
        if (!OperatingSystem.IsWindows())
        {
            return null;
        }

        // Each step runs only when every earlier one returned null, so a valid configured path
        // skips the registry and disk searches.
        return FromExplicit() ?? FromRegistry() ?? FromCommonPaths() ?? FromPortablePaths() ?? FromPath();
    }

    private static string? FromExplicit()
    {
        // ConfiguredPath is tried before the environment variable, and a candidate naming no
        // existing file falls through to the next.
        foreach (var candidate in new[] { ConfiguredPath, FromEnvironment })
        {
            if (!string.IsNullOrWhiteSpace(candidate) && File.Exists(candidate))
            {
                return candidate;
            }
        }

        return null;
    }

    /// <summary>
    /// Marks the registry calls as Windows-only; the OS check in Locate guards every call to this
    /// method.
    /// </summary>
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string? FromRegistry()
    {
        // 安装器写的那把 key（HKLM/SOFTWARE/LibreOffice/UNO 下的 InstallPath，对应 soffice.exe 所在目录）。
        // 按 64 位、32 位两个视图各查一次。
        foreach (var view in new[] { RegistryView.Registry64, RegistryView.Registry32 })
        {
            try
            {
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view);
                // A missing key gives null and a non-string InstallPath fails the pattern; either
                // case moves on to the next registry view.
                using var uno = hklm.OpenSubKey(@"SOFTWARE\LibreOffice\UNO");
                if (uno?.GetValue("InstallPath") is string installPath)
                {
                    var candidate = Path.Combine(installPath, "soffice.exe");
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }
            catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException)
            {
                // 注册表不可读不该让整次探测失败——退回到路径猜测。
            }
        }

        return null;
    }

    private static string? FromCommonPaths()
    {
        // Candidates are checked in the listed order, and the first existing file wins.
        return new[]
        {
            @"C:\Program Files\LibreOffice\program\soffice.exe",
            @"C:\Program Files (x86)\LibreOffice\program\soffice.exe",
            @"C:\Program Files\LibreOffice 7\program\soffice.exe",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"Programs\LibreOffice\program\soffice.exe"),
        }.FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// 便携版不写注册表：程序目录旁或「文档」文件夹里的 LibreOfficePortable，先找到的为准。
    /// </summary>
    private static string? FromPortablePaths()
    {
        const string relative = @"LibreOfficePortable\App\libreoffice\program\soffice.exe";
        // The folder beside the application is checked before the Documents folder.
        return new[]
        {
            Path.Combine(AppContext.BaseDirectory, relative),
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), relative),
        }.FirstOrDefault(File.Exists);
    }

    private static string? FromPath()
    {
        var path = Environment.GetEnvironmentVariable("PATH");
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }

        // Entries are split on the platform path separator, which is ';' on Windows, and trimmed
        // before combining; the first folder holding soffice.exe wins.
        foreach (var dir in path.Split(Path.PathSeparator))
        {
            try
            {
                var candidate = Path.Combine(dir.Trim(), "soffice.exe");
                if (File.Exists(candidate))
                {
                    return candidate;
                }
            }
            catch (ArgumentException)
            {
                // PATH 里偶尔混有非法字符或空串，跳过。
            }
        }

        return null;
    }
}
