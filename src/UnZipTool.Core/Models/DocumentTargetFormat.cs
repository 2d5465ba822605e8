namespace UnZipTool.Core.Models;

/// <summary>
/// 文档转换的目标格式，元数据见 <see cref="DocumentTargets"/>。Pdf 排第一，所以默认值就是 PDF。
/// </summary>
public enum DocumentTargetFormat
{
    Pdf,
    Txt,
    Html,
    Rtf,
    Docx,
    Doc,
    Odt,
    Xml,
    Csv,
    Xlsx,
    Xls,
    Ods,
    Pptx,
    Ppt,
    Odp,
}
