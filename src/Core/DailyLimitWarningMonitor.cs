/*
 * Keeps a running profit-and-loss total for the current local day from position objects read by
 * reflection, and checks it against optional profit and loss limits. Each position update reads
 * SecurityId and RealizedPnL/UnrealizedPnL. The change since that symbol's last reading is added
 * to its daily total. The totals of all symbols (account scope) or of the chart's symbols are then
 * summed into an immutable snapshot. Refresh runs at the start of every update, so a new local day
 * clears state before the new reading is applied. All mutable state is guarded by one lock; the
 * day-reset and fallback warnings fire after it is released, but the breach-change callback fires
 * while it is held.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using Sytabex.Resources;

namespace Sytabex.Core;

internal sealed class DailyLimitWarningMonitor
{
    private readonly decimal _profitLimit;
    private readonly decimal _lossLimit;
    private readonly Action<string>? _logWarn;
    private readonly Action<DailyLimitWarningSnapshot, DailyLimitWarningSnapshot>? _onBreachChanged;
    private readonly Action<DailyLimitWarningSnapshot>? _onDayReset;
    private readonly object _lock = new();
    /// <summary>
    /// The last raw live PnL seen per symbol, matched case-insensitively; it is the baseline each
    /// new reading is diffed against.
    /// </summary>
    private readonly Dictionary<string, decimal> _lastSeenPnlBySymbol = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The PnL accumulated per symbol since the current local day began.
    /// </summary>
    private readonly Dictionary<string, decimal> _dailyPnlBySymbol = new(StringComparer.OrdinalIgnoreCase);
    private DateTime _currentLocalDay;
    /// <summary>
    /// Stays false until the first position update, so Refresh neither rolls the day nor recomputes
    /// before any data exists.
    /// </summary>
    private bool _hasSeenUpdate;
    /// <summary>
    /// Whether the last computation used the account-wide fallback, so the warning is logged once
    /// per switch into fallback rather than on every update.
    /// </summary>
    private bool _chartScopeFallbackActive;
    private DailyLimitWarningSnapshot _snapshot;

    public DailyLimitWarningMonitor(
        DailyLimitScope scope,
        decimal profitLimit,
        decimal lossLimit,
        DateTime? initialLocalDay = null,
        Action<string>? logWarn = null,
        Action<DailyLimitWarningSnapshot, DailyLimitWarningSnapshot>? onBreachChanged = null,
        Action<DailyLimitWarningSnapshot>? onDayReset = null)
    {
        Scope = scope;
        _profitLimit = profitLimit;
        _lossLimit = lossLimit;
        _logWarn = logWarn;
        _onBreachChanged = onBreachChanged;
        _onDayReset = onDayReset;
        // Only the calendar date is kept, so day comparisons ignore the time of day.
        _currentLocalDay = (initialLocalDay ?? DateTime.Now).Date;
        _snapshot = BuildSnapshot(0m, DailyLimitBreach.None, _currentLocalDay, ResolveScopeLabel(null));
    }

    public DailyLimitScope Scope { get; }

    /// <summary>
    /// A limit of zero or below turns that side off; with both off, ResolveBreach always yields
    /// None.
    /// </summary>
    public bool IsTrackingEnabled => _profitLimit > 0m || _lossLimit > 0m;

    public DailyLimitWarningSnapshot GetSnapshot()
    {
        lock (_lock)
            return _snapshot;
    }

    public DailyLimitWarningSnapshot OnPositionChanged(object position, string? chartSymbol = null)
        => OnPositionChanged(position, chartSymbol, DateTime.Now);

    public DailyLimitWarningSnapshot OnPositionChangedForScopeSymbols(
        object position,
        IReadOnlyCollection<string> chartScopeSymbols,
        DateTime localNow)
        => OnPositionChanged(position, chartScopeSymbols, ResolvePrimaryChartSymbol(chartScopeSymbols), localNow);

    public DailyLimitWarningSnapshot Refresh(string? chartSymbol = null)
        => Refresh(chartSymbol, DateTime.Now);

    public DailyLimitWarningSnapshot Refresh(string? chartSymbol, DateTime localNow)
        => Refresh(BuildScopeSymbols(chartSymbol), chartSymbol, localNow);

    public DailyLimitWarningSnapshot RefreshForScopeSymbols(IReadOnlyCollection<string> chartScopeSymbols, DateTime localNow)
        => Refresh(chartScopeSymbols, ResolvePrimaryChartSymbol(chartScopeSymbols), localNow);

    private DailyLimitWarningSnapshot Refresh(IReadOnlyCollection<string> chartScopeSymbols, string? scopeLabelSymbol, DateTime localNow)
    {
        DailyLimitWarningSnapshot? resetSnapshot = null;
        var announceChartScopeFallback = false;
        lock (_lock)
        {
            if (!_hasSeenUpdate)
                return _snapshot;

            // On rollover, last-seen values are cleared along with the daily totals. So the next
            // reading of each symbol is taken whole as its daily PnL, not as a delta.
            if (localNow.Date != _currentLocalDay)
            {
                _lastSeenPnlBySymbol.Clear();
                _dailyPnlBySymbol.Clear();
                _currentLocalDay = localNow.Date;
                _chartScopeFallbackActive = false;
                resetSnapshot = BuildSnapshot(0m, DailyLimitBreach.None, _currentLocalDay, ResolveScopeLabel(scopeLabelSymbol));
                _snapshot = resetSnapshot.Value;
            }

            var dailyPnl = ResolveCurrentDailyPnl(chartScopeSymbols, out var usedFallbackScope);
            var nextSnapshot = BuildSnapshot(dailyPnl, ResolveBreach(dailyPnl), _currentLocalDay, ResolveScopeLabel(scopeLabelSymbol));
            // Logs only on the switch from non-fallback to fallback. A later non-fallback
            // computation re-arms the warning.
            announceChartScopeFallback = usedFallbackScope && !_chartScopeFallbackActive;
            _chartScopeFallbackActive = usedFallbackScope;
            _snapshot = nextSnapshot;
        }

        // Callbacks run after the lock is released, so handlers may call back into the monitor.
        if (resetSnapshot is not null)
            _onDayReset?.Invoke(resetSnapshot.Value);

        if (announceChartScopeFallback)
            _logWarn?.Invoke(SytabexStrings.DailyLimitChartScopeUnavailable);

        // GetSnapshot takes the lock again, so a concurrent update may already have replaced the
        // snapshot built here.
        return GetSnapshot();
    }

    public DailyLimitWarningSnapshot OnPositionChanged(object position, string? chartSymbol, DateTime localNow)
        => OnPositionChanged(position, BuildScopeSymbols(chartSymbol), chartSymbol, localNow);

    private DailyLimitWarningSnapshot OnPositionChanged(
        object position,
        IReadOnlyCollection<string> chartScopeSymbols,
        string? scopeLabelSymbol,
        DateTime localNow)
    {
        if (position is null)
            throw new ArgumentNullException(nameof(position));

        // Rolls the day over, if needed, before this reading is diffed, so the reading counts
        // toward the new day.
        Refresh(chartScopeSymbols, scopeLabelSymbol, localNow);

        var rawSymbol = ReadStringProperty(position, "SecurityId");
        if (string.IsNullOrWhiteSpace(rawSymbol))
            return GetSnapshot();

        rawSymbol = rawSymbol.Trim();
        if (!TryReadLivePnl(position, out var livePnl))
        {
            _logWarn?.Invoke($"Daily limit monitor skipped symbol={rawSymbol} because live PnL could not be read");
            return GetSnapshot();
        }

        var announceChartScopeFallback = false;

        lock (_lock)
        {
            // The first update sets the tracked day from localNow, replacing the day given to the
            // constructor.
            if (!_hasSeenUpdate)
            {
                _hasSeenUpdate = true;
                _currentLocalDay = localNow.Date;
            }

            UpdateSymbolState(rawSymbol, livePnl);
            var dailyPnl = ResolveCurrentDailyPnl(chartScopeSymbols, out var usedFallbackScope);
            var previous = _snapshot;
            var next = BuildSnapshot(dailyPnl, ResolveBreach(dailyPnl), _currentLocalDay, ResolveScopeLabel(scopeLabelSymbol));
            // Only a change of breach kind fires the callback, with the old and new snapshots. A
            // move within the same breach does not, and the call happens inside the lock.
            if (next.Breach != previous.Breach)
                _onBreachChanged?.Invoke(previous, next);

            announceChartScopeFallback = usedFallbackScope && !_chartScopeFallbackActive;
            _chartScopeFallbackActive = usedFallbackScope;
            _snapshot = next;
        }

        if (announceChartScopeFallback)
            _logWarn?.Invoke(SytabexStrings.DailyLimitChartScopeUnavailable);

        return GetSnapshot();
    }

    private void UpdateSymbolState(string rawSymbol, decimal livePnl)
    {
        // On first sight of a symbol, the reading becomes both the baseline and the whole daily
        // value.
        if (!_lastSeenPnlBySymbol.TryGetValue(rawSymbol, out var previousPnl))
        {
            _lastSeenPnlBySymbol[rawSymbol] = livePnl;
            _dailyPnlBySymbol[rawSymbol] = livePnl;
            return;
        }

        // Example: last seen 100, now 130, daily 50; the delta 30 makes daily 80 and the baseline
        // 130.
        var deltaPnl = livePnl - previousPnl;
        _dailyPnlBySymbol.TryGetValue(rawSymbol, out var dailyPnl);
        _dailyPnlBySymbol[rawSymbol] = dailyPnl + deltaPnl;
        _lastSeenPnlBySymbol[rawSymbol] = livePnl;
    }

    private decimal ResolveCurrentDailyPnl(IReadOnlyCollection<string> chartScopeSymbols, out bool isFallbackScope)
    {
        if (Scope == DailyLimitScope.Account)
        {
            isFallbackScope = false;
            return _dailyPnlBySymbol.Values.Sum();
        }

        // Blank entries are dropped, and the rest are trimmed and deduplicated case-insensitively,
        // so a symbol listed twice is not summed twice.
        var normalizedChartSymbols = chartScopeSymbols
            .Where(static symbol => !string.IsNullOrWhiteSpace(symbol))
            .Select(static symbol => symbol.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // With chart scope but no usable symbols, the whole-account sum is used and flagged as a
        // fallback.
        if (normalizedChartSymbols.Count == 0)
        {
            isFallbackScope = true;
            return _dailyPnlBySymbol.Values.Sum();
        }

        isFallbackScope = false;
        // Chart symbols with no position yet this day contribute zero.
        return normalizedChartSymbols.Sum(symbol => _dailyPnlBySymbol.TryGetValue(symbol, out var pnl) ? pnl : 0m);
    }

    private string ResolveScopeLabel(string? chartSymbol)
    {
        if (Scope == DailyLimitScope.Account)
            return SytabexStrings.DailyLimitScopeAccount;

        // In chart scope with no symbol, the label reads as account scope, matching the fallback
        // sum.
        return string.IsNullOrWhiteSpace(chartSymbol)
            ? SytabexStrings.DailyLimitScopeAccount
            : chartSymbol.Trim();
    }

    private static IReadOnlyCollection<string> BuildScopeSymbols(string? chartSymbol)
        => string.IsNullOrWhiteSpace(chartSymbol)
            ? Array.Empty<string>()
            : new[] { chartSymbol.Trim() };

    private static string? ResolvePrimaryChartSymbol(IReadOnlyCollection<string> chartScopeSymbols)
        => chartScopeSymbols
            .FirstOrDefault(static symbol => !string.IsNullOrWhiteSpace(symbol))
            ?.Trim();

    private DailyLimitBreach ResolveBreach(decimal dailyPnl)
    {
        // Profit is checked first and both bounds are inclusive. Example: with profit limit 500
        // and loss limit 300, a PnL of 500 gives Profit, -300 gives Loss, and -299 gives None.
        if (_profitLimit > 0m && dailyPnl >= _profitLimit)
            return DailyLimitBreach.Profit;

        if (_lossLimit > 0m && dailyPnl <= -_lossLimit)
            return DailyLimitBreach.Loss;

        return DailyLimitBreach.None;
    }

    private DailyLimitWarningSnapshot BuildSnapshot(decimal dailyPnl, DailyLimitBreach breach, DateTime localTradingDay, string scopeLabel)
        => new(
            IsTrackingEnabled,
            Scope,
            breach,
            dailyPnl,
            _profitLimit,
            _lossLimit,
            localTradingDay,
            scopeLabel);

    private static bool TryReadLivePnl(object instance, out decimal value)
    {
        value = 0m;

        // Either property alone is enough, and a missing one counts as zero. Example: realized 40
        // and unrealized -15 give 25.
        var hasRealized = TryReadDecimalProperty(instance, "RealizedPnL", out var realized);
        var hasUnrealized = TryReadDecimalProperty(instance, "UnrealizedPnL", out var unrealized);

        if (!hasRealized && !hasUnrealized)
            return false;

        try
        {
            value = (hasRealized ? realized : 0m) + (hasUnrealized ? unrealized : 0m);
            return true;
        }
        catch
        {
            return false;
        }
    }

    private static bool TryReadDecimalProperty(object instance, string name, out decimal value)
    {
        value = 0m;
        // Looked up by exact name among public instance properties, so any position type exposing
        // these names works.
        var property = instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public);
        if (property == null)
            return false;

        var raw = property.GetValue(instance);
        if (raw == null)
            return false;

        try
        {
            // Numeric values and numeric strings are converted with invariant culture. Values that
            // cannot be converted return false rather than throw.
            value = Convert.ToDecimal(raw, CultureInfo.InvariantCulture);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// A missing property or a non-string value yields null, which the caller treats as no symbol
    /// and skips the update.
    /// </summary>
    private static string? ReadStringProperty(object instance, string name)
        => instance.GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public)?.GetValue(instance) as string;
}
