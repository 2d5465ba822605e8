using UnZipTool.Core.Models;

namespace UnZipTool.App.ViewModels;

/// <summary>一次解压完成后的通知参数：解压结果，以及一句给用户看的提示。</summary>
public sealed record ExtractionCompletedEventArgs(
    ExtractionResult Result,
    string Message);
