/*
 * Holds one session's sync state: a queue of executions with acked and rejected fingerprint sets,
 * a queue of level events and the order projections behind them, per account-and-symbol position
 * sessions, per-scope execution checkpoints and screenshot intents. Each queue follows one cycle:
 * an upsert or apply adds items, a GetReady call hands out copies whose NextAttemptUtcMs has come,
 * and the caller then deletes, marks or requeues them with a new attempt time. Every public method
 * takes the single lock and calls Save after any change. ResetLocalStateFiles is static and works
 * on the files alone, while Dispose stops all further writes of this instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using Sytabex.Core;

namespace Sytabex.Persistence;

/// <summary>
/// Local sync state in one JSON file: loaded once, kept in memory under one lock and rewritten
/// (temp file, then replace) after every change, so it survives restarts. Items go in and out as
/// copies, so callers can change what they read without touching the stored state.
/// </summary>
internal sealed class SytabexStateStore : IDisposable
{
    /// <summary>
    /// The JSON file; Save writes a sibling with ".tmp" appended and then moves it over this path.
    /// </summary>
    private readonly string _path;
    private readonly object _lock = new();
    private readonly StateDocument _state;
    private bool _disposed;

    public SytabexStateStore(string path)
    {
        _path = path;
        // GetFullPath lets a bare file name resolve against the current directory before its
        // folder is created.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A file holding JSON null starts a fresh document; malformed JSON throws out of the
        // constructor.
        _state = File.Exists(path)
            ? JsonSerializer.Deserialize<StateDocument>(File.ReadAllText(path)) ?? new StateDocument()
            : new StateDocument();
    }

    /// <summary>
    /// Returns false when the fingerprint is already held, pending, acked or rejected, so a fill
    /// seen again (live, snapshot, history, or after a restart) is queued only once.
    /// </summary>
    public bool UpsertExecution(PersistedExecution execution)
    {
        lock (_lock)
        {
            var fingerprint = execution.DedupeFingerprint;
            // Acked and rejected fingerprints are exact, case-sensitive keys, and the pending
            // queue is matched with ordinal string equality.
            if (_state.AckedExecutions.ContainsKey(fingerprint)
                || _state.RejectedExecutions.ContainsKey(fingerprint)
                || _state.Executions.Any(item => item.DedupeFingerprint == fingerprint))
                return false;

            // A copy is stored, so later changes to the caller's object never reach the queue.
            _state.Executions.Add(Copy(execution));
            Save();
            return true;
        }
    }

    public IReadOnlyList<PersistedExecution> GetReadyExecutions(int maxCount, long nowUtcMs)
    {
        lock (_lock)
        {
            // Due means NextAttemptUtcMs at or before now; items go out in trade time, so due
            // fills executed at 200 and 100 come back as 100, then 200.
            return _state.Executions
                .Where(item => item.NextAttemptUtcMs <= nowUtcMs)
                .OrderBy(item => item.ExecutedAtUtcMs)
                .ThenBy(item => item.ObservedAtUtcMs)
                .Take(maxCount)
                .Select(Copy)
                .ToList();
        }
    }

    public void MarkExecutionAcked(string executionId, long ackedAtUtcMs)
    {
        lock (_lock)
        {
            // Matched by ExecutionId rather than fingerprint, and every match moves. ToList is
            // needed because the list cannot be changed while it is being enumerated.
            foreach (var item in _state.Executions.Where(item => item.ExecutionId == executionId).ToList())
            {
                _state.Executions.Remove(item);
                // The ack time is kept per fingerprint, and PruneAckedExecutions uses it to expire
                // entries.
                _state.AckedExecutions[item.DedupeFingerprint] = ackedAtUtcMs;
            }

            // The file is written even when no item had this id.
            Save();
        }
    }

    public void MarkExecutionRejected(string executionId, long rejectedAtUtcMs, string? error)
    {
        lock (_lock)
        {
            foreach (var item in _state.Executions.Where(item => item.ExecutionId == executionId).ToList())
            {
                _state.Executions.Remove(item);
                // A rejected fingerprint stays in the file, since no method of this store removes
                // rejected entries, so UpsertExecution refuses that fill from then on.
                _state.RejectedExecutions[item.DedupeFingerprint] = new PersistedRejectedExecution
                {
                    ExecutionId = executionId,
                    RejectedAtUtcMs = rejectedAtUtcMs,
                    LastError = error
                };
            }

            Save();
        }
    }

    public void RequeueExecution(string executionId, int attemptCount, long nextAttemptUtcMs, string? error)
    {
        lock (_lock)
        {
            // No ToList is needed here because items change in place and none is removed.
            foreach (var item in _state.Executions.Where(item => item.ExecutionId == executionId))
            {
                item.AttemptCount = attemptCount;
                item.NextAttemptUtcMs = nextAttemptUtcMs;
                item.LastError = error;
            }

            Save();
        }
    }

    /// <summary>
    /// Drops acked fingerprints older than the cutoff, then the oldest beyond the count limit.
    /// </summary>
    public void PruneAckedExecutions(long olderThanUtcMs, int maxCount)
    {
        lock (_lock)
        {
            var acked = _state.AckedExecutions;
            // With cutoff 1000, maxCount 2 and ack times 500, 1200, 1500 and 1800, the 500 entry
            // is expired. The rest sort as 1800, 1500, 1200, so skipping two also expires 1200,
            // and 1500 and 1800 remain.
            var expired = acked.Where(pair => pair.Value < olderThanUtcMs)
                .Concat(acked.Where(pair => pair.Value >= olderThanUtcMs)
                    .OrderByDescending(pair => pair.Value)
                    .Skip(maxCount))
                .Select(pair => pair.Key)
                .ToList();
            // Nothing is written when nothing expired.
            if (expired.Count == 0)
                return;

            foreach (var key in expired)
                acked.Remove(key);
            Save();
        }
    }

    public bool HasPendingExecutions()
    {
        lock (_lock)
            return _state.Executions.Count > 0;
    }

    /// <summary>
    /// Live executions still queued from before the observation window are replays; they are
    /// dropped and the open sessions of their account and symbol are reset to flat.
    /// </summary>
    public StaleRealtimeExecutionCleanupResult RemoveStaleRealtimeExecutionsBeforeSession(
        long nowUtcMs,
        long maxObservationDelayMs)
    {
        lock (_lock)
        {
            // With now 10000 and a delay of 3000, stale means observed before 7000; only items
            // whose IngestionMode is "Live" in any case qualify, and other modes stay queued.
            var cutoff = nowUtcMs - maxObservationDelayMs;
            var stale = _state.Executions
                .Where(item => item.ObservedAtUtcMs < cutoff
                    && string.Equals(item.IngestionMode, nameof(ExecutionIngestionMode.Live), StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (stale.Count == 0)
                return default;

            // Only open sessions whose account and symbol, ignoring case, match some stale item
            // are reset; flat sessions are left as they are.
            var sessions = _state.SymbolSessions
                .Where(session => session.SignedQuantity != 0m
                    && stale.Any(item => SameKey(session, item.AccountId, item.RawSymbol)))
                .ToList();
            foreach (var session in sessions)
            {
                session.SignedQuantity = 0m;
                session.PendingEntryScreenshot = false;
                session.PendingExitScreenshot = false;
            }

            // Removes exactly the items gathered above, and the result reports both counts.
            _state.Executions.RemoveAll(stale.Contains);
            Save();
            return new StaleRealtimeExecutionCleanupResult(stale.Count, sessions.Count);
        }
    }

    /// <summary>
    /// Replaces the account's stored projections for the named symbols (all of the account's when
    /// none are named, since the caller then passes the whole account projection) and queues the
    /// events.
    /// </summary>
    public void ApplyLevelObservation(string accountId, PersistedLevelObservation observation)
    {
        lock (_lock)
        {
            // With SymbolsToReplace ["ES"], the account's ES projections go while its NQ ones
            // stay; with none named, every projection of the account goes.
            _state.OrderProjections.RemoveAll(item => SameText(item.AccountId, accountId)
                && (observation.SymbolsToReplace.Count == 0
                    || observation.SymbolsToReplace.Contains(item.RawSymbol, StringComparer.OrdinalIgnoreCase)));
            _state.OrderProjections.AddRange(observation.Projections.Select(Copy));
            // Events are appended as they are, with no check against events already queued.
            _state.LevelEvents.AddRange(observation.Events.Select(Copy));
            Save();
        }
    }

    public IReadOnlyList<PersistedLevelEvent> GetReadyLevelEvents(int maxCount, long nowUtcMs)
    {
        lock (_lock)
        {
            // Level events are ordered by observation time alone.
            return _state.LevelEvents
                .Where(item => item.NextAttemptUtcMs <= nowUtcMs)
                .OrderBy(item => item.ObservedAtUtcMs)
                .Take(maxCount)
                .Select(Copy)
                .ToList();
        }
    }

    public void DeleteLevelEvents(IEnumerable<string> eventIds)
    {
        lock (_lock)
        {
            // Ids match exactly; unknown ids are ignored, yet the file is still written.
            var ids = eventIds.ToHashSet(StringComparer.Ordinal);
            _state.LevelEvents.RemoveAll(item => ids.Contains(item.EventId));
            Save();
        }
    }

    public void RequeueLevelEvents(IEnumerable<string> eventIds, int attemptCount, long nextAttemptUtcMs, string? error)
    {
        lock (_lock)
        {
            var ids = eventIds.ToHashSet(StringComparer.Ordinal);
            // Every listed event gets the same attempt count, due time and error.
            foreach (var item in _state.LevelEvents.Where(item => ids.Contains(item.EventId)))
            {
                item.AttemptCount = attemptCount;
                item.NextAttemptUtcMs = nextAttemptUtcMs;
                item.LastError = error;
            }

            Save();
        }
    }

    public IReadOnlyList<PersistedOrderProjection> GetOrderProjections(string accountId)
    {
        lock (_lock)
            return _state.OrderProjections.Where(item => SameText(item.AccountId, accountId)).Select(Copy).ToList();
    }

    public IReadOnlyList<PersistedOrderProjection> GetOrderProjections(string accountId, string rawSymbol)
    {
        lock (_lock)
        {
            return _state.OrderProjections
                .Where(item => SameText(item.AccountId, accountId) && SameText(item.RawSymbol, rawSymbol))
                .Select(Copy)
                .ToList();
        }
    }

    /// <summary>
    /// A null account matches only projections with a null AccountId; "ES" and "es" come back once,
    /// in the spelling seen first.
    /// </summary>
    public IReadOnlyList<string> GetTrackedOrderProjectionSymbols(string? accountId)
    {
        lock (_lock)
        {
            return _state.OrderProjections
                .Where(item => SameText(item.AccountId, accountId))
                .Select(item => item.RawSymbol)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
        }
    }

    public PersistedSymbolSession? GetSymbolSession(string accountId, string rawSymbol)
    {
        lock (_lock)
        {
            var session = _state.SymbolSessions.FirstOrDefault(item => SameKey(item, accountId, rawSymbol));
            return session is null ? null : Copy(session);
        }
    }

    public void UpsertSymbolSession(PersistedSymbolSession session)
    {
        lock (_lock)
        {
            // The old session is removed and the copy appended, so a replaced session moves to the
            // end of the list.
            _state.SymbolSessions.RemoveAll(item => SameKey(item, session.AccountId, session.RawSymbol));
            _state.SymbolSessions.Add(Copy(session));
            Save();
        }
    }

    public IReadOnlyList<PersistedSymbolSession> GetOpenSymbolSessions()
    {
        // Open means any non-zero signed quantity, long or short.
        lock (_lock)
            return _state.SymbolSessions.Where(item => item.SignedQuantity != 0m).Select(Copy).ToList();
    }

    public bool HasOpenSessions()
    {
        lock (_lock)
            return _state.SymbolSessions.Any(item => item.SignedQuantity != 0m);
    }

    public PersistedExecutionCheckpoint? GetExecutionCheckpoint(string scopeKey)
    {
        lock (_lock)
        {
            // Scope keys are compared exactly, with case, so a changed account or symbol list
            // finds no checkpoint.
            var checkpoint = _state.ExecutionCheckpoints.FirstOrDefault(item => item.ScopeKey == scopeKey);
            return checkpoint is null ? null : Copy(checkpoint);
        }
    }

    public void UpsertExecutionCheckpoint(PersistedExecutionCheckpoint checkpoint)
    {
        lock (_lock)
        {
            _state.ExecutionCheckpoints.RemoveAll(item => item.ScopeKey == checkpoint.ScopeKey);
            _state.ExecutionCheckpoints.Add(Copy(checkpoint));
            Save();
        }
    }

    public void UpsertScreenshotIntent(PersistedScreenshotIntent intent)
    {
        lock (_lock)
        {
            // Replaces any intent with the same id, so saving an intent twice leaves one entry.
            _state.ScreenshotIntents.RemoveAll(item => item.IntentId == intent.IntentId);
            _state.ScreenshotIntents.Add(Copy(intent));
            Save();
        }
    }

    public IReadOnlyList<PersistedScreenshotIntent> GetReadyScreenshotIntents(int maxCount, long nowUtcMs)
    {
        lock (_lock)
        {
            // Due intents go out earliest due first, and ties go out in order of creation.
            return _state.ScreenshotIntents
                .Where(item => item.NextAttemptUtcMs <= nowUtcMs)
                .OrderBy(item => item.NextAttemptUtcMs)
                .ThenBy(item => item.CreatedUtcMs)
                .Take(maxCount)
                .Select(Copy)
                .ToList();
        }
    }

    public void DeleteScreenshotIntent(string intentId)
    {
        lock (_lock)
        {
            _state.ScreenshotIntents.RemoveAll(item => item.IntentId == intentId);
            Save();
        }
    }

    public void RequeueScreenshotIntent(string intentId, int attemptCount, long nextAttemptUtcMs, string error)
    {
        lock (_lock)
        {
            foreach (var item in _state.ScreenshotIntents.Where(item => item.IntentId == intentId))
            {
                item.AttemptCount = attemptCount;
                item.NextAttemptUtcMs = nextAttemptUtcMs;
                item.LastError = error;
            }

            Save();
        }
    }

    /// <summary>
    /// Drops every queued screenshot intent and every session's pending screenshot flags.
    /// </summary>
    public ScreenshotReplayResetResult ResetScreenshotReplayState()
    {
        lock (_lock)
        {
            // Counted before Clear, so the result reports how many were dropped.
            var intents = _state.ScreenshotIntents.Count;
            var sessions = 0;
            foreach (var session in _state.SymbolSessions.Where(item => item.PendingEntryScreenshot || item.PendingExitScreenshot))
            {
                session.PendingEntryScreenshot = false;
                session.PendingExitScreenshot = false;
                sessions++;
            }

            _state.ScreenshotIntents.Clear();
            // The file is rewritten only when an intent or a flag was actually dropped.
            if (intents > 0 || sessions > 0)
                Save();
            return new ScreenshotReplayResetResult(intents, sessions);
        }
    }

    public void SetContext(PersistedContext context)
    {
        lock (_lock)
        {
            // Stored as a copy, so the caller can keep changing its context object.
            _state.Context = Copy(context);
            Save();
        }
    }

    public void SetStateIdentityMetadata(string normalizedApiUrl, string normalizedAccountId, string identityKey)
    {
        lock (_lock)
        {
            _state.ApiUrl = normalizedApiUrl;
            _state.AccountId = normalizedAccountId;
            _state.IdentityKey = identityKey;
            Save();
        }
    }

    /// <summary>
    /// Queued executions and level events; screenshot intents are dropped on every open, so they
    /// are not counted.
    /// </summary>
    public int GetPendingItemCount()
    {
        lock (_lock)
            return _state.Executions.Count + _state.LevelEvents.Count;
    }

    /// <summary>
    /// Counts the executions and level events that GetPendingItemCount counts, not screenshot
    /// intents.
    /// </summary>
    public bool HasPendingItems() => GetPendingItemCount() > 0;

    /// <summary>
    /// Deletes every file of the state-v2 folder and the legacy state-v1.json; a file that cannot
    /// be deleted is counted as skipped with its error.
    /// </summary>
    public static LocalStateResetResult ResetLocalStateFiles(string dataPath)
    {
        // Works on the files alone: dataPath/Sytabex/state-v2 holds the state files and
        // state-v1.json sits beside it. Any open store keeps its in-memory state.
        var root = Path.Combine(dataPath, "Sytabex");
        var stateDirectory = Path.Combine(root, "state-v2");
        // GetFiles lists only the top-level files of the folder, and the folder itself is left in
        // place.
        var files = Directory.Exists(stateDirectory)
            ? Directory.GetFiles(stateDirectory).ToList()
            : new List<string>();
        var legacyPath = Path.Combine(root, "state-v1.json");
        if (File.Exists(legacyPath))
            files.Add(legacyPath);

        var deleted = 0;
        var errors = new List<string>();
        foreach (var file in files)
        {
            try
            {
                File.Delete(file);
                deleted++;
            }
            catch (Exception ex)
            {
                errors.Add(file + ": " + ex.Message);
            }
        }

        return new LocalStateResetResult(deleted, errors.Count, errors);
    }

    /// <summary>
    /// Every change is already on disk; after Dispose nothing is written any more, so a late
    /// call from a stopped session cannot bring back files that a reset has deleted.
    /// </summary>
    public void Dispose()
    {
        // Set under the lock, so a Save already running finishes first and none starts afterwards;
        // in-memory changes still happen but are no longer written.
        lock (_lock)
            _disposed = true;
    }

    private void Save()
    {
        // Every caller holds _lock when it calls this, and the flag is read under that same lock.
        if (_disposed)
            return;

        var tempPath = _path + ".tmp";
        // The whole document is written to the temp file first, so the main file is replaced only
        // by complete text. An IO exception reaches the caller after the in-memory change has been
        // made.
        File.WriteAllText(tempPath, JsonSerializer.Serialize(_state));
        File.Move(tempPath, _path, overwrite: true);
    }

    private static bool SameText(string? left, string? right) =>
        string.Equals(left, right, StringComparison.OrdinalIgnoreCase);

    private static bool SameKey(PersistedSymbolSession session, string accountId, string rawSymbol) =>
        SameText(session.AccountId, accountId) && SameText(session.RawSymbol, rawSymbol);

    /// <summary>
    /// A JSON round trip gives a deep copy that keeps only the properties the serializer writes and
    /// reads.
    /// </summary>
    private static T Copy<T>(T item) => JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(item))!;

    /// <summary>
    /// The root of the JSON file; the serializer sees each list and dictionary below as a property
    /// of the same name.
    /// </summary>
    private sealed class StateDocument
    {
        // Read-only, so every write stamps the current version.
        public int SchemaVersion => StateMigrations.CurrentSchemaVersion;
        public string? ApiUrl { get; set; }
        public string? AccountId { get; set; }
        public string? IdentityKey { get; set; }
        public PersistedContext? Context { get; set; }
        public List<PersistedExecution> Executions { get; set; } = new();
        /// <summary>
        /// Fingerprint to ack time in Unix milliseconds.
        /// </summary>
        public Dictionary<string, long> AckedExecutions { get; set; } = new();
        /// <summary>
        /// Fingerprint to the rejected execution's id, time and last error.
        /// </summary>
        public Dictionary<string, PersistedRejectedExecution> RejectedExecutions { get; set; } = new();
        public List<PersistedLevelEvent> LevelEvents { get; set; } = new();
        public List<PersistedOrderProjection> OrderProjections { get; set; } = new();
        public List<PersistedSymbolSession> SymbolSessions { get; set; } = new();
        public List<PersistedExecutionCheckpoint> ExecutionCheckpoints { get; set; } = new();
        public List<PersistedScreenshotIntent> ScreenshotIntents { get; set; } = new();
    }
}
