namespace UnZipTool.Core.Models;

/// <summary>
/// 图片格式转换的参数：源文件、目标位置与目标格式。
/// </summary>
/// <remarks>
/// 纯数据且无行为，放在 Core 便于单测。
/// </remarks>
/// <param name="SourcePath">要转换的源图片路径。</param>
/// <param name="DestinationPath">输出文件路径。</param>
/// <param name="Format">目标编码格式。</param>
/// <param name="Quality">
/// 1–100，用于有损编码（见 <see cref="ImageFormats.IsLossy"/>）。
/// </param>
/// <param name="MaxWidth">限制最大宽度（像素）；<c>null</c> 为不缩放。</param>
/// <param name="MaxHeight">限制最大高度（像素）；<c>null</c> 为不缩放。</param>
public sealed record ImageConvertOptions(
    string SourcePath,
    string DestinationPath,
    ImageTargetFormat Format,
    int Quality = 90,
    int? MaxWidth = null,
    int? MaxHeight = null);
