/*
 * Defines the document-conversion front end that picks among the installed engines, plus the
 * request and result records passed through it. The target format is not a separate field; it is
 * read from the extension of the destination path.
 */
namespace UnZipTool.Core.Services;

/// <summary>文档转换的对外入口：在已装的引擎里挑一个来转。</summary>
public interface IDocumentConverter
{
    /// <summary>优先级最高的可用引擎；一个都没有时为 <see cref="ConverterEngine.None"/>。</summary>
    ConverterEngine ActiveEngine { get; }

    IReadOnlyList<ConverterEngine> AvailableEngineKinds { get; }

    bool IsAvailable { get; }

    string UnavailableReason { get; }

    string CapabilitySummary { get; }

    IConverterEngine? TrySelectEngine(string sourcePath);

    Task<ConvertResult> ConvertAsync(ConvertOptions options, CancellationToken cancellationToken = default);
}

/// <summary>一次文档转换：目标格式由 <paramref name="DestinationPath"/> 的扩展名决定。</summary>
public sealed record ConvertOptions(string SourcePath, string DestinationPath);

/// <summary>文档转换结果：输出路径、实际使用的引擎与耗时。</summary>
public sealed record ConvertResult(string DestinationPath, ConverterEngine Engine, TimeSpan Elapsed)
{
    /// <summary>
    /// Any value other than the three named engines, None included, maps to the no-engine label.
    /// </summary>
    public static string EngineName(ConverterEngine engine) => engine switch
    {
        ConverterEngine.Native => "内置引擎",
        ConverterEngine.LibreOffice => "LibreOffice",
        ConverterEngine.MicrosoftOffice => "Microsoft Office",
        _ => "无可用引擎",
    };
}
