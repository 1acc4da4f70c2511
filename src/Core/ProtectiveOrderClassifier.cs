/*
 * Treats an order as recognized when ATAS already recognized it. Otherwise it must be a limit,
 * stop or stop-limit order whose direction would close the given session or any listed open
 * session.
 */
using ATAS.DataFeedsCore;
using Sytabex.Persistence;

namespace Sytabex.Core;

/// <summary>
/// Decides when an ATAS BrokerOrders stream event is an order that reduces
/// an already-known position rather than a speculative entry.
/// </summary>
internal static class ProtectiveOrderClassifier
{
    public static bool IsRecognized(
        Order order,
        bool atasRecognized,
        PersistedSymbolSession? session,
        IReadOnlyCollection<PersistedSymbolSession>? openSessions = null)
    {
        if (atasRecognized)
            return true;
        if (!IsSupportedProtectiveType(order.Type))
            return false;
        if (MatchesSession(order, session))
            return true;
        if (openSessions is null)
            return false;
        return openSessions.Any(candidate => MatchesSession(order, candidate));
    }

    private static bool MatchesSession(Order order, PersistedSymbolSession? session)
    {
        // A missing or flat session has no position to exit, so no order direction can match it.
        if (session is null || session.SignedQuantity == 0m)
            return false;

        // Example: SignedQuantity 3 is a long position, so only a Sell order matches; -3 needs a
        // Buy.
        var exitDirection = session.SignedQuantity > 0m
            ? OrderDirections.Sell
            : OrderDirections.Buy;
        return order.Direction == exitDirection;
    }

    private static bool IsSupportedProtectiveType(OrderTypes type)
    {
        return type is OrderTypes.Limit or OrderTypes.Stop or OrderTypes.StopLimit;
    }
}
