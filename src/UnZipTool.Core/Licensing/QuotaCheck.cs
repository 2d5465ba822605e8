/*
 * Outcome of a quota check; Pass is one shared instance with an empty reason.
 */
namespace UnZipTool.Core.Licensing;

/// <summary>额度检查结果；不放行时 Reason 给出原因。</summary>
public sealed record QuotaCheck(bool Allowed, string Reason)
{
    public static QuotaCheck Pass { get; } = new(true, string.Empty);

    public static QuotaCheck Block(string reason) => new(false, reason);
}
