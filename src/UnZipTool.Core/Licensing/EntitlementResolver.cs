/*
 * Chooses one entitlement from several: states that are inactive or expired drop out, a state that
 * never expires wins, and otherwise the latest expiry wins.
 */
namespace UnZipTool.Core.Licensing;

/// <summary>
/// 多个权益来源在此合并：永久授权优先，否则取到期最晚的一个。
/// </summary>
public static class EntitlementResolver
{
    public static EntitlementState Resolve(IEnumerable<EntitlementState> states, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(states);

        var usable = states.Where(s => s.IsUsableAt(now)).ToList();
        if (usable.Count == 0)
        {
            return EntitlementState.None;
        }

        var perpetual = usable.FirstOrDefault(s => s.ExpiresAt is null);
        if (perpetual is not null)
        {
            return perpetual;
        }

        // Every state left here has a non-null ExpiresAt because perpetual ones returned above; on
        // equal dates the earliest in input order wins, since OrderByDescending is stable.
        return usable.OrderByDescending(s => s.ExpiresAt!.Value).First();
    }
}
