/*
 * Exercises the persisted state store against a real JSON file in a per-instance temp folder.
 * Where a test must prove what survives on disk, it reopens the file. The tests cover the store's
 * queues (executions with dedupe fingerprints, level events and screenshot intents), the
 * per-account, per-symbol sessions and order projections, and the static reset of local state
 * files. Each queue is read through a GetReady call that takes a limit and a current time. The
 * tests move that time to show which items are due and in what order.
 */
using Sytabex.Persistence;

namespace Sytabex.Tests;

public sealed class StateStoreTests : IDisposable
{
    private readonly string _root = Path.Combine(Path.GetTempPath(), "sytabex-store-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The file sits under Sytabex/state-v2 beneath the temp root, which is the layout
    /// ResetLocalStateFiles is checked against.
    /// </summary>
    private string StatePath => Path.Combine(_root, "Sytabex", "state-v2", "abc.json");

    public void Dispose()
    {
        if (Directory.Exists(_root))
            Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The fingerprint equals the id, so reusing an id means the same fill; nextAttempt 0 makes an
    /// execution due at any time used here.
    /// </summary>
    private static PersistedExecution Execution(string id, long executedAt, long nextAttempt = 0,
        string mode = "Live", long observedAt = 0, string symbol = "ES") => new()
    {
        ExecutionId = id,
        DedupeFingerprint = id,
        AccountId = "Acc1",
        RawSymbol = symbol,
        ExecutedAtUtcMs = executedAt,
        ObservedAtUtcMs = observedAt,
        NextAttemptUtcMs = nextAttempt,
        IngestionMode = mode
    };

    [Fact]
    public void Fingerprints_pending_acked_or_rejected_stay_deduped_after_reopening_the_file()
    {
        using (var store = new SytabexStateStore(StatePath))
        {
            Assert.True(store.UpsertExecution(Execution("pending", 1)));
            Assert.True(store.UpsertExecution(Execution("acked", 2)));
            Assert.True(store.UpsertExecution(Execution("rejected", 3)));
            // A fingerprint already stored is refused even while its first copy is still pending.
            Assert.False(store.UpsertExecution(Execution("pending", 1)));
            // Acked and rejected items leave the pending queue but keep their fingerprints.
            store.MarkExecutionAcked("acked", 100);
            store.MarkExecutionRejected("rejected", 100, "bad payload");
            store.UpsertSymbolSession(new PersistedSymbolSession { AccountId = "Acc1", RawSymbol = "ES", SignedQuantity = 2m });
        }

        // The schema version is checked in the raw text, before the store reads the file back.
        Assert.Contains("\"SchemaVersion\":" + StateMigrations.CurrentSchemaVersion, File.ReadAllText(StatePath));
        using var reopened = new SytabexStateStore(StatePath);
        // After reopening, all three earlier fingerprints are still refused whatever their status.
        Assert.False(reopened.UpsertExecution(Execution("pending", 1)));
        Assert.False(reopened.UpsertExecution(Execution("acked", 2)));
        Assert.False(reopened.UpsertExecution(Execution("rejected", 3)));
        Assert.True(reopened.UpsertExecution(Execution("new", 4)));
        // The two pending items are the original pending one and the new one; acked and rejected
        // items do not count.
        Assert.Equal(2, reopened.GetPendingItemCount());
        // Sessions are keyed case-insensitively by account and symbol.
        Assert.Equal(2m, reopened.GetSymbolSession("ACC1", "es")!.SignedQuantity);
        // The session saved with quantity 2 counts as open.
        Assert.True(reopened.HasOpenSessions());
    }

    [Fact]
    public void Ready_executions_are_due_ones_in_execution_order_and_requeue_defers_them()
    {
        using var store = new SytabexStateStore(StatePath);
        store.UpsertExecution(Execution("late", executedAt: 30));
        store.UpsertExecution(Execution("early", executedAt: 10));
        // future is not due until 1000, so at 500 it is left out though it executed first.
        store.UpsertExecution(Execution("future", executedAt: 5, nextAttempt: 1_000));
        store.UpsertExecution(Execution("middle", executedAt: 20));

        // Due items come in execution-time order, not insertion order: early 10, middle 20, late
        // 30.
        Assert.Equal(new[] { "early", "middle", "late" }, store.GetReadyExecutions(10, 500).Select(item => item.ExecutionId));
        // The limit takes from the front of that order.
        Assert.Equal(new[] { "early", "middle" }, store.GetReadyExecutions(2, 500).Select(item => item.ExecutionId));
        // At 1000 future becomes due, since a next attempt equal to now counts, and its execution
        // time 5 puts it first.
        Assert.Equal(new[] { "future", "early", "middle", "late" }, store.GetReadyExecutions(10, 1_000).Select(item => item.ExecutionId));

        // Requeue sets the attempt count, next attempt and error; early is not due at 1999 but is
        // at 2000.
        store.RequeueExecution("early", 3, 2_000, "server down");
        Assert.Equal(new[] { "future", "middle", "late" }, store.GetReadyExecutions(10, 1_999).Select(item => item.ExecutionId));
        var requeued = store.GetReadyExecutions(10, 2_000).Single(item => item.ExecutionId == "early");
        Assert.Equal((3, "server down"), (requeued.AttemptCount, requeued.LastError));

        foreach (var id in new[] { "late", "early", "future" })
            store.MarkExecutionAcked(id, 1);
        // middle is still pending after the other three are acked.
        Assert.True(store.HasPendingExecutions());
        store.MarkExecutionRejected("middle", 1, "invalid");
        Assert.False(store.HasPendingExecutions());
        // Rejection ends pendency too, and with nothing else queued the store has no pending
        // items.
        Assert.False(store.HasPendingItems());
    }

    [Fact]
    public void Prune_drops_acked_fingerprints_past_the_age_then_the_oldest_past_the_count()
    {
        using var store = new SytabexStateStore(StatePath);
        var ackedAt = new Dictionary<string, long> { ["old"] = 50, ["a"] = 200, ["b"] = 300, ["c"] = 400 };
        foreach (var (id, at) in ackedAt)
        {
            store.UpsertExecution(Execution(id, at));
            store.MarkExecutionAcked(id, at);
        }

        // old is dropped first because it was acked at 50, before 100. The remaining a, b and c
        // are then trimmed to the two newest by ack time, which drops a.
        store.PruneAckedExecutions(olderThanUtcMs: 100, maxCount: 2);

        // A pruned fingerprint is forgotten, so it can be queued again; the newest two are kept.
        Assert.True(store.UpsertExecution(Execution("old", 1)));
        Assert.True(store.UpsertExecution(Execution("a", 1)));
        Assert.False(store.UpsertExecution(Execution("b", 1)));
        Assert.False(store.UpsertExecution(Execution("c", 1)));
    }

    [Fact]
    public void Stale_live_executions_are_removed_with_the_sessions_they_opened()
    {
        using var store = new SytabexStateStore(StatePath);
        // stale-live, observed at 1000, is expected to go, while recent-live at 9500 and the
        // HistoryRecovery execution are kept despite the latter's age.
        store.UpsertExecution(Execution("stale-live", 1, mode: "Live", observedAt: 1_000));
        store.UpsertExecution(Execution("recent-live", 2, mode: "Live", observedAt: 9_500, symbol: "NQ"));
        store.UpsertExecution(Execution("old-history", 3, mode: "HistoryRecovery", observedAt: 1_000, symbol: "CL"));
        // The ES session is stored as es, so matching it to the stale execution has to ignore
        // case.
        foreach (var symbol in new[] { "es", "NQ", "CL" })
        {
            store.UpsertSymbolSession(new PersistedSymbolSession
            {
                AccountId = "acc1", RawSymbol = symbol, SignedQuantity = 1m, PendingEntryScreenshot = true
            });
        }

        var result = store.RemoveStaleRealtimeExecutionsBeforeSession(10_000, 1_000);

        // One execution and one session are reported as affected.
        Assert.Equal(new StaleRealtimeExecutionCleanupResult(1, 1), result);
        Assert.Equal(new[] { "recent-live", "old-history" }, store.GetReadyExecutions(10, 10_000).Select(item => item.ExecutionId));
        var es = store.GetSymbolSession("Acc1", "ES")!;
        // The ES session is kept but flattened, and its pending entry screenshot flag is cleared.
        Assert.Equal((0m, false), (es.SignedQuantity, es.PendingEntryScreenshot));
        // Open sessions come back in the order stored, without the flattened ES.
        Assert.Equal(new[] { "NQ", "CL" }, store.GetOpenSymbolSessions().Select(session => session.RawSymbol));
        // A second run finds nothing left to remove and returns the default result.
        Assert.Equal(default, store.RemoveStaleRealtimeExecutionsBeforeSession(10_000, 1_000));
    }

    [Fact]
    public void Observation_replaces_named_symbols_projections_and_queues_its_events()
    {
        using var store = new SytabexStateStore(StatePath);
        PersistedOrderProjection Projection(string account, string symbol, string level) =>
            new() { AccountId = account, RawSymbol = symbol, ExternalLevelId = level };
        PersistedLevelObservation Observation(string[] symbols, PersistedOrderProjection[] projections, params string[] eventIds) => new()
        {
            SymbolsToReplace = symbols,
            Projections = projections,
            // Later events carry earlier observation times, so ready order is not insertion order.
            Events = eventIds.Select(id => new PersistedLevelEvent
            {
                EventId = id, AccountId = "A", ObservedAtUtcMs = 100 - int.Parse(id[1..])
            }).ToList()
        };

        // Account A gets ES and NQ projections plus events e1 and e2.
        store.ApplyLevelObservation("A", Observation(new[] { "ES", "NQ" },
            new[] { Projection("A", "ES", "es-1"), Projection("A", "NQ", "nq-1") }, "e1", "e2"));
        // B's ES projection is held separately and is untouched by later replacements for A.
        store.ApplyLevelObservation("B", Observation(new[] { "ES" }, new[] { Projection("B", "ES", "b-es") }));
        // Account and symbol match case-insensitively, so a/es replaces only A's ES projection and
        // leaves NQ.
        store.ApplyLevelObservation("a", Observation(new[] { "es" }, new[] { Projection("A", "ES", "es-2") }, "e3"));

        // The replaced ES projection comes after the kept NQ one.
        Assert.Equal(new[] { "nq-1", "es-2" }, store.GetOrderProjections("A").Select(item => item.ExternalLevelId));
        Assert.Equal(new[] { "es-2" }, store.GetOrderProjections("A", "es").Select(item => item.ExternalLevelId));
        // Tracked symbols keep their stored casing and the same order.
        Assert.Equal(new[] { "NQ", "ES" }, store.GetTrackedOrderProjectionSymbols("A"));
        Assert.Equal(new[] { "b-es" }, store.GetOrderProjections("B").Select(item => item.ExternalLevelId));

        // With no symbols named, the account's whole projection is replaced.
        store.ApplyLevelObservation("A", Observation(Array.Empty<string>(), new[] { Projection("A", "CL", "cl-1") }));
        Assert.Equal(new[] { "cl-1" }, store.GetOrderProjections("A").Select(item => item.ExternalLevelId));

        // Ready events come oldest observation first; requeued ones wait, deleted ones go.
        Assert.Equal(new[] { "e3", "e2", "e1" }, store.GetReadyLevelEvents(10, 0).Select(item => item.EventId));
        // e2 waits until 500, so at 499 only e1 is ready once e3 is deleted.
        store.RequeueLevelEvents(new[] { "e2" }, 1, 500, "no open trade");
        store.DeleteLevelEvents(new[] { "e3" });
        Assert.Equal(new[] { "e1" }, store.GetReadyLevelEvents(10, 499).Select(item => item.EventId));
        // The two pending items are e1 and the requeued e2; projections are not counted.
        Assert.Equal(2, store.GetPendingItemCount());
    }

    [Fact]
    public void Screenshot_replay_reset_clears_intents_and_pending_flags()
    {
        using var store = new SytabexStateStore(StatePath);
        store.UpsertScreenshotIntent(new PersistedScreenshotIntent { IntentId = "T1:Entry", TradeId = "T1", NextAttemptUtcMs = 5 });
        // Reusing an IntentId replaces the earlier intent, leaving one T1:Entry due at 9.
        store.UpsertScreenshotIntent(new PersistedScreenshotIntent { IntentId = "T1:Entry", TradeId = "T1", NextAttemptUtcMs = 9 });
        store.UpsertScreenshotIntent(new PersistedScreenshotIntent { IntentId = "T2:Exit", TradeId = "T2", NextAttemptUtcMs = 1 });
        store.UpsertSymbolSession(new PersistedSymbolSession { AccountId = "A", RawSymbol = "ES", PendingExitScreenshot = true });
        store.UpsertSymbolSession(new PersistedSymbolSession { AccountId = "A", RawSymbol = "NQ", SignedQuantity = 1m });
        // Ready intents come in next-attempt order: T2 at 1 before T1 at 9.
        Assert.Equal(new[] { "T2:Exit", "T1:Entry" }, store.GetReadyScreenshotIntents(10, 9).Select(item => item.IntentId));

        // The 2 matches the two intents removed and the 1 the only session with a pending
        // screenshot flag; NQ has none.
        Assert.Equal(new ScreenshotReplayResetResult(2, 1), store.ResetScreenshotReplayState());

        Assert.Empty(store.GetReadyScreenshotIntents(10, long.MaxValue));
        Assert.False(store.GetSymbolSession("A", "ES")!.PendingExitScreenshot);
    }

    [Fact]
    public void Reset_deletes_the_scoped_state_files_and_the_legacy_file_only()
    {
        // Writing one execution creates the state-v2 folder and abc.json.
        using (var store = new SytabexStateStore(StatePath))
            store.UpsertExecution(Execution("x", 1));
        var folder = Path.Combine(_root, "Sytabex");
        File.WriteAllText(Path.Combine(folder, "state-v2", "other.json"), "{}");
        File.WriteAllText(Path.Combine(folder, "state-v1.json"), "{}");
        // api-url.txt is not a state file, so the reset must leave it in place.
        File.WriteAllText(Path.Combine(folder, "api-url.txt"), "https://example.invalid");

        var result = SytabexStateStore.ResetLocalStateFiles(_root);

        // The three deleted files are abc.json, other.json and state-v1.json.
        Assert.Equal((3, 0), (result.DeletedFileCount, result.SkippedFileCount));
        Assert.Empty(Directory.GetFiles(Path.Combine(folder, "state-v2")));
        Assert.False(File.Exists(Path.Combine(folder, "state-v1.json")));
        Assert.True(File.Exists(Path.Combine(folder, "api-url.txt")));
        using var reopened = new SytabexStateStore(StatePath);
        // The reopened store starts empty, so x is accepted as new.
        Assert.True(reopened.UpsertExecution(Execution("x", 1)));
        // A missing root deletes nothing rather than failing.
        Assert.Equal(0, SytabexStateStore.ResetLocalStateFiles(Path.Combine(_root, "missing")).DeletedFileCount);
    }
}
