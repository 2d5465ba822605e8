namespace UnZipTool.Core.Models;

/// <summary>
/// 文档转换目标格式的摘要：扩展名、菜单上的显示名与说明。
/// </summary>
public sealed record DocumentTarget(DocumentTargetFormat Format, string Extension, string DisplayName, string Hint);
