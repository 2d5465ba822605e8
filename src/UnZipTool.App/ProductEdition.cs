namespace UnZipTool.App;

/// <summary>
/// 区分直装版与 Microsoft Store 版。
/// </summary>
public sealed class ProductEdition
{
    /// <summary>
    /// Single shared instance; the private constructor keeps every caller reading the same edition
    /// flags.
    /// </summary>
    public static ProductEdition Current { get; } = new();

    /// <summary>
    /// IsStoreEdition is fixed to false here, so ShowLicensingUi is true and QuotaExceededHint
    /// returns the activation text.
    /// </summary>
    private ProductEdition()
    {
    }

    /// <summary>Microsoft Store（MSIX）版本：隐藏整个授权界面。</summary>
    public bool IsStoreEdition => false;

    /// <summary>显示给用户的版本号后缀。</summary>
    public string EditionSuffix => string.Empty;

    /// <summary>授权相关入口（顶栏「激活」、右键菜单）在 Store 版不出现。</summary>
    public bool ShowLicensingUi => !IsStoreEdition;

    /// <summary>
    /// 免费版超限时的引导文案。直装版引导到激活；Store 版建议分批处理。
    /// </summary>
    public string QuotaExceededHint => IsStoreEdition
        ? "可以分多次处理，或减少单次选择的文件数量。"
        : "可激活完整版解除限制。";
}
