/*
 * Checks a pasted or stored license text and turns it into a LicenseCheckResult. The text may be
 * wrapped in BEGIN/END markers. It holds an envelope, given either as JSON or as one Base64URL
 * blob of that JSON, with an algorithm name, a Base64URL payload and a Base64URL signature. Verify
 * unwraps the envelope and checks the ECDSA/SHA-256 signature over the raw payload bytes with the
 * given SPKI key. Only after that does it parse the payload JSON and apply the version, machine
 * and expiry rules. Each step returns at its first failure with its own status, so the order of
 * checks decides which status a caller sees.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace UnZipTool.Core.Licensing;

/// <summary>Base64URL without padding (RFC 7515), the encoding both the envelope and signature use.</summary>
internal static class Base64Url
{
    /// <summary>
    /// Standard Base64 with the '=' padding removed and '+' and '/' swapped for '-' and '_'; three
    /// bytes give four characters, one byte gives two.
    /// </summary>
    public static string Encode(ReadOnlySpan<byte> bytes) =>
        Convert.ToBase64String(bytes, Base64FormattingOptions.None).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public static byte[] Decode(string text)
    {
        var s = text.Trim().Replace('-', '+').Replace('_', '/');
        // Pads the length back to a multiple of four: a 6-character input gets (4 - 6 % 4) % 4 = 2
        // '=' signs, an 8-character input gets none. A length with remainder 1 pads to a form
        // Convert rejects with FormatException.
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        return Convert.FromBase64String(s);
    }

    /// <summary>
    /// Only FormatException is caught, so bad characters or lengths give false with an empty array
    /// instead of throwing.
    /// </summary>
    public static bool TryDecode(string text, out byte[] bytes)
    {
        try
        {
            bytes = Decode(text);
            return true;
        }
        catch (FormatException)
        {
            bytes = Array.Empty<byte>();
            return false;
        }
    }
}

/// <summary>
/// Verifies a license: PEM frame → envelope → algorithm → ECDSA signature → payload version →
/// machine binding → expiry. This is the only place a license is accepted as real, so it
/// never trusts any payload field before the signature passes.
/// </summary>
public static class LicenseVerifier
{
    /// <summary>The single source of license payload schema version in the whole app.</summary>
    public const int SupportedPayloadVersion = 1;

    /// <summary>
    /// Runs the full check. <paramref name="today"/> is injectable so expiry behaviour is
    /// testable without depending on the calendar; when it is not given, today's date is
    /// taken in UTC.
    /// </summary>
    public static LicenseCheckResult Verify(
        string? text,
        string publicKeySpkiBase64,
        string machineId,
        DateOnly? today = null,
        bool checkMachineBinding = true)
    {
        // Checked before the key, so an empty input reports NotFound even when no public key is
        // set.
        if (string.IsNullOrWhiteSpace(text))
        {
            return LicenseCheckResult.Fail(LicenseStatus.NotFound, "没有提供许可证。");
        }

        if (string.IsNullOrWhiteSpace(publicKeySpkiBase64))
        {
            return LicenseCheckResult.Fail(
                LicenseStatus.PublicKeyMissing,
                "程序未内置签发公钥，无法校验许可证（发行版构建配置缺失）。");
        }

        if (!TryParseEnvelope(text, out var envelope, out var frameError))
        {
            return LicenseCheckResult.Fail(LicenseStatus.Malformed, frameError);
        }

        // Only the exact, case-sensitive name ES256 passes; any other value is reported as
        // UnsupportedVersion rather than Malformed.
        if (!string.Equals(envelope.Algorithm, "ES256", StringComparison.Ordinal))
        {
            return LicenseCheckResult.Fail(
                LicenseStatus.UnsupportedVersion,
                $"不支持的签名算法「{envelope.Algorithm}」，请升级程序。");
        }

        if (!Base64Url.TryDecode(envelope.Payload, out var payloadBytes))
        {
            return LicenseCheckResult.Fail(LicenseStatus.Malformed, "许可证载荷不是合法的 Base64Url 编码。");
        }

        if (!Base64Url.TryDecode(envelope.Signature, out var signatureBytes))
        {
            return LicenseCheckResult.Fail(LicenseStatus.Malformed, "许可证签名不是合法的 Base64Url 编码。");
        }

        // The signature covers the decoded payload bytes, not their Base64URL text, and no payload
        // field is read until it passes.
        if (!VerifySignature(payloadBytes, signatureBytes, publicKeySpkiBase64))
        {
            return LicenseCheckResult.Fail(LicenseStatus.BadSignature, "许可证签名无效——文件可能已损坏，或并非由官方签发。");
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (JsonException ex)
        {
            return LicenseCheckResult.Fail(LicenseStatus.Malformed, "许可证载荷解析失败：" + ex.Message);
        }

        if (payload is null)
        {
            return LicenseCheckResult.Fail(LicenseStatus.Malformed, "许可证载荷为空。");
        }

        // Only newer versions are rejected; any version up to SupportedPayloadVersion passes this
        // check.
        if (payload.Version > SupportedPayloadVersion)
        {
            return LicenseCheckResult.Fail(
                LicenseStatus.UnsupportedVersion,
                $"许可证格式版本为 {payload.Version}，本程序最高支持 {SupportedPayloadVersion}，请升级程序。");
        }

        // A payload without a MachineId is unbound and passes on any machine. Otherwise both IDs
        // are compared without hyphens and case, so ABCD-12EF matches abcd12ef. The failure keeps
        // the payload so the issuer's contact can still be shown.
        if (checkMachineBinding
            && !string.IsNullOrWhiteSpace(payload.MachineId)
            && !string.Equals(Normalize(payload.MachineId), Normalize(machineId), StringComparison.OrdinalIgnoreCase))
        {
            return LicenseCheckResult.Fail(
                LicenseStatus.MachineMismatch,
                "该许可证绑定的是另一台设备。请把本机身份码发给签发方换取新许可证。",
                payload);
        }

        var effectiveToday = today
            ?? DateOnly.FromDateTime(DateTime.UtcNow);

        if (!string.IsNullOrWhiteSpace(payload.ExpiresAt))
        {
            // DateOnly.TryParse here uses the current culture's date formats.
            if (!DateOnly.TryParse(payload.ExpiresAt, out var expires))
            {
                return LicenseCheckResult.Fail(LicenseStatus.Malformed, "许可证到期日期无法识别：" + payload.ExpiresAt);
            }

            // Expiry is inclusive: a license stays valid through its expiry date and fails from
            // the next day on.
            if (effectiveToday > expires)
            {
                var kind = payload.PlanDisplayName;

                // Names the plan in the message when PlanDisplayName is set, otherwise uses a
                // generic subject.
                var subject = string.IsNullOrEmpty(kind) ? "许可证" : kind + "授权";
                return LicenseCheckResult.Fail(
                    LicenseStatus.Expired,
                    $"{subject}已于 {expires:yyyy-MM-dd} 到期。",
                    payload);
            }
        }

        return new LicenseCheckResult(
            LicenseStatus.Valid,
            payload,
            payload.IsPerpetual
                ? $"已授权给 {payload.Licensee}（永久）。"
                : $"已授权给 {payload.Licensee}（有效期至 {payload.ExpiresAt}）。");
    }

    /// <summary>
    /// Bad key Base64 or a key the crypto layer rejects counts as a failed signature instead of
    /// throwing; VerifyData hashes the payload with SHA-256 itself.
    /// </summary>
    private static bool VerifySignature(byte[] payload, byte[] signature, string publicKeySpkiBase64)
    {
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(publicKeySpkiBase64), out _);
            return ecdsa.VerifyData(payload, signature, HashAlgorithmName.SHA256);
        }
        catch (Exception ex) when (ex is FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Splits the PEM frame and decodes the envelope. Accepts the envelope either as the raw
    /// Base64URL blob between the markers, or as its JSON.
    /// </summary>
    private static bool TryParseEnvelope(string text, out LicenseEnvelope envelope, out string error)
    {
        envelope = new LicenseEnvelope();
        error = string.Empty;
        var body = text;

        // The markers are optional; without a BEGIN marker the whole text is the body.
        var begin = text.IndexOf("-----BEGIN UNZIPTOOL LICENSE-----", StringComparison.Ordinal);
        if (begin >= 0)
        {
            var end = text.IndexOf("-----END UNZIPTOOL LICENSE-----", StringComparison.Ordinal);
            if (end < 0)
            {
                error = "授权码缺少结束标记（-----END UNZIPTOOL LICENSE-----），可能没复制完整。";
                return false;
            }

            // Takes everything between the end of the BEGIN marker and the start of the END
            // marker.
            body = text[(begin + "-----BEGIN UNZIPTOOL LICENSE-----".Length)..end];
        }

        body = body.Trim();

        // A body starting with '{' is read as envelope JSON as it is. Anything else has all
        // whitespace removed, so line-wrapped blobs still decode, and is then decoded from
        // Base64URL into UTF-8 JSON.
        if (!body.StartsWith('{'))
        {
            body = new string(body.Where(c => !char.IsWhiteSpace(c)).ToArray());

            if (!Base64Url.TryDecode(body, out var blobBytes))
            {
                error = "授权码内容不是合法的 Base64Url，可能复制时混入了多余字符。";
                return false;
            }

            body = Encoding.UTF8.GetString(blobBytes);
        }

        try
        {
            var parsed = JsonSerializer.Deserialize<LicenseEnvelope>(body);
            // Requiring both fields to be non-blank here lets Verify decode them without further
            // null checks.
            if (parsed is null || string.IsNullOrWhiteSpace(parsed.Payload) || string.IsNullOrWhiteSpace(parsed.Signature))
            {
                error = "授权码缺少 payload 或 sig 字段。";
                return false;
            }

            envelope = parsed;
            return true;
        }
        catch (JsonException ex)
        {
            error = "授权码不是合法的 JSON：" + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Drops hyphens, so the grouped and ungrouped forms of one machine code compare equal.
    /// </summary>
    private static string Normalize(string value) =>
        value.Replace("-", string.Empty).Trim();
}
