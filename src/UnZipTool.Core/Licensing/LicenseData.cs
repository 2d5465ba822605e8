using System.Globalization;

namespace UnZipTool.Core.Licensing;

/// <summary>
/// The outcome of verifying a license: status, the payload (when it could be read) and a
/// message for the user.
/// </summary>
public sealed record LicenseCheckResult(LicenseStatus Status, LicensePayload? Payload, string Message)
{
    /// <summary>
    /// Only Valid counts; Expired and MachineMismatch results still carry a payload but are not
    /// valid.
    /// </summary>
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>
    /// Used for failures before a payload can be trusted or read, so Payload stays null.
    /// </summary>
    public static LicenseCheckResult Fail(LicenseStatus status, string message) =>
        new(status, null, message);

    /// <summary>
    /// Used once the signature has passed, so the UI can still show who the license was for.
    /// </summary>
    public static LicenseCheckResult Fail(LicenseStatus status, string message, LicensePayload payload) =>
        new(status, payload, message);

    /// <summary>The message, followed by the issuer's contact details when the payload carries them.</summary>
    public string DescribeWithIssuerContact()
    {
        var contact = Payload?.DescribeIssuerContact();
        if (!string.IsNullOrWhiteSpace(contact))
        {
            // The null-forgiving operator is justified because contact is only non-blank when
            // Payload is non-null.
            return $"{Message}\n\n签发方联系方式：{Payload!.Issuer ?? "（未提供名称）"}\n{contact}";
        }

        return Message;
    }
}

/// <summary>
/// 一种授权方案：名称、时长与价格。
///
/// <para>
/// 客户可见的价格（<see cref="PriceText"/> 供付费墙页面显示）与到期日计算
/// （<see cref="ComputeExpiry"/> 用于生成 <see cref="LicensePayload.ExpiresAt"/>）都从这一份模型来。
/// </para>
/// </summary>
public sealed record LicensePlan(string Id, string Name, int? Months, decimal Price, int Days = 0)
{
    /// <summary>本方案是否为永久授权：没有到期日。</summary>
    public bool IsPerpetual => Months is null;

    /// <summary>Display price: whole amounts without decimals, otherwise up to two decimals.</summary>
    public string PriceText =>
        "¥" + (decimal.Truncate(Price) == Price
            ? Price.ToString("0", CultureInfo.InvariantCulture)
            : Price.ToString("0.##", CultureInfo.InvariantCulture));

    public string CustomerHint => Id switch
    {
        "1d" => "先试试，够解压少量压缩包",
        "1m" => "短期项目或偶尔使用",
        "3m" => "长期使用，更划算",
        "perpetual" => "一次购买，长期使用",
        _ => string.Empty,
    };

    /// <summary>
    /// 依方案计算到期日（月数为正时按月，否则按天）；永久方案无到期日。
    /// </summary>
    public DateOnly? ComputeExpiry(DateOnly issuedOn)
    {
        if (IsPerpetual)
        {
            return null;
        }

        // A zero Months value is not perpetual; it selects the day-based branch, which is how the
        // one-day plan gets its expiry.
        if (Months is > 0)
        {
            return issuedOn.AddMonths(Months.Value);
        }

        // For example, issuing the one-day plan on 2024-03-10 gives an expiry of 2024-03-11.
        return issuedOn.AddDays(Days);
    }

    /// <summary>
    /// 人读显示用的授权时长：正数月按月，否则按天，永久授权显示「永久有效」。</summary>
    public string DescribeDuration()
    {
        if (IsPerpetual)
        {
            return "永久有效";
        }

        return Months is > 0 ? $"{Months} 个月" : $"{Days} 天";
    }
}

/// <summary>
/// The four plans on the paywall.
/// </summary>
public static class LicensePlanCatalog
{
    public static LicensePlan? Find(string id)
    {
        // Ids compare ignoring case, so "1M" finds the one-month plan; a blank id returns null
        // without searching.
        return string.IsNullOrWhiteSpace(id)
            ? null
            : All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>Human label for an issued license (shows "永久" instead of a date).
    /// 按剩余天数归类：≤1 天为体验、≤31 天 1 个月、≤92 天 3 个月，更远或无法识别时为 null。</summary>
    public static string? DescribeExpiry(string? expiresAt)
    {
        if (string.IsNullOrWhiteSpace(expiresAt))
        {
            // A blank expiry means perpetual, matching IsPerpetual on the payload side.
            return Perpetual.Name;
        }

        if (!DateOnly.TryParse(expiresAt, out var expiry))
        {
            return null;
        }

        // Uses the UTC date, the same clock the verifier uses for expiry, so the label and the
        // check agree at day boundaries.
        var daysLeft = expiry.DayNumber - DateOnly.FromDateTime(DateTime.UtcNow).DayNumber;
        // Already-expired dates give a negative count and fall into the first arm, so they are
        // labelled as the trial plan.
        return daysLeft switch
        {
            <= 1 => OneDay.Name,
            <= 31 => OneMonth.Name,
            <= 92 => ThreeMonths.Name,
            _ => null,
        };
    }

    /// <summary>
    /// Months is 0, not null, so this plan is time-limited and expires after Days.
    /// </summary>
    public static LicensePlan OneDay { get; } = new("1d", "1 天体验", 0, 0.6m, Days: 1);

    public static LicensePlan OneMonth { get; } = new("1m", "1 个月", 1, 2m);

    public static LicensePlan ThreeMonths { get; } = new("3m", "3 个月", 3, 5m);

    public static LicensePlan Perpetual { get; } = new("perpetual", "永久", null, 25m);

    public static IReadOnlyList<LicensePlan> All { get; } =
    [
        OneDay,
        OneMonth,
        ThreeMonths,
        Perpetual,
    ];
}
