/*
 * Kinds of change reported for orders in trading statistics.
 */
namespace Sytabex.Networking;

internal enum TradingStatisticsOrderEventKind
{
    Added,
    Changed,
    Removed,
    Cleared,
}
