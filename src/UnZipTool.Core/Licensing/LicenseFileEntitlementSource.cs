/*
 * Adapts a license check result into an EntitlementState for EntitlementResolver. The read goes
 * through a delegate, which is either the store's Current property or an injected function.
 * GetEntitlementAsync runs that delegate synchronously. FromResult then maps a valid payload to an
 * active LicenseFile state whose expiry, name and detail come from the payload.
 */
using System.Globalization;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// 把本地授权文件包装成一个权益来源。授权文件内部可能含订阅、买断等多种计划，
/// 这里只关心"当前有没有效"。
/// </summary>
public sealed class LicenseFileEntitlementSource : IEntitlementSource
{
    private readonly Func<LicenseCheckResult> _readLicense;

    public LicenseFileEntitlementSource(LicenseStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // The lambda reads store.Current on every query rather than capturing it once, so a
        // replaced license shows up on the next call.
        _readLicense = () => store.Current;
    }

    /// <summary>可注入读取委托，便于单元测试。</summary>
    public LicenseFileEntitlementSource(Func<LicenseCheckResult> readLicense)
    {
        ArgumentNullException.ThrowIfNull(readLicense);
        _readLicense = readLicense;
    }

    public EntitlementKind Kind => EntitlementKind.LicenseFile;

    public Task<EntitlementState> GetEntitlementAsync(CancellationToken cancellationToken = default)
    {
        LicenseCheckResult result;
        try
        {
            result = _readLicense();
        }
        catch (Exception)
        {
            // 权益查询不能让宿主崩溃：读不到就当没有。
            return Task.FromResult(EntitlementState.None);
        }

        return Task.FromResult(FromResult(result));
    }

    public static EntitlementState FromResult(LicenseCheckResult result)
    {
        ArgumentNullException.ThrowIfNull(result);

        // An invalid result and a valid result with no payload both map to None.
        if (!result.IsValid || result.Payload is null)
        {
            return EntitlementState.None;
        }

        var payload = result.Payload;
        var expiresAt = ParseExpiry(payload.ExpiresAt);

        return new EntitlementState(
            EntitlementKind.LicenseFile,
            IsActive: true,
            ExpiresAt: expiresAt,
            DisplayName: payload.PlanDisplayName,
            Detail: payload.DescribeValidity());
    }

    private static DateTimeOffset? ParseExpiry(string expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt))
        {
            return null;
        }

        // Blank and unparseable strings both give null; a value without an offset is read in the
        // machine's local time zone.
        return DateTimeOffset.TryParse(
            expiresAt,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal,
            out var parsed)
            ? parsed
            : null;
    }
}
