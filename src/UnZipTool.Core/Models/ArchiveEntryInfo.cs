namespace UnZipTool.Core.Models;

/// <summary>
/// 压缩包目录里的一个文件条目。
/// </summary>
/// <param name="FileName">包内完整路径（以 "/" 分隔）。</param>
/// <param name="Size">解压后的大小（字节）。</param>
/// <param name="CompressedSize">压缩后的大小（字节）。</param>
/// <param name="ModifiedTime">修改时间；压缩包没记录时为 null。</param>
public sealed record ArchiveEntryInfo(string FileName, long Size, long CompressedSize, DateTimeOffset? ModifiedTime);
