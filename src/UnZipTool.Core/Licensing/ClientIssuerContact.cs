/*
 * Holds the vendor contact channels built into the client and turns them into display text.
 * IsConfigured and Describe run the same blank test on the same three constants, so Describe
 * returns an empty string exactly when IsConfigured is false.
 */
using System.Collections.Generic;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// 客户端内置的厂商联系渠道。
///
/// 授权文件由公钥验证，联系渠道只能当作品牌信息，
/// 不能当作安全依据。</summary>
public static class ClientIssuerContact
{
    public const string Issuer = "UnZipTool";

    public const string Email = "support@vendor.example";
    public const string Im    = "";
    public const string Web   = "https://vendor.example";

    /// <summary>是否填写了真实联系渠道。</summary>
    public static bool IsConfigured =>
        !string.IsNullOrWhiteSpace(Email)
        || !string.IsNullOrWhiteSpace(Im)
        || !string.IsNullOrWhiteSpace(Web);

    /// <summary>拼成展示用的多行联系文本；未配置时返回空串。</summary>
    public static string Describe()
    {
        // Lines go in a fixed order (email, IM, web), the same order that
        // LicensePayload.DescribeIssuerContact uses.
        var lines = new List<string>();
        if (!string.IsNullOrWhiteSpace(Email)) lines.Add("邮箱：" + Email);
        if (!string.IsNullOrWhiteSpace(Im))    lines.Add("微信/QQ：" + Im);
        if (!string.IsNullOrWhiteSpace(Web))   lines.Add("网站：" + Web);
        return string.Join("\n", lines);
    }
}
