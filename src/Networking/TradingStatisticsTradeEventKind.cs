/*
 * The same four change kinds as for orders, applied to trades.
 */
namespace Sytabex.Networking;

internal enum TradingStatisticsTradeEventKind
{
    Added,
    Changed,
    Removed,
    Cleared,
}
