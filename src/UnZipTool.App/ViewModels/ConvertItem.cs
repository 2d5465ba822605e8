/*
 * Represents one file in the PDF conversion list: Create derives the output name by swapping the
 * extension for .pdf, asks BuildPlan for a plan and builds the row. BuildPlan screens the detected
 * kind first, then the converter's availability, then whether any engine accepts the file, and
 * yields either a blocked plan with a reason or a ready plan naming the engine. RefreshPlan reruns
 * that check against a converter and raises change notices for Plan and the two properties derived
 * from it. ConversionPlan is the record that carries the result.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using UnZipTool.Core.Models;
using UnZipTool.Core.Services;

namespace UnZipTool.App.ViewModels;

/// <summary>
/// 文档转换列表中的一行（转 PDF）：源文件、自动识别出的类型、转换方案与输出文件名。
/// </summary>
public sealed class ConvertItem : INotifyPropertyChanged
{
    /// <summary>
    /// Reachable only through Create; Kind is detected again from the path with the same call
    /// BuildPlan uses.
    /// </summary>
    private ConvertItem(string sourcePath, ConversionPlan plan, string outputName)
    {
        SourcePath = sourcePath;
        Plan = plan;
        FileName = Path.GetFileName(sourcePath);
        OutputName = outputName;
        Kind = DocumentKinds.Detect(sourcePath);
    }

    /// <summary>源文件完整路径。</summary>
    public string SourcePath { get; }

    /// <summary>仅文件名（列表展示用）。</summary>
    public string FileName { get; }

    /// <summary>输出文件名（默认为源文件名换成 .pdf）。</summary>
    public string OutputName { get; }

    /// <summary>来源类型（按扩展名识别）。</summary>
    public DocumentKind Kind { get; }

    /// <summary>转换方案（可转 / 不可转及原因）。</summary>
    public ConversionPlan Plan { get; private set; }

    /// <summary>类型展示名（如「Word 文档」）。</summary>
    public string KindText => DocumentKinds.DisplayName(Kind);

    /// <summary>方案文案（可转时显示输出名与引擎，不可转时显示原因）。</summary>
    public string StatusText => Plan.CanConvert
        ? $"将转换为 {OutputName}（{ConvertResult.EngineName(Plan.Engine)}）"
        : Plan.Reason;

    /// <summary>方案是否可用。</summary>
    public bool CanConvert => Plan.CanConvert;

    /// <summary>
    /// Raised only by RefreshPlan, because every other property is fixed at construction.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>按文件路径构造一条：识别类型并规划转换方案（引擎可用性变了后用 <see cref="RefreshPlan"/> 重算）。</summary>
    public static ConvertItem Create(string sourcePath, IDocumentConverter converter)
    {
        // C:\docs\report.docx gives report.pdf; only the last extension is dropped, so a.b.doc
        // gives a.b.pdf.
        var outputName = Path.GetFileNameWithoutExtension(sourcePath) + ".pdf";
        var plan = BuildPlan(sourcePath, converter, outputName);
        return new ConvertItem(sourcePath, plan, outputName);
    }

    /// <summary>引擎可用性变了（装/卸 LibreOffice）之后重算方案。</summary>
    public void RefreshPlan(IDocumentConverter converter)
    {
        Plan = BuildPlan(SourcePath, converter, OutputName);
        // KindText gets no notice because Kind cannot change after construction.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Plan)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanConvert)));
    }

    private static ConversionPlan BuildPlan(string sourcePath, IDocumentConverter converter, string outputName)
    {
        // Kind checks come before the engine checks, so a PDF, unknown or image file gets its own
        // reason even when no engine is available.
        var kind = DocumentKinds.Detect(sourcePath);

        // 先挡掉已经是 PDF 的和明显不对的（未知/图片）——不管哪条路都搞不定。
        if (kind == DocumentKind.Pdf)
        {
            return ConversionPlan.Blocked("已经是 PDF，无需转换");
        }
        if (kind == DocumentKind.Unknown)
        {
            return ConversionPlan.Blocked("无法识别「" + Path.GetExtension(sourcePath) + "」是什么类型的文档");
        }
        if (kind == DocumentKind.Image)
        {
            return ConversionPlan.Blocked("图片请用「图片转换」模式（更快、不限量，还能多张合成一个 PDF）");
        }

        if (!converter.IsAvailable)
        {
            return ConversionPlan.Blocked("未检测到可用的转换引擎");
        }

        // A null result means no engine accepts this file, and the reason names the kind and
        // suggests installing LibreOffice.
        var engine = converter.TrySelectEngine(sourcePath);
        if (engine is null)
        {
            return ConversionPlan.Blocked("当前引擎不支持" + DocumentKinds.DisplayName(kind) + "格式，装 LibreOffice 可解决");
        }
        return ConversionPlan.Ready(engine.Kind);
    }

    /// <summary>某文件能转出的全部目标格式。</summary>
    public static IReadOnlyList<DocumentTarget> AvailableTargets(IDocumentConverter converter, string sourcePath)
        => DocumentTargets.AvailableFor(converter, sourcePath);
}

/// <summary>转换方案。</summary>
/// <param name="CanConvert">能否转换（不能转时 <paramref name="Reason"/> 是原因）。</param>
/// <param name="Engine">使用的转换引擎（能转时才有效）。</param>
/// <param name="Reason">不能转换时的简短原因；能转换时为空。</param>
public sealed record ConversionPlan(bool CanConvert, ConverterEngine Engine, string Reason)
{
    /// <summary>构造一个不可转的方案。</summary>
    public static ConversionPlan Blocked(string reason) => new(false, default, reason);

    /// <summary>构造一个可转的方案。</summary>
    public static ConversionPlan Ready(ConverterEngine engine) => new(true, engine, string.Empty);
}
