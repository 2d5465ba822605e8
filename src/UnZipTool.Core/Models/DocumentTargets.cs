/*
 * Maps each document target format to its extension, menu label and description through one
 * private catalog, and works out which targets a source file can reach with the engines at hand.
 * AvailableFor detects the source kind, asks the converter which engines exist, and keeps each
 * catalog entry that CanConvert accepts for at least one of them, in catalog enumeration order.
 * CanConvert hands off to one hard-coded table per engine. ExplainUnavailable gives the fallback
 * message when that list comes back empty. Lookups by format index the catalog directly, so a
 * format with no entry throws KeyNotFoundException.
 */
using System.Collections.Generic;
using System.Linq;
using UnZipTool.Core.Services;

namespace UnZipTool.Core.Models;

/// <summary>
/// 提供外部格式转换里"目标格式"的元数据：扩展名、下拉菜单上的人类可读标签，
/// 以及某个引擎能不能产出它。
/// </summary>
/// <remarks>
/// <para>
/// 这是个纯数据类，不做任何转换。放在 Core 里是为了让它可以被单元测试直接覆盖，
/// 而无需引用 WPF 或真正去调一遍 Word / soffice。
/// </para>
/// <para>
/// 目录里只收录至少一个引擎能产出的目标。PowerPoint 的网页导出不在其中，
/// 因为新版 Office 已移除该导出器；在菜单里暴露它只会挂出一个产出垃圾的选项。
/// </para>
/// </remarks>
public static class DocumentTargets
{
    /// <summary>按格式取元数据。</summary>
    public static DocumentTarget Get(DocumentTargetFormat format) => Catalog[format];

    /// <summary>菜单展示原样返回.</summary>
    public static string DisplayName(DocumentTargetFormat format) => Catalog[format].DisplayName;

    /// <summary>返回目标文件扩展名（含前导点）。</summary>
    public static string Extension(DocumentTargetFormat format) => Catalog[format].Extension;

    /// <summary>
    /// 按扩展名反查格式；用于用户手动输入"另存为"的文件名时识别意图。
    /// 不区分大小写，接受带或不带前导点。
    /// </summary>
    public static DocumentTargetFormat? FromExtension(string extension)
    {
        // 统一成带点形式再比：入参可能是 ".tif" 也可能是 "tif"。
        var normalized = extension.StartsWith('.') ? extension : "." + extension;
        // A linear scan over the fifteen catalog entries; the first entry whose extension matches
        // wins.
        foreach (var (format, target) in Catalog)
        {
            // The comparison is ordinal and ignores case, so "DOCX" becomes ".DOCX", matches
            // ".docx" and returns Docx. ".htm" returns null because only ".html" is listed.
            if (string.Equals(target.Extension, normalized, System.StringComparison.OrdinalIgnoreCase))
            {
                return format;
            }
        }

        // Reached for extensions that no catalog entry uses, such as image-only ones like ".png",
        // so callers must treat null as "no document target".
        return null;
    }

    /// <summary>
    /// 判断指定引擎能否把 <paramref name="kind"/> 的文件转成 <paramref name="target"/>。
    /// 这是引擎能力的**单一真相源**——下面两个私有方法硬编码的条件，错位一个就会
    /// 出现"菜单里有但一跑就炸"或者"明明能转却藏着"。
    /// </summary>
    public static bool CanConvert(ConverterEngine engine, DocumentKind kind, DocumentTargetFormat target)
    {
        // Any engine value other than LibreOffice or MicrosoftOffice yields false. Example: a
        // presentation to Odp is true for MicrosoftOffice but false for LibreOffice, which turns
        // presentations only into PDF.
        return engine == ConverterEngine.LibreOffice
            ? CanConvertWithLibreOffice(kind, target)
            : engine == ConverterEngine.MicrosoftOffice && CanConvertWithOffice(kind, target);
    }

    /// <summary>
    /// Image sources fall to the default arm, so Office converts no images at all. A catalog format
    /// added without an arm in either table never appears in any menu.
    /// </summary>
    private static bool CanConvertWithOffice(DocumentKind kind, DocumentTargetFormat target) =>
        kind switch
        {
            DocumentKind.Text => target
                is DocumentTargetFormat.Pdf
                or DocumentTargetFormat.Txt or DocumentTargetFormat.Rtf
                or DocumentTargetFormat.Doc or DocumentTargetFormat.Docx
                or DocumentTargetFormat.Odt or DocumentTargetFormat.Html or DocumentTargetFormat.Xml,
            DocumentKind.Spreadsheet => target
                is DocumentTargetFormat.Pdf or DocumentTargetFormat.Txt
                or DocumentTargetFormat.Xlsx or DocumentTargetFormat.Xls or DocumentTargetFormat.Csv
                or DocumentTargetFormat.Html or DocumentTargetFormat.Ods or DocumentTargetFormat.Xml,
            DocumentKind.Presentation => target
                is DocumentTargetFormat.Pdf
                or DocumentTargetFormat.Pptx or DocumentTargetFormat.Ppt
                or DocumentTargetFormat.Odp or DocumentTargetFormat.Rtf,
            _ => false,
        };

    /// <summary>
    /// This table covers Image to PDF, which Office lacks, but it has no Xml, Doc, Xls, Ppt, Pptx
    /// or Odp targets.
    /// </summary>
    private static bool CanConvertWithLibreOffice(DocumentKind kind, DocumentTargetFormat target) =>
        kind switch
        {
            DocumentKind.Text => target is DocumentTargetFormat.Pdf
                or DocumentTargetFormat.Txt or DocumentTargetFormat.Html
                or DocumentTargetFormat.Rtf or DocumentTargetFormat.Docx
                or DocumentTargetFormat.Odt,
            DocumentKind.Spreadsheet => target is DocumentTargetFormat.Pdf
                or DocumentTargetFormat.Html or DocumentTargetFormat.Csv
                or DocumentTargetFormat.Xlsx or DocumentTargetFormat.Ods,
            DocumentKind.Presentation => target is DocumentTargetFormat.Pdf,
            DocumentKind.Image => target is DocumentTargetFormat.Pdf,
            _ => false,
        };

    /// <summary>
    /// 返回"此刻可选的目标格式"，菜单构建时直接枚举。
    /// </summary>
    /// <remarks>
    /// PDF 源返回空——再转哪个都是多余的。未知源也返回空而不是硬塞一个默认目标：
    /// 用户没选中受支持的文件就开菜单，我们没有正当理由替他猜。
    /// </remarks>
    public static IReadOnlyList<DocumentTarget> AvailableFor(IDocumentConverter converter, string sourcePath)
    {
        var kind = DocumentKinds.Detect(sourcePath);
        // Neither kind is listed in any engine table; the early return makes the empty result
        // explicit instead of relying on the default arms.
        if (kind is DocumentKind.Pdf or DocumentKind.Unknown)
        {
            return System.Array.Empty<DocumentTarget>();
        }

        // Read once into a local and reused for every target. Example: an image source with
        // [MicrosoftOffice] yields an empty list, while [LibreOffice] yields only the PDF entry.
        var engines = converter.AvailableEngineKinds;
        // With no engines, Any would already reject every target; this just skips the scan.
        if (engines.Count == 0)
        {
            return System.Array.Empty<DocumentTarget>();
        }

        // 只取至少有一个可用引擎支持的目标，避免用户选中就被引擎拒绝。
        return Catalog.Values
            .Where(target => engines.Any(engine => CanConvert(engine, kind, target.Format)))
            .ToList();
    }

    /// <summary>
    /// 能力不足时的人话解释；上层应优先展示这一段，而不是异常详情。
    /// </summary>
    public static string ExplainUnavailable(DocumentKind kind, IReadOnlyList<ConverterEngine> engines)
    {
        // Checks run in this order, so a PDF source with no engines still gets the already-PDF
        // message rather than the missing-engine one.
        if (kind == DocumentKind.Pdf)
        {
            return "这已经是 PDF，无需转换。";
        }

        if (kind == DocumentKind.Unknown)
        {
            return "无法识别这个文件的类型。";
        }

        if (engines.Count == 0)
        {
            return "未检测到可用的转换引擎，装 LibreOffice 可解锁更多格式。";
        }

        // True only when Office is present and LibreOffice is not. Both engines, or LibreOffice
        // alone, fall through to the generic message. With [MicrosoftOffice], a presentation gets
        // the presentation-specific text and a spreadsheet gets the Office-formats text.
        var onlyOffice = engines.Contains(ConverterEngine.MicrosoftOffice) && !engines.Contains(ConverterEngine.LibreOffice);
        return onlyOffice
            ? kind == DocumentKind.Presentation
                ? "当前只有 Microsoft Office：演示文稿可转 PDF / odp / pptx / ppt / rtf。（PowerPoint 的网页导出已被新版 Office 移除。）"
                : "当前只有 Microsoft Office：可转 PDF 与 Office 原生格式。装一个免费的 LibreOffice 可额外解锁 ODF 系列格式。"
            : "当前引擎不支持把这个文件转成其它格式。";
    }

    /// <summary>
    /// 目标目录。键的插入顺序即菜单排列顺序，调换本字典的键，菜单顺序立刻变了。
    /// </summary>
    private static readonly Dictionary<DocumentTargetFormat, DocumentTarget> Catalog = new()
    {
        [DocumentTargetFormat.Pdf] = new DocumentTarget(DocumentTargetFormat.Pdf, ".pdf", "PDF（.pdf）", "通用格式，排版固定，任何设备打开都一样。"),
        [DocumentTargetFormat.Txt] = new DocumentTarget(DocumentTargetFormat.Txt, ".txt", "纯文本（.txt）", "只保留文字，丢失所有排版、图片与表格。"),
        [DocumentTargetFormat.Html] = new DocumentTarget(DocumentTargetFormat.Html, ".html", "网页（.html）", "保留基本结构与样式，可用浏览器打开。"),
        [DocumentTargetFormat.Rtf] = new DocumentTarget(DocumentTargetFormat.Rtf, ".rtf", "富文本（.rtf）", "保留基本排版，兼容性好。"),
        [DocumentTargetFormat.Docx] = new DocumentTarget(DocumentTargetFormat.Docx, ".docx", "Word 文档（.docx）", "转为 Word 格式，便于继续编辑。"),
        [DocumentTargetFormat.Doc] = new DocumentTarget(DocumentTargetFormat.Doc, ".doc", "Word 97-2003（.doc）", "旧版 Word 格式，供老版本 Office 打开。"),
        [DocumentTargetFormat.Odt] = new DocumentTarget(DocumentTargetFormat.Odt, ".odt", "ODF 文本文档（.odt）", "LibreOffice / OpenOffice 的原生格式。"),
        [DocumentTargetFormat.Xml] = new DocumentTarget(DocumentTargetFormat.Xml, ".xml", "XML（.xml）", "结构化数据，供程序读取；Word 与 Excel 各用各自的 XML 方言。"),
        [DocumentTargetFormat.Csv] = new DocumentTarget(DocumentTargetFormat.Csv, ".csv", "逗号分隔值（.csv）", "表格数据转纯文本；**只会导出当前工作表**。"),
        [DocumentTargetFormat.Xlsx] = new DocumentTarget(DocumentTargetFormat.Xlsx, ".xlsx", "Excel 工作簿（.xlsx）", "转为 Excel 格式。"),
        [DocumentTargetFormat.Xls] = new DocumentTarget(DocumentTargetFormat.Xls, ".xls", "Excel 97-2003（.xls）", "旧版 Excel 格式。"),
        [DocumentTargetFormat.Ods] = new DocumentTarget(DocumentTargetFormat.Ods, ".ods", "ODF 电子表格（.ods）", "LibreOffice / OpenOffice 的原生表格格式。"),
        [DocumentTargetFormat.Pptx] = new DocumentTarget(DocumentTargetFormat.Pptx, ".pptx", "PowerPoint 演示文稿（.pptx）", "转为 PowerPoint 格式。"),
        [DocumentTargetFormat.Ppt] = new DocumentTarget(DocumentTargetFormat.Ppt, ".ppt", "PowerPoint 97-2003（.ppt）", "旧版 PowerPoint 格式。"),
        [DocumentTargetFormat.Odp] = new DocumentTarget(DocumentTargetFormat.Odp, ".odp", "ODF 演示文稿（.odp）", "LibreOffice / OpenOffice 的原生演示格式。"),
    };
}
