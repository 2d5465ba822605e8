using UnZipTool.Core.Models;

namespace UnZipTool.App.ViewModels;

/// <summary>一次任务（解压、压缩或转换）结束后的通知参数：结局，以及一句给用户看的提示。</summary>
public sealed record ExtractionCompletedEventArgs(
    ExtractionResult Result,
    string Message);
