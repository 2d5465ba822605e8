namespace UnZipTool.App.Models;

/// <summary>压缩包页列表里的一行，由 Core 的 ArchiveEntryInfo 转来。</summary>
public sealed record ArchiveEntry(string FileName, long Size, long CompressedSize, DateTimeOffset? ModifiedTime);
