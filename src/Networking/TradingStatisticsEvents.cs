using ATAS.DataFeedsCore;

namespace Sytabex.Networking;

/// <summary>
/// Order lifecycle event.
/// </summary>
readonly record struct TradingStatisticsOrderEvent(TradingStatisticsOrderEventKind Kind, Order Order);

/// <summary>
/// Trade (fill) event.
/// </summary>
readonly record struct TradingStatisticsTradeEvent(TradingStatisticsTradeEventKind Kind, MyTrade Trade);
