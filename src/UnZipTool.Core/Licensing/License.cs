/*
 * Defines the JSON shapes of a license. LicensePayload has its short property names fixed by
 * JsonPropertyName. LicenseEnvelope carries the payload as a string next to its signature and
 * algorithm name. The payload's computed members are marked JsonIgnore so they stay out of the
 * serialized form. They derive the plan name, the validity text and the issuer contact text from
 * the stored strings.
 */
using System.Text.Json.Serialization;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// 授权文件里签名覆盖的数据。字段名刻意取得很短（id/to/exp…），以压缩整张授权单。
/// 时间一律用字符串保存。
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// Initializers act as defaults when a key is absent from the JSON, because deserialization
    /// only overwrites the properties it finds.
    /// </summary>
    [JsonPropertyName("v")]
    public int Version { get; set; } = 1;

    [JsonPropertyName("id")]
    public string LicenseId { get; set; } = string.Empty;

    [JsonPropertyName("to")]
    public string Licensee { get; set; } = string.Empty;

    /// <summary>授权绑定邮箱。</summary>
    [JsonPropertyName("email")]
    public string Email { get; set; }

    /// <summary>授权绑定的设备指纹。</summary>
    [JsonPropertyName("mid")]
    public string MachineId { get; set; }

    /// <summary>
    /// null 表示永久有效。
    /// </summary>
    [JsonPropertyName("exp")]
    public string ExpiresAt { get; set; }

    [JsonPropertyName("iat")]
    public string IssuedAt { get; set; } = string.Empty;

    [JsonPropertyName("plan")]
    public string PlanId { get; set; }

    /// <summary>授权单上写入的计划展示名（如"年度订阅"、"永久使用"）。</summary>
    [JsonPropertyName("planName")]
    public string PlanName { get; set; }

    [JsonPropertyName("ed")]
    public string Edition { get; set; } = "Standard";

    [JsonPropertyName("feat")]
    public List<string> Features { get; set; } = new();

    /// <summary>签发方名称。</summary>
    [JsonPropertyName("iss")]
    public string Issuer { get; set; }

    /// <summary>签发方邮箱。授权由公钥验证，联系渠道是品牌信息而非安全依据。</summary>
    [JsonPropertyName("issmail")]
    public string IssuerEmail { get; set; }

    /// <summary>签发方网站。</summary>
    [JsonPropertyName("issweb")]
    public string IssuerWeb { get; set; }

    /// <summary>签发方即时通讯号（微信/QQ）。</summary>
    [JsonPropertyName("issim")]
    public string IssuerIm { get; set; }

    /// <summary>
    /// A whitespace-only expiry counts as perpetual, not just null or empty.
    /// </summary>
    [JsonIgnore]
    public bool IsPerpetual => string.IsNullOrWhiteSpace(ExpiresAt);

    /// <summary>授权单是否自带联系渠道。</summary>
    [JsonIgnore]
    public bool HasIssuerContact =>
        !string.IsNullOrWhiteSpace(IssuerEmail)
        || !string.IsNullOrWhiteSpace(IssuerWeb)
        || !string.IsNullOrWhiteSpace(IssuerIm);

    /// <summary>授权单上的计划展示名；没写时从编号 / 到期时间推断。</summary>
    [JsonIgnore]
    public string PlanDisplayName =>
        !string.IsNullOrWhiteSpace(PlanName)
            ? PlanName
            : LicensePlanCatalog.Find(PlanId)?.Name
              ?? LicensePlanCatalog.DescribeExpiry(ExpiresAt)
              ?? string.Empty;

    /// <summary>生成「授权说明」用的最终文字，例如"年度订阅 · 有效期至 2026-09-17"。</summary>
    public string DescribeValidity()
    {
        // The name comes from PlanName, then LicensePlanCatalog.Find(PlanId), then
        // DescribeExpiry(ExpiresAt), then an empty string; an empty name drops both the prefix and
        // the separator in either form.
        var name = PlanDisplayName;
        if (IsPerpetual)
        {
            return string.IsNullOrEmpty(name) ? "永久授权" : $"{name} · 永久有效";
        }

        // ExpiresAt is printed exactly as stored, without parsing or reformatting.
        return string.IsNullOrEmpty(name) ? $"有效期至 {ExpiresAt}" : $"{name} · 有效期至 {ExpiresAt}";
    }

    /// <summary>把签发方联系渠道拼成多行文字；没有则返回空串。</summary>
    public string DescribeIssuerContact()
    {
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(IssuerEmail)) lines.Add($"邮箱：{IssuerEmail}");
        if (!string.IsNullOrWhiteSpace(IssuerIm))    lines.Add($"微信/QQ：{IssuerIm}");
        if (!string.IsNullOrWhiteSpace(IssuerWeb))   lines.Add($"网站：{IssuerWeb}");
        // The channel order (email, IM, web) matches ClientIssuerContact.Describe, so both sources
        // render the same way.
        return lines.Count == 0 ? string.Empty : string.Join("\n", lines);
    }
}

/// <summary>授权单信封：payload 是签名原文，sig 是对它的数字签名。</summary>
public sealed class LicenseEnvelope
{
    /// <summary>
    /// Keeping the payload as a string leaves its exact text intact through envelope
    /// deserialization, which a nested object would not.
    /// </summary>
    [JsonPropertyName("payload")]
    public string Payload { get; set; } = string.Empty;

    [JsonPropertyName("sig")]
    public string Signature { get; set; } = string.Empty;

    /// <summary>签名算法，默认 ES256。</summary>
    [JsonPropertyName("alg")]
    public string Algorithm { get; set; } = "ES256";
}
