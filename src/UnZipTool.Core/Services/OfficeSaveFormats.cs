using UnZipTool.Core.Models;

namespace UnZipTool.Core.Services;

/// <summary>
/// Microsoft Office 各应用的 SaveAs / ExportAsFixedFormat 格式常量
/// 来自《Microsoft Office Object Model Reference》（Word / Excel / PowerPoint）。
/// </summary>
/// <remarks>
/// Word 转 PDF 走 ExportAsFixedFormat，其余组合都走 SaveAs。
/// </remarks>
internal static class OfficeSaveFormats
{
    /// <summary>
    /// Word's PDF entry is an ExportAsFixedFormat format code; the other entries are SaveAs format
    /// codes.
    /// </summary>
    private static readonly Dictionary<DocumentTargetFormat, int> WordFormats = new()
    {
        [DocumentTargetFormat.Pdf] = 17,  // ExportAsFixedFormat PDF
        [DocumentTargetFormat.Txt] = 2,   // wdFormatText
        [DocumentTargetFormat.Rtf] = 6,   // wdFormatRTF
        [DocumentTargetFormat.Html] = 8,  // wdFormatHTML
        [DocumentTargetFormat.Docx] = 16, // wdFormatDocumentDefault（即 .docx）
        [DocumentTargetFormat.Doc] = 0,   // wdFormatDocument（老二进制）
        [DocumentTargetFormat.Odt] = 23,  // wdFormatOpenDocumentText
        [DocumentTargetFormat.Xml] = 11   // wdFormatXML（Flat XML）
    };

    private static readonly Dictionary<DocumentTargetFormat, int> ExcelFormats = new()
    {
        [DocumentTargetFormat.Pdf] = 57,   // xlTypePDF
        [DocumentTargetFormat.Csv] = 6,    // xlCSV（本地 ANSI 编码）
        [DocumentTargetFormat.Txt] = -4158, // xlCurrentPlatformText（制表符分隔的纯文本）
        [DocumentTargetFormat.Xlsx] = 51,  // xlOPENXMLWorkbook
        [DocumentTargetFormat.Xls] = 56,   // xlExcel8（Excel 97–2003）
        [DocumentTargetFormat.Ods] = 60,   // xlOpenDocumentSpreadsheet
        [DocumentTargetFormat.Html] = 44,  // xlHtml
        [DocumentTargetFormat.Xml] = 46    // xlXMLSpreadsheet
    };

    private static readonly Dictionary<DocumentTargetFormat, int> PowerPointFormats = new()
    {
        [DocumentTargetFormat.Pdf] = 32,   // ppSaveAsPDF
        [DocumentTargetFormat.Odp] = 35,   // ppSaveAsOpenDocumentPresentation
        [DocumentTargetFormat.Pptx] = 24,  // ppSaveAsOpenXMLPresentation
        [DocumentTargetFormat.Ppt] = 1,    // ppSaveAsPresentation（老二进制）
        [DocumentTargetFormat.Rtf] = 6     // ppSaveAsRTF
    };

    /// <summary>返回 null 表示该文档种类没有到 <paramref name="target"/> 的格式号。</summary>
    public static int? Resolve(DocumentKind kind, DocumentTargetFormat target)
    {
        var table = TableFor(kind);
        // A null result covers both a kind with no table and a target missing from the table; the
        // caller reports both the same way.
        return table is null || !table.TryGetValue(target, out var code) ? null : code;
    }

    /// <summary>Word 转 PDF 时走 <c>ExportAsFixedFormat</c> 而非 SaveAs。</summary>
    public static bool UseFixedFormatExport(DocumentKind kind, DocumentTargetFormat target) =>
        kind == DocumentKind.Text && target == DocumentTargetFormat.Pdf;

    private static Dictionary<DocumentTargetFormat, int>? TableFor(DocumentKind kind) => kind switch
    {
        DocumentKind.Text => WordFormats,
        DocumentKind.Spreadsheet => ExcelFormats,
        DocumentKind.Presentation => PowerPointFormats,
        _ => null
    };
}
