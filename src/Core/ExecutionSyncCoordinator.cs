/*
 * Turns trades from a trading-statistics feed into persisted, deduplicated execution records, from
 * realtime trade events and from snapshot and history passes. Realtime events enter through
 * HandleRealtimeTradeEvent. SyncAsync, called repeatedly by the host, decides under a lock whether
 * to run a bootstrap (realtime snapshot, then history recovery) or a periodic history reconcile.
 * All of these paths reach IngestTrade, which filters by scope, builds the dedupe identity and
 * payload, upserts the execution and the scope checkpoint, and feeds newly inserted trades to the
 * symbol session ledger. The Request methods only set flags, and the work runs on the next
 * SyncAsync.
 */
using ATAS.DataFeedsCore;
using ATAS.DataFeedsCore.Statistics;
using Sytabex.Networking;
using Sytabex.Persistence;

namespace Sytabex.Core;

internal sealed class ExecutionSyncCoordinator
{
    private readonly ITradingStatisticsProvider _provider;
    private readonly TradingStatisticsFeedAdapter _feedAdapter;
    private readonly SytabexStateStore _stateStore;
    private readonly SymbolSessionLedger _symbolSessionLedger;
    /// <summary>
    /// Checked when a realtime event arrives, at the start of SyncAsync and again for each trade in
    /// IngestTrade, so turning it off in the middle of a batch makes the remaining trades count as
    /// Invalid.
    /// </summary>
    private readonly Func<bool> _canIngest;
    /// <summary>
    /// Read after the awaited history load so that results fetched for a scope that has since been
    /// replaced are thrown away.
    /// </summary>
    private readonly Func<SyncScopeSnapshot> _currentScopeAccessor;
    private readonly string _targetAccountId;
    /// <summary>
    /// Receives the source account id, the raw symbol and the execution time when the ledger
    /// reports that a position was exited.
    /// </summary>
    private readonly Action<string, string, long> _onFlatPosition;
    private readonly Action<int>? _onQueueDepthChanged;
    private readonly Action<string>? _debugLog;
    private readonly Action<string>? _logInfo;
    private readonly Action<string>? _logWarn;
    /// <summary>
    /// Guards _bootstrapPending, _pendingReconcileReason and _lastPeriodicReconcileUtcMs only;
    /// ingestion and store calls run outside the lock.
    /// </summary>
    private readonly object _syncLock = new();
    /// <summary>
    /// Starts true with the reason "transport start", so the first SyncAsync on a valid scope runs
    /// a bootstrap.
    /// </summary>
    private bool _bootstrapPending = true;
    private string? _pendingReconcileReason = "transport start";
    /// <summary>
    /// Lower bound for the session: earlier realtime trades are skipped, the bootstrap snapshot
    /// filters on it, and history windows never start before it.
    /// </summary>
    private readonly long _sessionStartedAtUtcMs;
    /// <summary>
    /// Starts at 0, but the pending bootstrap runs first, and that run sets this to a real time.
    /// </summary>
    private long _lastPeriodicReconcileUtcMs;
    private static readonly TimeSpan PeriodicReconcileInterval = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Each history window reaches this far before the checkpoint, so trades near the checkpoint
    /// are read again and resolved by dedupe.
    /// </summary>
    private static readonly TimeSpan ReconcileOverlap = TimeSpan.FromMinutes(5);
    /// <summary>
    /// Together with MaxCompletedExecutions, passed to PruneAckedExecutions as an age cutoff and a
    /// count cap.
    /// </summary>
    private static readonly TimeSpan AckRetention = TimeSpan.FromDays(14);
    private const int MaxCompletedExecutions = 50000;

    public ExecutionSyncCoordinator(
        ITradingStatisticsProvider provider,
        TradingStatisticsFeedAdapter feedAdapter,
        SytabexStateStore stateStore,
        SymbolSessionLedger symbolSessionLedger,
        Func<bool> canIngest,
        Func<SyncScopeSnapshot> currentScopeAccessor,
        string targetAccountId,
        Action<string, string, long> onFlatPosition,
        Action<int>? onQueueDepthChanged = null,
        Action<string>? debugLog = null,
        Action<string>? logInfo = null,
        Action<string>? logWarn = null,
        long? sessionStartedAtUtcMs = null)
    {
        _provider = provider;
        _feedAdapter = feedAdapter;
        _stateStore = stateStore;
        _symbolSessionLedger = symbolSessionLedger;
        _canIngest = canIngest;
        _currentScopeAccessor = currentScopeAccessor;
        _targetAccountId = targetAccountId;
        _onFlatPosition = onFlatPosition;
        _onQueueDepthChanged = onQueueDepthChanged;
        _debugLog = debugLog;
        _logInfo = logInfo;
        _logWarn = logWarn;
        _sessionStartedAtUtcMs = sessionStartedAtUtcMs ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    }

    /// <summary>
    /// Overwrites any pending reason, so the bootstrap reports the latest request.
    /// </summary>
    public void RequestBootstrap(string reason)
    {
        lock (_syncLock)
        {
            _bootstrapPending = true;
            _pendingReconcileReason = reason;
        }
    }

    /// <summary>
    /// Keeps the first pending reason (??=), and does not displace a reason set by
    /// RequestBootstrap. Any pending reason makes the next SyncAsync reconcile without waiting for
    /// the 30 s interval.
    /// </summary>
    public void RequestReconcile(string reason)
    {
        lock (_syncLock)
        {
            _pendingReconcileReason ??= reason;
        }
    }

    public void HandleStatisticsRebuilt()
    {
        RequestBootstrap("statistics rebuilt");
    }

    /// <summary>
    /// Added and Changed trades are ingested live, Cleared only queues a reconcile, and Removed is
    /// logged and ignored. Queue depth is reported after every event that passes the _canIngest
    /// check.
    /// </summary>
    public void HandleRealtimeTradeEvent(TradingStatisticsTradeEvent tradeEvent, SyncScopeSnapshot scope)
    {
        if (!_canIngest())
            return;

        switch (tradeEvent.Kind)
        {
            case TradingStatisticsTradeEventKind.Added:
            case TradingStatisticsTradeEventKind.Changed:
                if (tradeEvent.Trade is not null)
                    IngestRealtimeTrade(tradeEvent.Trade, scope);
                break;

            case TradingStatisticsTradeEventKind.Cleared:
                RequestReconcile("my trades cleared");
                _debugLog?.Invoke("Execution reconcile requested: realtime my trades collection cleared");
                break;

            case TradingStatisticsTradeEventKind.Removed:
                _debugLog?.Invoke("Realtime my trade removed event observed; ignored for execution ingest.");
                break;
        }

        _onQueueDepthChanged?.Invoke(_stateStore.GetPendingItemCount());
    }

    /// <summary>
    /// Example: the last run was at 1,000,000 ms, it is now 1,029,999 ms and no reason is pending.
    /// The difference of 29,999 is below 30,000, so the method returns without doing anything. At
    /// 1,030,000 ms a periodic reconcile runs.
    /// </summary>
    public async Task SyncAsync(SyncScopeSnapshot scope, CancellationToken ct)
    {
        if (!_canIngest() || !scope.IsValid)
            return;

        var nowUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        bool runBootstrap;
        bool runPeriodic;
        string reason;
        lock (_syncLock)
        {
            runBootstrap = _bootstrapPending;
            runPeriodic = !runBootstrap
                && (_pendingReconcileReason is not null
                    || nowUtcMs - _lastPeriodicReconcileUtcMs >= (long)PeriodicReconcileInterval.TotalMilliseconds);
            if (!runBootstrap && !runPeriodic)
                return;

            // The flags are cleared before the work starts, so a request that arrives during a run
            // stays pending for the next call.
            reason = _pendingReconcileReason ?? (runBootstrap ? "bootstrap" : "periodic reconcile");
            if (runBootstrap)
                _bootstrapPending = false;
            _pendingReconcileReason = null;
        }

        _stateStore.PruneAckedExecutions(
            nowUtcMs - (long)AckRetention.TotalMilliseconds,
            MaxCompletedExecutions);

        // Bootstrap and periodic are exclusive here, because runPeriodic already requires
        // !runBootstrap.
        if (runBootstrap)
            await RunBootstrapAsync(scope, reason, ct);
        else if (runPeriodic)
            await RunHistorySyncAsync(scope, ExecutionIngestionMode.PeriodicReconcile, reason, ct);

        lock (_syncLock)
        {
            // Uses the time captured before the run, and is also set after a bootstrap, so the 30
            // s periodic timer restarts from either kind of pass.
            _lastPeriodicReconcileUtcMs = nowUtcMs;
        }
    }

    /// <summary>
    /// Ingests the feed adapter's current trades as RealtimeSnapshot, dropping any that executed
    /// before the session started, then runs a HistoryRecovery load. Post-accept side effects for
    /// the snapshot follow the reason, and the history pass never allows them.
    /// </summary>
    private async Task RunBootstrapAsync(SyncScopeSnapshot scope, string reason, CancellationToken ct)
    {
        var shouldAllowPostAcceptSideEffects = ShouldAllowRealtimeSnapshotSideEffects(reason);
        var snapshotTrades = _feedAdapter.SnapshotTrades();
        var snapshotStats = IngestTrades(
            snapshotTrades,
            scope,
            ExecutionIngestionMode.RealtimeSnapshot,
            shouldAllowPostAcceptSideEffects,
            reason + " snapshot",
            _sessionStartedAtUtcMs);
        _debugLog?.Invoke(
            $"Execution bootstrap snapshot complete. scope={scope.ScopeKey}, trades={snapshotTrades.Count}, inserted={snapshotStats.Inserted}, deduped={snapshotStats.Deduped}, skippedBeforeSession={snapshotStats.SkippedBeforeSession}");

        await RunHistorySyncAsync(scope, ExecutionIngestionMode.HistoryRecovery, reason + " history", ct);
    }

    /// <summary>
    /// Case-insensitive substring test: "Scope Changed to ES" gives true, while "transport start"
    /// and "statistics rebuilt" give false.
    /// </summary>
    internal static bool ShouldAllowRealtimeSnapshotSideEffects(string reason)
    {
        return reason.Contains("cross-trading", StringComparison.OrdinalIgnoreCase)
            || reason.Contains("scope changed", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The anchor is the checkpoint's LastExecutedAtUtcMs if positive, otherwise
    /// LastReconciledAtUtcMs if positive, otherwise the session start. Five minutes (300,000 ms)
    /// are subtracted from it, and the result is clamped to at least 0 and at least the session
    /// start. Example: session 1,000,000 and LastExecuted 2,000,000 give 1,700,000, while
    /// LastExecuted 1,100,000 gives 800,000, which is clamped to 1,000,000.
    /// </summary>
    internal static long ResolveHistoryFromUtcMs(
        PersistedExecutionCheckpoint? checkpoint,
        long sessionStartedAtUtcMs)
    {
        var checkpointUtcMs = sessionStartedAtUtcMs;
        if (checkpoint is not null)
        {
            if (checkpoint.LastExecutedAtUtcMs > 0)
                checkpointUtcMs = checkpoint.LastExecutedAtUtcMs;
            else if (checkpoint.LastReconciledAtUtcMs > 0)
                checkpointUtcMs = checkpoint.LastReconciledAtUtcMs;
        }

        var overlapStartUtcMs = Math.Max(0, checkpointUtcMs - (long)ReconcileOverlap.TotalMilliseconds);
        return Math.Max(sessionStartedAtUtcMs, overlapStartUtcMs);
    }

    /// <summary>
    /// Inclusive: a trade at exactly the session start is ingested.
    /// </summary>
    internal static bool ShouldIngestRealtimeTrade(long executedAtUtcMs, long sessionStartedAtUtcMs)
    {
        return executedAtUtcMs >= sessionStartedAtUtcMs;
    }

    /// <summary>
    /// Realtime trades always use Live mode with post-accept side effects allowed, unlike the
    /// snapshot and history passes.
    /// </summary>
    private void IngestRealtimeTrade(MyTrade trade, SyncScopeSnapshot scope)
    {
        var executedAtUtcMs = AtasTimestampNormalizer.ToUnixTimeMilliseconds(trade.Time);
        if (!ShouldIngestRealtimeTrade(executedAtUtcMs, _sessionStartedAtUtcMs))
        {
            _debugLog?.Invoke(
                $"Realtime execution skipped before current indicator session. scope={scope.ScopeKey}, account={trade.AccountID}, securityId={trade.SecurityId}, {AtasTimestampNormalizer.Describe(trade.Time, executedAtUtcMs)}, sessionStartedUtcMs={_sessionStartedAtUtcMs}");
            return;
        }

        IngestTrade(trade, scope, ExecutionIngestionMode.Live, allowPostAcceptSideEffects: true);
    }

    /// <summary>
    /// Loads history from the resolved start up to now for the scope's single selected portfolio.
    /// Only a ChartOnly scope narrows the load to the chart symbols; any other scope passes null.
    /// </summary>
    private async Task RunHistorySyncAsync(
        SyncScopeSnapshot scope,
        ExecutionIngestionMode ingestionMode,
        string reason,
        CancellationToken ct)
    {
        var nowUtcMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var checkpoint = _stateStore.GetExecutionCheckpoint(scope.ScopeKey);
        var fromUtcMs = ResolveHistoryFromUtcMs(checkpoint, _sessionStartedAtUtcMs);
        var from = DateTimeOffset.FromUnixTimeMilliseconds(fromUtcMs).UtcDateTime;
        var to = DateTimeOffset.FromUnixTimeMilliseconds(nowUtcMs).UtcDateTime;
        var portfolios = new List<string> { scope.SelectedPortfolioAccountId };
        var securityFilter = scope.InstrumentScope == InstrumentScope.ChartOnly
            ? scope.ChartScopeSymbols.ToList()
            : null;

        _debugLog?.Invoke(
            $"Execution history sync starting. scope={scope.ScopeKey}, reason={reason}, from={from:O}, to={to:O}, accounts={string.Join(",", portfolios)}, securities={(securityFilter is null ? "<all>" : string.Join(",", securityFilter))}");

        var statistics = await _provider.LoadHistoryAsync(from, to, portfolios, securityFilter);
        // Cancellation is observed only after the load returns, and before any trade is ingested.
        ct.ThrowIfCancellationRequested();

        // If the scope changed while the load was awaited, nothing is ingested and the checkpoint
        // stays as it was.
        if (_currentScopeAccessor() != scope)
        {
            _debugLog?.Invoke($"Execution history sync discarded due to scope change. original={scope.ScopeKey}, current={_currentScopeAccessor().ScopeKey}");
            return;
        }

        var trades = statistics.MyTrades.ToList();
        var result = IngestTrades(
            trades,
            scope,
            ingestionMode,
            allowPostAcceptSideEffects: false,
            reason: reason);
        // LastExecutedAtUtcMs never drops below the stored value. Example: stored 5,000 and batch
        // max 4,000 give 5,000, and a batch with no inserted or deduped trade keeps 5,000, or 0
        // when there was no checkpoint. LastReconciledAtUtcMs is set to this pass's start time.
        _stateStore.UpsertExecutionCheckpoint(new PersistedExecutionCheckpoint
        {
            ScopeKey = scope.ScopeKey,
            LastExecutedAtUtcMs = Math.Max(checkpoint?.LastExecutedAtUtcMs ?? 0, result.MaxExecutedAtUtcMs ?? checkpoint?.LastExecutedAtUtcMs ?? 0),
            LastReconciledAtUtcMs = nowUtcMs
        });
        _stateStore.PruneAckedExecutions(
            nowUtcMs - (long)AckRetention.TotalMilliseconds,
            MaxCompletedExecutions);

        _debugLog?.Invoke(
            $"Execution history sync complete. scope={scope.ScopeKey}, reason={reason}, loaded={trades.Count}, inserted={result.Inserted}, deduped={result.Deduped}, skippedBeforeSession={result.SkippedBeforeSession}, mismatched={result.ScopeMismatched}, invalid={result.Invalid}");
    }

    /// <summary>
    /// Trades are sorted by execution time, then by id case-insensitively, so the ledger sees them
    /// in chronological order and equal times are processed in a stable order. Only the bootstrap
    /// snapshot passes minExecutedAtUtcMs.
    /// </summary>
    private ExecutionIngestStats IngestTrades(
        IReadOnlyCollection<MyTrade> trades,
        SyncScopeSnapshot scope,
        ExecutionIngestionMode ingestionMode,
        bool allowPostAcceptSideEffects,
        string reason,
        long? minExecutedAtUtcMs = null)
    {
        var ordered = trades
            .Select(trade => new
            {
                Trade = trade,
                ExecutedAtUtcMs = AtasTimestampNormalizer.ToUnixTimeMilliseconds(trade.Time)
            })
            .OrderBy(item => item.ExecutedAtUtcMs)
            .ThenBy(item => item.Trade.Id, StringComparer.OrdinalIgnoreCase)
            .ToList();

        var inserted = 0;
        var deduped = 0;
        var skippedBeforeSession = 0;
        var scopeMismatched = 0;
        var invalid = 0;
        long? maxExecutedAtUtcMs = null;

        foreach (var item in ordered)
        {
            if (minExecutedAtUtcMs.HasValue && item.ExecutedAtUtcMs < minExecutedAtUtcMs.Value)
            {
                skippedBeforeSession++;
                continue;
            }

            var result = IngestTrade(item.Trade, scope, ingestionMode, allowPostAcceptSideEffects);
            switch (result)
            {
                case ExecutionIngestResult.Inserted:
                    inserted++;
                    break;
                case ExecutionIngestResult.Deduped:
                    deduped++;
                    break;
                case ExecutionIngestResult.ScopeMismatched:
                    scopeMismatched++;
                    break;
                case ExecutionIngestResult.Invalid:
                    invalid++;
                    break;
            }

            // Only inserted or deduped trades move the maximum, so mismatched or invalid trades
            // never advance the history checkpoint.
            if (result is ExecutionIngestResult.Inserted or ExecutionIngestResult.Deduped)
            {
                if (!maxExecutedAtUtcMs.HasValue || item.ExecutedAtUtcMs > maxExecutedAtUtcMs.Value)
                    maxExecutedAtUtcMs = item.ExecutedAtUtcMs;
            }
        }

        _debugLog?.Invoke(
            $"Execution ingest batch processed. scope={scope.ScopeKey}, mode={ingestionMode}, reason={reason}, seen={ordered.Count}, inserted={inserted}, deduped={deduped}, skippedBeforeSession={skippedBeforeSession}, mismatched={scopeMismatched}, invalid={invalid}");

        // Reported once per batch rather than once per trade.
        _onQueueDepthChanged?.Invoke(_stateStore.GetPendingItemCount());
        return new ExecutionIngestStats(ordered.Count, inserted, deduped, skippedBeforeSession, scopeMismatched, invalid, maxExecutedAtUtcMs);
    }

    private ExecutionIngestResult IngestTrade(
        MyTrade trade,
        SyncScopeSnapshot scope,
        ExecutionIngestionMode ingestionMode,
        bool allowPostAcceptSideEffects)
    {
        // Re-checked for each trade because batch ingestion can run long after the caller's own
        // check.
        if (!_canIngest() || !scope.IsValid)
            return ExecutionIngestResult.Invalid;

        if (!ScopeResolver.MatchesExecution(trade, scope))
            return ExecutionIngestResult.ScopeMismatched;

        var executedAtUtcMs = AtasTimestampNormalizer.ToUnixTimeMilliseconds(trade.Time);
        var identity = ExecutionIdentityBuilder.Build(trade, executedAtUtcMs);
        // A trade that lacks a raw symbol or a source account cannot be keyed or routed, so it is
        // counted as Invalid.
        if (string.IsNullOrWhiteSpace(identity.RawSymbol) || string.IsNullOrWhiteSpace(identity.SourceAccountId))
        {
            _debugLog?.Invoke(
                $"Execution ingest rejected invalid trade. mode={ingestionMode}, account={trade.AccountID}, securityId={trade.SecurityId}, instrument={trade.Security?.Instrument ?? "<null>"}");
            return ExecutionIngestResult.Invalid;
        }

        _debugLog?.Invoke($"Execution observed. mode={ingestionMode}, fingerprint={identity.DedupeFingerprint}, account={identity.SourceAccountId}, security={identity.SourceSecurityId ?? "<null>"}, rawSymbol={identity.RawSymbol}, {AtasTimestampNormalizer.Describe(trade.Time, executedAtUtcMs)}");

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var payloadJson = ExecutionPayloadFactory.BuildJson(
            trade,
            _targetAccountId,
            "atas",
            ResolvePayloadMode(ingestionMode),
            identity,
            AccountRouting.IsAuto(_targetAccountId));

        // ExecutionId is the dedupe fingerprint, so the same trade seen live, in a snapshot or in
        // history maps to one record, and a false return means it already existed.
        // NextAttemptUtcMs = now with AttemptCount 0 makes a new record due at once.
        // SourceSecurityId falls back to the raw symbol.
        var inserted = _stateStore.UpsertExecution(new PersistedExecution
        {
            ExecutionId = identity.DedupeFingerprint,
            DedupeFingerprint = identity.DedupeFingerprint,
            AccountId = identity.SourceAccountId,
            RawSymbol = identity.RawSymbol,
            SourceAccountId = identity.SourceAccountId,
            SourceSecurityId = identity.SourceSecurityId ?? identity.RawSymbol,
            PayloadJson = payloadJson,
            ObservedAtUtcMs = now,
            ExecutedAtUtcMs = identity.ExecutedAtUtcMs,
            NextAttemptUtcMs = now,
            AttemptCount = 0,
            IngestionMode = ingestionMode.ToString(),
            AllowPostAcceptSideEffects = allowPostAcceptSideEffects
        });

        // Written for every in-scope trade, duplicates included, with only LastExecutedAtUtcMs
        // set. Because batches are sorted, the last write in a batch carries its latest trade
        // time.
        _stateStore.UpsertExecutionCheckpoint(new PersistedExecutionCheckpoint
        {
            ScopeKey = scope.ScopeKey,
            LastExecutedAtUtcMs = identity.ExecutedAtUtcMs
        });

        // Duplicates stop here, so the ledger update and the flat-position callback run once per
        // fingerprint.
        if (!inserted)
            return ExecutionIngestResult.Deduped;

        var transition = _symbolSessionLedger.ApplyObservedExecution(
            identity.SourceAccountId,
            identity.RawSymbol,
            trade.OrderDirection == OrderDirections.Buy ? "buy" : "sell",
            trade.Volume,
            identity.ExecutedAtUtcMs,
            allowPostAcceptSideEffects);

        if (transition.ExitedPosition)
            _onFlatPosition(identity.SourceAccountId, identity.RawSymbol, identity.ExecutedAtUtcMs);

        _logInfo?.Invoke($"queued execution {identity.DedupeFingerprint}: mode={ingestionMode} {trade.OrderDirection} {trade.Volume}@{trade.Price} {identity.RawSymbol}");
        return ExecutionIngestResult.Inserted;
    }

    /// <summary>
    /// Any mode not listed falls back to "live".
    /// </summary>
    private static string ResolvePayloadMode(ExecutionIngestionMode ingestionMode)
    {
        return ingestionMode switch
        {
            ExecutionIngestionMode.Live => "live",
            ExecutionIngestionMode.RealtimeSnapshot => "snapshot",
            ExecutionIngestionMode.HistoryRecovery => "recovery",
            ExecutionIngestionMode.PeriodicReconcile => "reconcile",
            _ => "live"
        };
    }

    /// <summary>
    /// Outcome of one IngestTrade call. IngestTrades tallies these, and only Inserted and Deduped
    /// advance the checkpoint.
    /// </summary>
    private enum ExecutionIngestResult
    {
        Inserted,
        Deduped,
        ScopeMismatched,
        Invalid
    }

    /// <summary>
    /// Totals for one IngestTrades batch. MaxExecutedAtUtcMs is null when no trade was inserted or
    /// deduped.
    /// </summary>
    private readonly record struct ExecutionIngestStats(
        int TotalSeen,
        int Inserted,
        int Deduped,
        int SkippedBeforeSession,
        int ScopeMismatched,
        int Invalid,
        long? MaxExecutedAtUtcMs);
}
