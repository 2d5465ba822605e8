/*
 * Enumerations shared by the licensing code: the separately metered operations, the outcome of
 * checking a license, and the source of an entitlement.
 */
namespace UnZipTool.Core.Licensing;

/// <summary>按免费额度分开计量的四种业务。</summary>
public enum WorkOperation
{
    Extract,
    Compress,
    ConvertDocument,
    ConvertImage,
}

/// <summary>许可证校验结果；只有 Valid 算已授权。</summary>
public enum LicenseStatus
{
    Valid,
    NotFound,
    PublicKeyMissing,
    Malformed,
    UnsupportedVersion,
    BadSignature,
    MachineMismatch,
    Expired,
}

/// <summary>权益来自哪里。</summary>
public enum EntitlementKind
{
    None,
    LicenseFile,
    MicrosoftStore,
}
