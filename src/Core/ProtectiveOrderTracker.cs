/*
 * Tracks working limit, stop and stop-limit orders by a resolved level id and turns their
 * lifecycle into "active", "canceled" or "filled" level events. State is shared across three
 * collections: the active cache, per-level counters of consecutive snapshot misses, and a set of
 * force-canceled level ids that blocks re-activation. Callers either seed from persisted
 * projections or reconcile a full order snapshot, then feed live changes through OnOrderChanged
 * and OnOrderRemoved, and can write the cache back with GetProjectionSnapshot. Change detection
 * compares fingerprint strings, so re-reporting an unchanged order emits nothing. Only the event
 * sequence counter is incremented atomically.
 */
using ATAS.DataFeedsCore;
using Sytabex.Networking;
using Sytabex.Persistence;

namespace Sytabex.Core;

internal sealed class ProtectiveOrderTracker
{
    /// <summary>
    /// Every use goes through ?.Invoke, so passing null turns logging off without other effects.
    /// </summary>
    private readonly Action<string>? _debugLog;
    /// <summary>
    /// Holds the last state emitted or seeded per level id, compared case-insensitively; its
    /// fingerprints decide whether a later report counts as a change.
    /// </summary>
    private readonly Dictionary<string, TrackedOrder> _active = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Counts consecutive reconciles in which a cached level was absent; any sighting or live
    /// update of the level removes its counter, so only back-to-back misses add up.
    /// </summary>
    private readonly Dictionary<string, int> _missingSnapshots = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Levels canceled by ForceCancelBySymbol. While listed, working updates and snapshot entries
    /// for them are dropped so they cannot come back as active; a non-working or removed update for
    /// the level clears the entry.
    /// </summary>
    private readonly HashSet<string> _forceCanceledLevelIds = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Appended to every event id so two events with the same level, status and timestamp still get
    /// distinct ids; Reset does not clear it, so ids keep growing across resets.
    /// </summary>
    private long _sequence;

    /// <summary>
    /// With 2, a level missing from one reconcile is kept (misses=1); missing again in the next
    /// reconcile gives misses=2 and a canceled event.
    /// </summary>
    private const int SnapshotMissingThreshold = 2;

    public ProtectiveOrderTracker(Action<string>? debugLog = null)
    {
        _debugLog = debugLog;
    }

    public void Reset()
    {
        _active.Clear();
        _missingSnapshots.Clear();
        _forceCanceledLevelIds.Clear();
    }

    /// <summary>
    /// Replaces all state with the persisted rows without emitting events, so a following snapshot
    /// with matching fingerprints is treated as unchanged; a repeated ExternalLevelId keeps the
    /// last row.
    /// </summary>
    public void SeedFromProjection(IEnumerable<PersistedOrderProjection> projections)
    {
        Reset();

        foreach (var projection in projections)
        {
            var tracked = new TrackedOrder(
                projection.ExternalLevelId,
                projection.ExternalOrderId,
                projection.RawSymbol,
                projection.Symbol,
                projection.OrderDirection,
                projection.OrderType,
                projection.Price,
                projection.TriggerPrice,
                projection.Quantity,
                projection.Fingerprint);

            _active[tracked.LevelId] = tracked;
        }
    }

    /// <summary>
    /// Uses the same level-id resolution as tracking, so an order with no Id or ExtId matches only
    /// if its symbol, direction, type and prices still produce the same composite key.
    /// </summary>
    public bool HasTrackedOrder(Order order)
    {
        var levelId = ResolveLevelId(order);
        return !string.IsNullOrWhiteSpace(levelId) && _active.ContainsKey(levelId);
    }

    /// <summary>
    /// Stamps the given accountId on every row; row order follows the dictionary's enumeration
    /// order.
    /// </summary>
    public IReadOnlyList<PersistedOrderProjection> GetProjectionSnapshot(string accountId)
    {
        return _active.Values
            .Select(tracked => new PersistedOrderProjection
            {
                AccountId = accountId,
                RawSymbol = tracked.RawSymbol,
                ExternalLevelId = tracked.LevelId,
                ExternalOrderId = tracked.ExternalOrderId,
                Symbol = tracked.Symbol,
                OrderDirection = tracked.OrderDirection,
                OrderType = tracked.OrderType,
                Price = tracked.Price,
                TriggerPrice = tracked.TriggerPrice,
                Quantity = tracked.Quantity,
                Fingerprint = tracked.Fingerprint,
            })
            .ToList();
    }

    /// <summary>
    /// Same as ReconcileSnapshot, so existing cache entries absent from the orders start accruing
    /// misses rather than being dropped at once.
    /// </summary>
    public List<LevelEventData> SeedFromSnapshot(IEnumerable<Order> orders)
    {
        return ReconcileSnapshot(orders);
    }

    public List<LevelEventData> ReconcileSnapshot(IEnumerable<Order> orders)
    {
        var events = new List<LevelEventData>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Materialized once so the count in the log and the loop read the same sequence.
        var orderList = orders.ToList();

        _debugLog?.Invoke($"Tracker snapshot reconcile start. orders={orderList.Count} activeCache={_active.Count}");

        foreach (var order in orderList)
        {
            if (!TryBuildTrackedOrder(order, out var tracked))
            {
                _debugLog?.Invoke("Tracker snapshot skipped unsupported/unresolved order: " + DescribeOrder(order));
                continue;
            }

            // Marked seen and its miss counter cleared before the force-cancel and unchanged
            // checks, so a suppressed or unchanged level still resets its miss count.
            seen.Add(tracked.LevelId);
            _missingSnapshots.Remove(tracked.LevelId);

            if (_forceCanceledLevelIds.Contains(tracked.LevelId))
            {
                _debugLog?.Invoke("Tracker snapshot suppressed force-canceled level " + tracked.LevelId + ": " + DescribeTracked(tracked));
                continue;
            }

            if (_active.TryGetValue(tracked.LevelId, out var existing) &&
                existing.Fingerprint == tracked.Fingerprint)
            {
                _debugLog?.Invoke("Tracker snapshot unchanged level " + tracked.LevelId + ": " + DescribeTracked(tracked));
                continue;
            }

            // A new level or a changed fingerprint (moved price, new quantity) replaces the cache
            // entry and emits another "active" for the same level id.
            _active[tracked.LevelId] = tracked;
            _debugLog?.Invoke("Tracker snapshot active level " + tracked.LevelId + ": " + DescribeTracked(tracked));
            events.Add(BuildEvent(tracked, "active", ResolveOccurredAt(order)));
        }

        // Copied to an array because the loop removes entries from _active.
        foreach (var tracked in _active.Values.ToArray())
        {
            if (seen.Contains(tracked.LevelId))
                continue;

            // A level seen in neither of the last two reconciles goes 1 then 2; reaching the
            // threshold drops it from the cache and emits "canceled".
            var misses = _missingSnapshots.TryGetValue(tracked.LevelId, out var prior) ? prior + 1 : 1;
            _missingSnapshots[tracked.LevelId] = misses;
            _debugLog?.Invoke($"Tracker snapshot missing level {tracked.LevelId}, misses={misses}/{SnapshotMissingThreshold}");

            if (misses < SnapshotMissingThreshold)
                continue;

            _missingSnapshots.Remove(tracked.LevelId);
            _active.Remove(tracked.LevelId);
            _debugLog?.Invoke("Tracker snapshot missing level " + tracked.LevelId + ", emitting canceled: " + DescribeTracked(tracked));
            // No order exists for a missing level, so the event time is the current clock.
            events.Add(BuildEvent(tracked, "canceled", DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        }

        _debugLog?.Invoke($"Tracker snapshot reconcile complete. events={events.Count} activeCache={_active.Count}");
        return events;
    }

    /// <summary>
    /// A working order (active state or partly filled) is upserted and emits "active" when new or
    /// changed; any other update for a cached level removes it and emits "canceled" or "filled"
    /// when the order reports one.
    /// </summary>
    public List<LevelEventData> OnOrderChanged(Order order)
    {
        var events = new List<LevelEventData>();
        _debugLog?.Invoke("Tracker order event received: " + DescribeOrder(order));
        if (!IsSupportedOrderType(order.Type))
        {
            _debugLog?.Invoke($"Tracker order ignored due to unsupported type: {order.Type}");
            return events;
        }

        var levelId = ResolveLevelId(order);
        if (string.IsNullOrWhiteSpace(levelId))
        {
            _debugLog?.Invoke("Tracker order ignored because no stable level id could be resolved");
            return events;
        }

        if (IsWorkingOrderForTracking(order))
        {
            if (_forceCanceledLevelIds.Contains(levelId))
            {
                _debugLog?.Invoke("Tracker suppressed working update for force-canceled level " + levelId + ": " + DescribeOrder(order));
                return events;
            }

            if (!TryBuildTrackedOrder(order, out var tracked))
            {
                _debugLog?.Invoke("Tracker working order failed to build tracked state: " + DescribeOrder(order));
                return events;
            }

            if (_active.TryGetValue(tracked.LevelId, out var existing) &&
                existing.Fingerprint == tracked.Fingerprint)
            {
                _debugLog?.Invoke("Tracker working order unchanged for level " + tracked.LevelId);
                _missingSnapshots.Remove(tracked.LevelId);
                return events;
            }

            _active[tracked.LevelId] = tracked;
            _missingSnapshots.Remove(tracked.LevelId);
            _debugLog?.Invoke("Tracker emitting active for level " + tracked.LevelId + ": " + DescribeTracked(tracked));
            events.Add(BuildEvent(tracked, "active", ResolveOccurredAt(order)));
            return events;
        }

        // A non-working update for an uncached level only clears its force-cancel marker, letting
        // a later working update for that id be tracked again.
        if (!_active.TryGetValue(levelId, out var cached))
        {
            _forceCanceledLevelIds.Remove(levelId);
            _debugLog?.Invoke("Tracker non-working order had no active cache entry for level " + levelId);
            return events;
        }

        // The level leaves the cache before the terminal check, so a non-working update that is
        // neither canceled nor filled drops it without an event.
        _active.Remove(levelId);
        _missingSnapshots.Remove(levelId);
        _forceCanceledLevelIds.Remove(levelId);
        if (!TryResolveTerminalStatus(order, out var status))
        {
            _debugLog?.Invoke("Tracker ignored non-terminal order update for level " + levelId + ": " + DescribeOrder(order));
            return events;
        }

        _debugLog?.Invoke($"Tracker emitting {status} for level {levelId}: {DescribeTracked(cached)}");
        events.Add(BuildEvent(cached, status, ResolveOccurredAt(order)));
        return events;
    }

    /// <summary>
    /// Unlike OnOrderChanged, the working state is not checked: any removal of a cached level drops
    /// it, and an event follows only if the order reports canceled or filled.
    /// </summary>
    public List<LevelEventData> OnOrderRemoved(Order order)
    {
        var events = new List<LevelEventData>();
        _debugLog?.Invoke("Tracker order removed event received: " + DescribeOrder(order));

        if (!IsSupportedOrderType(order.Type))
        {
            _debugLog?.Invoke($"Tracker removed order ignored due to unsupported type: {order.Type}");
            return events;
        }

        var levelId = ResolveLevelId(order);
        if (string.IsNullOrWhiteSpace(levelId))
        {
            _debugLog?.Invoke("Tracker removed order ignored because no stable level id could be resolved");
            return events;
        }

        if (!_active.TryGetValue(levelId, out var cached))
        {
            _forceCanceledLevelIds.Remove(levelId);
            _debugLog?.Invoke("Tracker removed order had no active cache entry for level " + levelId);
            return events;
        }

        _active.Remove(levelId);
        _missingSnapshots.Remove(levelId);
        _forceCanceledLevelIds.Remove(levelId);

        if (!TryResolveTerminalStatus(order, out var status))
        {
            _debugLog?.Invoke("Tracker ignored removed order without terminal status for level " + levelId + ": " + DescribeOrder(order));
            return events;
        }

        _debugLog?.Invoke($"Tracker emitting {status} for removed level {levelId}: {DescribeTracked(cached)}");
        events.Add(BuildEvent(cached, status, ResolveOccurredAt(order)));
        return events;
    }

    /// <summary>
    /// Cancels every cached level whose canonical symbol matches rawSymbol case-insensitively, with
    /// the caller's timestamp, and marks each so later working reports of those orders are ignored.
    /// </summary>
    public List<LevelEventData> ForceCancelBySymbol(string rawSymbol, long occurredAt)
    {
        var events = new List<LevelEventData>();

        // Filtered into an array first because the loop removes from _active.
        foreach (var tracked in _active.Values.Where(order => string.Equals(order.RawSymbol, rawSymbol, StringComparison.OrdinalIgnoreCase)).ToArray())
        {
            _active.Remove(tracked.LevelId);
            _missingSnapshots.Remove(tracked.LevelId);
            _forceCanceledLevelIds.Add(tracked.LevelId);
            _debugLog?.Invoke("Tracker force-canceling level " + tracked.LevelId + " after flat position: " + DescribeTracked(tracked));
            events.Add(BuildEvent(tracked, "canceled", occurredAt));
        }

        return events;
    }

    private static bool TryBuildTrackedOrder(Order order, out TrackedOrder tracked)
    {
        // Assigned so the out parameter is set on every false return; callers read it only after
        // true.
        tracked = null!;

        if (!IsSupportedOrderType(order.Type))
            return false;

        var levelId = ResolveLevelId(order);
        if (string.IsNullOrWhiteSpace(levelId))
            return false;

        var canonicalSecurity = ScopeResolver.ResolveOrderSymbol(order);
        if (string.IsNullOrWhiteSpace(canonicalSecurity))
            return false;

        var instrument = string.IsNullOrWhiteSpace(order.Security?.Instrument)
            ? null
            : order.Security!.Instrument;

        // Only limit orders keep a price; stop and stop-limit orders keep only the trigger price,
        // so for stop-limit the limit price is not part of the fingerprint.
        var price = order.Type != OrderTypes.Limit
            ? null
            : (decimal?)order.Price;

        var triggerPrice = order.Type is
            OrderTypes.StopLimit or
            OrderTypes.Stop
            ? (decimal?)order.TriggerPrice
            : null;

        // Remaining size is preferred: an order for 10 with 4 filled has Unfilled 6, giving 6;
        // with Unfilled 0 the full QuantityToFill is used. A result of zero or less is stored as
        // null.
        var quantity = order.Unfilled > 0 ? order.Unfilled : order.QuantityToFill;
        var orderType = order.Type switch
        {
            OrderTypes.Limit => "limit",
            OrderTypes.Stop => "stop",
            OrderTypes.StopLimit => "stopLimit",
            _ => "",
        };
        // For a limit buy of 3 at 101.5 this gives "limit|101.5||3|Buy|" followed by the canonical
        // symbol; the empty field is the null trigger price, and direction uses the enum's text.
        var fingerprint = $"{orderType}|{price}|{triggerPrice}|{quantity}|{order.Direction}|{canonicalSecurity}";
        // The canonical security goes into RawSymbol and the instrument name into Symbol;
        // ForceCancelBySymbol matches against the former.
        tracked = new TrackedOrder(
            levelId,
            ResolveExternalOrderId(order),
            canonicalSecurity,
            instrument,
            order.Direction == OrderDirections.Buy ? "buy" : "sell",
            orderType,
            price,
            triggerPrice,
            quantity > 0 ? quantity : null,
            fingerprint);

        return true;
    }

    private LevelEventData BuildEvent(TrackedOrder tracked, string status, long occurredAt)
    {
        // Example id for level "42", status active, time 1000, sequence 7: "42:active:1000:7".
        var sequence = Interlocked.Increment(ref _sequence);
        return new LevelEventData
        {
            EventId = $"{tracked.LevelId}:{status}:{occurredAt}:{sequence}",
            OccurredAt = occurredAt,
            RawSymbol = tracked.RawSymbol,
            Symbol = tracked.Symbol,
            ExternalLevelId = tracked.LevelId,
            ExternalOrderId = tracked.ExternalOrderId,
            OrderDirection = tracked.OrderDirection,
            OrderType = tracked.OrderType,
            Price = tracked.Price,
            TriggerPrice = tracked.TriggerPrice,
            Quantity = tracked.Quantity,
            Status = status,
        };
    }

    private static long ResolveOccurredAt(Order order)
    {
        // An unset order time falls back to the current clock; otherwise the normalizer converts
        // the order's own time.
        if (order.Time != default)
            return AtasTimestampNormalizer.ToUnixTimeMilliseconds(order.Time);

        return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    private static bool IsSupportedOrderType(OrderTypes type)
    {
        return type is OrderTypes.Limit or
            OrderTypes.Stop or
            OrderTypes.StopLimit;
    }

    /// <summary>
    /// Partly filled counts as working even when the state is not Active, so a partial fill keeps
    /// the level tracked and may emit an updated "active" with the smaller quantity.
    /// </summary>
    internal static bool IsWorkingOrderForTracking(Order order)
    {
        var status = Extensions.Status(order);
        return order.State == OrderStates.Active ||
            status == OrderStatus.PartlyFilled;
    }

    private static bool TryResolveTerminalStatus(Order order, out string status)
    {
        var orderStatus = Extensions.Status(order);

        // Cancellation is checked first, so an order that was partly filled and then canceled
        // reports "canceled", not "filled".
        if (order.Canceled || orderStatus == OrderStatus.Cancelled)
        {
            status = "canceled";
            return true;
        }

        if (orderStatus == OrderStatus.Filled)
        {
            status = "filled";
            return true;
        }

        status = string.Empty;
        return false;
    }

    /// <summary>
    /// Precedence is Id, then "ext:" plus ExtId (e.g. "ext:123"), then a composite of symbol,
    /// direction, type, trigger and price; with the composite, moving the order's price yields a
    /// different level id.
    /// </summary>
    private static string ResolveLevelId(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.Id))
            return order.Id;

        if (order.ExtId != 0)
            return $"ext:{order.ExtId}";

        var fallbackSecurity = ScopeResolver.ResolveOrderSymbol(order) ?? string.Empty;
        return $"{fallbackSecurity}|{order.Direction}|{order.Type}|{order.TriggerPrice}|{order.Price}";
    }

    /// <summary>
    /// Unlike the level id, ExtId is returned without the "ext:" prefix; null when the order has
    /// neither identifier.
    /// </summary>
    private static string? ResolveExternalOrderId(Order order)
    {
        if (!string.IsNullOrWhiteSpace(order.Id))
            return order.Id;
        if (order.ExtId != 0)
            return order.ExtId.ToString();
        return null;
    }

    /// <summary>
    /// Formats every field for the debug log, writing "&lt;null&gt;" where the symbol or instrument
    /// is absent.
    /// </summary>
    private static string DescribeOrder(Order order)
    {
        var parts = new[]
        {
            "id=" + order.Id,
            $"extId={order.ExtId}",
            "securityId=" + order.SecurityId,
            "resolvedSecurityId=" + (ScopeResolver.ResolveOrderSymbol(order) ?? "<null>"),
            "instrument=" + (order.Security?.Instrument ?? "<null>"),
            $"state={order.State}",
            $"type={order.Type}",
            $"direction={order.Direction}",
            $"price={order.Price}",
            $"triggerPrice={order.TriggerPrice}",
            $"quantity={order.QuantityToFill}",
            $"unfilled={order.Unfilled}",
            $"canceled={order.Canceled}",
            $"time={order.Time:O}",
        };

        return string.Join(", ", parts);
    }

    private static string DescribeTracked(TrackedOrder tracked)
    {
        var parts = new[]
        {
            "rawSymbol=" + tracked.RawSymbol,
            "symbol=" + (tracked.Symbol ?? "<null>"),
            $"direction={tracked.OrderDirection}",
            $"type={tracked.OrderType}",
            $"price={tracked.Price}",
            $"triggerPrice={tracked.TriggerPrice}",
            $"quantity={tracked.Quantity}",
            "externalOrderId=" + (tracked.ExternalOrderId ?? "<null>"),
            "fingerprint=" + tracked.Fingerprint,
        };

        return string.Join(", ", parts);
    }

    /// <summary>
    /// A record, so instances have value equality, but the tracker compares only Fingerprint to
    /// detect changes.
    /// </summary>
    private sealed record TrackedOrder(
        string LevelId,
        string? ExternalOrderId,
        string RawSymbol,
        string? Symbol,
        string OrderDirection,
        string OrderType,
        decimal? Price,
        decimal? TriggerPrice,
        decimal? Quantity,
        string Fingerprint);
}
