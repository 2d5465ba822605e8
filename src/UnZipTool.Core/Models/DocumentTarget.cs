namespace UnZipTool.Core.Models;

/// <summary>
/// 문서 변환 대상 포맷 요약입니다.
/// </summary>
public sealed record DocumentTarget(DocumentTargetFormat Format, string Extension, string DisplayName, string Hint);
