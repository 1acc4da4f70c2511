namespace Sytabex.Core;

/// <summary>
/// Today's result against the daily limits, as DailyLimitWarningMonitor last computed it.
/// </summary>
internal readonly record struct DailyLimitWarningSnapshot(
    bool IsTrackingEnabled,
    DailyLimitScope Scope,
    DailyLimitBreach Breach,
    decimal DailyPnl,
    decimal ProfitLimit,
    decimal LossLimit,
    DateTime LocalTradingDay,
    string ScopeLabel);
