/*
 * Describes where an entitlement can come from, and wraps a store purchase query supplied by the
 * host in that shape. A store query that throws anything other than cancellation becomes no
 * entitlement, so callers only have to deal with cancellation.
 */
namespace UnZipTool.Core.Licensing;

/// <summary>一个权益来源：本地授权文件或商店购买。</summary>
public interface IEntitlementSource
{
    EntitlementKind Kind { get; }

    Task<EntitlementState> GetEntitlementAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// 商店版由宿主传入的购买查询；本直装版构建不实现它。
/// </summary>
public interface IStoreEntitlementProvider
{
    Task<EntitlementState> QueryEntitlementAsync(CancellationToken cancellationToken = default);
}

/// <summary>
/// 把商店购买包装成一个权益来源；和 <see cref="LicenseFileEntitlementSource"/> 一样，
/// 查询失败就当没有权益。
/// </summary>
public sealed class StoreEntitlementSource : IEntitlementSource
{
    private readonly IStoreEntitlementProvider _provider;

    public StoreEntitlementSource(IStoreEntitlementProvider provider)
    {
        // A null provider is rejected here, so it fails when the source is built rather than at
        // the first query.
        ArgumentNullException.ThrowIfNull(provider);
        _provider = provider;
    }

    public EntitlementKind Kind => EntitlementKind.MicrosoftStore;

    public async Task<EntitlementState> GetEntitlementAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // ConfigureAwait(false) means the query's continuation does not need the caller's
            // context.
            return await _provider.QueryEntitlementAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // 商店查询不能让宿主崩溃：查不到就当没买；取消仍照常传出。
            return EntitlementState.None;
        }
    }
}
