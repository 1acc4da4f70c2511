using System.Globalization;
using ATAS.DataFeedsCore;

namespace Sytabex.Core;

internal readonly record struct ExecutionIdentity(
    string DedupeFingerprint,
    string? RawSymbol,
    string? SourceAccountId,
    string? SourceSecurityId,
    long ExecutedAtUtcMs);

/// <summary>
/// Names a fill so that the same fill seen live, in the realtime snapshot and in history is
/// stored and sent once.
/// </summary>
internal static class ExecutionIdentityBuilder
{
    public static ExecutionIdentity Build(MyTrade trade, long executedAtUtcMs)
    {
        var rawSymbol = ScopeResolver.ResolveTradeSymbol(trade);
        var sourceAccountId = string.IsNullOrWhiteSpace(trade.AccountID) ? null : trade.AccountID.Trim();
        // The platform's trade id is the same in every feed, so it names the fill when present
        // (a changed fill keeps its name); without one the fill's own values must.
        var fillKey = string.IsNullOrWhiteSpace(trade.Id)
            ? string.Join("|",
                trade.OrderDirection,
                Format(trade.Volume),
                Format(trade.Price),
                executedAtUtcMs.ToString(CultureInfo.InvariantCulture))
            : "id=" + trade.Id.Trim();
        var fingerprint = string.Join("|", sourceAccountId, rawSymbol, fillKey);

        return new ExecutionIdentity(
            fingerprint,
            rawSymbol,
            sourceAccountId,
            ScopeResolver.ResolveTradeScopeSymbol(trade),
            executedAtUtcMs);
    }

    /// <summary>
    /// Invariant, and without trailing zeros, so 1.50 and 1.5 from two feeds read the same.
    /// </summary>
    private static string Format(decimal value) =>
        value.ToString("G29", CultureInfo.InvariantCulture);
}
