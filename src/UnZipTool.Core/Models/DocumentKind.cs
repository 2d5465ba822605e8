using UnZipTool.Core.Services;

namespace UnZipTool.Core.Models;

/// <summary>按扩展名识别出的源文档类型。</summary>
public enum DocumentKind
{
    Unknown,
    Pdf,
    Text,
    Spreadsheet,
    Presentation,
    Image,
}

/// <summary>
/// 源文档的识别与展示名，以及某个引擎能不能打开它。
/// </summary>
public static class DocumentKinds
{
    /// <summary>
    /// The same extensions the add-documents dialog offers, plus PDF so it can be told apart and
    /// refused.
    /// </summary>
    private static readonly Dictionary<string, DocumentKind> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".pdf"] = DocumentKind.Pdf,
        [".doc"] = DocumentKind.Text,
        [".docx"] = DocumentKind.Text,
        [".rtf"] = DocumentKind.Text,
        [".odt"] = DocumentKind.Text,
        [".txt"] = DocumentKind.Text,
        [".md"] = DocumentKind.Text,
        [".xls"] = DocumentKind.Spreadsheet,
        [".xlsx"] = DocumentKind.Spreadsheet,
        [".ods"] = DocumentKind.Spreadsheet,
        [".csv"] = DocumentKind.Spreadsheet,
        [".ppt"] = DocumentKind.Presentation,
        [".pptx"] = DocumentKind.Presentation,
        [".odp"] = DocumentKind.Presentation,
        [".png"] = DocumentKind.Image,
        [".jpg"] = DocumentKind.Image,
        [".jpeg"] = DocumentKind.Image,
        [".bmp"] = DocumentKind.Image,
        [".gif"] = DocumentKind.Image,
        [".tif"] = DocumentKind.Image,
        [".tiff"] = DocumentKind.Image,
        [".webp"] = DocumentKind.Image,
    };

    /// <summary>
    /// Microsoft Office opens only its own Word / Excel / PowerPoint files; ODF, Markdown and
    /// images need LibreOffice, as the Office engine's error message says.
    /// </summary>
    private static readonly HashSet<string> OfficeExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".doc", ".docx", ".xls", ".xlsx", ".ppt", ".pptx",
    };

    public static DocumentKind Detect(string path) =>
        ByExtension.GetValueOrDefault(Path.GetExtension(path), DocumentKind.Unknown);

    public static string DisplayName(DocumentKind kind) => kind switch
    {
        DocumentKind.Pdf => "PDF 文档",
        DocumentKind.Text => "Word 文档",
        DocumentKind.Spreadsheet => "Excel 表格",
        DocumentKind.Presentation => "PPT 演示文稿",
        DocumentKind.Image => "图片",
        _ => "未知文件",
    };

    /// <summary>该引擎能否打开这个源文件（不看目标格式，目标见 <see cref="DocumentTargets.CanConvert"/>）。</summary>
    public static bool CanConvert(ConverterEngine engine, string path) => engine switch
    {
        ConverterEngine.LibreOffice => Detect(path) is DocumentKind.Text or DocumentKind.Spreadsheet
            or DocumentKind.Presentation or DocumentKind.Image,
        ConverterEngine.MicrosoftOffice => OfficeExtensions.Contains(Path.GetExtension(path)),
        _ => false,
    };
}
