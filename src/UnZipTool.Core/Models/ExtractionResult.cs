/*
 * Lists how a job ended, so the UI can pick its dialog.
 */
namespace UnZipTool.Core.Models;

/// <summary>一次任务（解压、压缩或转换）的结局，界面按它选择弹窗的标题与图标。</summary>
public enum ExtractionResult
{
    Success,
    Cancelled,
    Failed,
    QuotaExceeded,
}
