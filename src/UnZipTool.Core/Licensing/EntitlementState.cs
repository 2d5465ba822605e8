/*
 * Describes one source's entitlement at a supplied time; a state is still usable at the exact
 * moment it expires.
 */
namespace UnZipTool.Core.Licensing;

/// <param name="ExpiresAt">null 表示永久有效。</param>
public sealed record EntitlementState(
    EntitlementKind Kind,
    bool IsActive,
    DateTimeOffset? ExpiresAt = null,
    string DisplayName = "",
    string Detail = "")
{
    public bool IsPerpetual => IsActive && ExpiresAt is null;

    public bool IsUsableAt(DateTimeOffset now)
        => IsActive && (ExpiresAt is null || now <= ExpiresAt.Value);

    public static EntitlementState None { get; } = new(EntitlementKind.None, false);
}
