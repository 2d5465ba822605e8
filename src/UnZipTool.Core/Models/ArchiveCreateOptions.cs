namespace UnZipTool.Core.Models;

/// <summary>
/// 创建压缩包的参数。
/// </summary>
/// <param name="SourcePaths">要压缩的文件/文件夹路径（多选）。</param>
/// <param name="DestinationPath">输出压缩包路径。</param>
/// <param name="Format">目标格式。</param>
/// <param name="Level">压缩强度。</param>
/// <param name="IncludeRootFolder">包含根文件夹；关闭则只把内部内容压进压缩包。</param>
public sealed record ArchiveCreateOptions(
    IReadOnlyList<string> SourcePaths,
    string DestinationPath,
    ArchiveWriteFormat Format = ArchiveWriteFormat.Zip,
    ArchiveCompressionLevel Level = ArchiveCompressionLevel.Normal,
    bool IncludeRootFolder = true);
