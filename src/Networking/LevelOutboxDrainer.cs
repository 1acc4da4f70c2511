/*
 * Sends queued level events to the API in batches, but only when the breaker is not tripped and
 * the execution outbox reports nothing pending. DrainAsync decodes the ready rows and deletes any
 * that fail to decode. When the target account is automatic it sends one payload per stored
 * account id; otherwise it sends a single payload addressed to the configured target. HandleResult
 * applies one outcome to every event in a request. It deletes on success or permanent rejection
 * and otherwise requeues with backoff or a fixed delay, dropping events past a per-reason age
 * limit when the server cannot yet match them to a trade.
 */
using Sytabex.Core;
using Sytabex.Persistence;

namespace Sytabex.Networking;

/// <summary>
/// Drains the level event outbox. Level events are only attempted after the
/// execution outbox has been fully drained, so the server can never receive a
/// level event before the matching execution sync.
/// </summary>
internal sealed class LevelOutboxDrainer
{
    private const int MaxBatchSize = 32;
    private static readonly TimeSpan AuthRetryDelay = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Age limit, measured from each event's observed time, for events the server could not match
    /// to an open trade.
    /// </summary>
    private static readonly TimeSpan NoOpenTradeTtl = TimeSpan.FromMinutes(15);
    /// <summary>
    /// A longer age limit applies when the server reports the trade as ambiguous.
    /// </summary>
    private static readonly TimeSpan AmbiguousTradeTtl = TimeSpan.FromHours(1);

    private readonly SytabexStateStore _stateStore;
    private readonly SytabexApiClient _apiClient;
    private readonly CircuitBreaker _circuitBreaker;
    private readonly SyncStatus _status;
    /// <summary>
    /// Read on every drain, so a change to the target account takes effect on the next pass.
    /// </summary>
    private readonly Func<string> _getTargetAccountId;
    /// <summary>
    /// Checked before any level work; true skips the whole pass.
    /// </summary>
    private readonly Func<bool> _hasPendingExecutions;
    private readonly Action<string>? _logWarn;

    public LevelOutboxDrainer(
        SytabexStateStore stateStore,
        SytabexApiClient apiClient,
        CircuitBreaker circuitBreaker,
        SyncStatus status,
        Func<string> getTargetAccountId,
        Func<bool> hasPendingExecutions,
        Action<string>? logWarn = null)
    {
        _stateStore = stateStore;
        _apiClient = apiClient;
        _circuitBreaker = circuitBreaker;
        _status = status;
        _getTargetAccountId = getTargetAccountId;
        _hasPendingExecutions = hasPendingExecutions;
        _logWarn = logWarn;
    }

    public async Task DrainAsync(CancellationToken ct)
    {
        if (_circuitBreaker.IsTripped || _hasPendingExecutions())
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ready = _stateStore.GetReadyLevelEvents(MaxBatchSize, now);
        // An empty batch returns before the queue depth update.
        if (ready.Count == 0)
            return;

        // The outbox may still hold undecodable rows; drop them so they can
        // never poison the batch every cycle.
        var decoded = ready
            .Select(item => new { Persisted = item, Event = LevelPayloadFactory.DeserializeEvent(item.EventJson) })
            .ToList();
        // Undecodable rows are deleted outright, with no retry and no log entry.
        var badEventIds = decoded.Where(item => item.Event == null).Select(item => item.Persisted.EventId).ToList();
        if (badEventIds.Count > 0)
            _stateStore.DeleteLevelEvents(badEventIds);
        var batch = decoded.Where(item => item.Event != null).ToList();
        // If every row failed to decode, the pass ends right after the delete.
        if (batch.Count == 0)
            return;

        var targetAccountId = _getTargetAccountId();
        if (AccountRouting.IsAuto(targetAccountId))
        {
            // Grouping ignores case, so ids such as "Acc1" and "ACC1" go into one request under
            // the first spelling seen. Each group is a separate request whose result is handled on
            // its own.
            foreach (var group in batch.GroupBy(item => item.Persisted.AccountId, StringComparer.OrdinalIgnoreCase))
            {
                var groupBatch = group.Select(item => item.Persisted).ToList();
                var groupEvents = group.Select(item => item.Event!).ToList();
                // The final argument differs between the two paths: true here, where the account
                // comes from each stored row, and false below for the configured target.
                var payload = LevelPayloadFactory.BuildJson(groupEvents, group.Key, "atas", true);

                var (result, errorMessage) = await _apiClient.SendLevelsAsync(payload, ct);
                HandleResult(groupBatch, result, errorMessage);
            }
        }
        else
        {
            var batchEvents = batch.Select(item => item.Event!).ToList();
            var levelPayload = LevelPayloadFactory.BuildJson(
                batchEvents,
                targetAccountId,
                "atas",
                false);

            var persistedBatch = batch.Select(item => item.Persisted).ToList();
            var (sendResult, sendError) = await _apiClient.SendLevelsAsync(levelPayload, ct);
            HandleResult(persistedBatch, sendResult, sendError);
        }

        // Queue depth is refreshed only when at least one request was sent.
        _status.UpdateQueueDepth(_stateStore.GetPendingItemCount());
    }

    private void HandleResult(IReadOnlyList<PersistedLevelEvent> batch, SendResult result, string? errorMessage)
    {
        var eventIds = batch.Select(item => item.EventId).ToList();
        // Backoff is based on the highest attempt count in the batch; with counts 1, 4 and 2 the
        // delay is GetBackoff(4).
        var retryAt = (DateTimeOffset.UtcNow + RetryWorker.GetBackoff(batch.Max(item => item.AttemptCount)))
            .ToUnixTimeMilliseconds();

        switch (result)
        {
            case SendResult.Created:
                _stateStore.DeleteLevelEvents(eventIds);
                _status.RecordSuccess();
                _circuitBreaker.RecordSuccess();
                break;

            case SendResult.Unchanged:
                _stateStore.DeleteLevelEvents(eventIds);
                _status.RecordDuplicate();
                _circuitBreaker.RecordSuccess();
                break;

            case SendResult.NoOpenTrade:
                // Events older than the TTL are dropped; the rest keep waiting
                // for the execution sync.
                var noOpenTradeExpiredIds = batch
                    .Where(item => DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(item.ObservedAtUtcMs) >= NoOpenTradeTtl)
                    .Select(item => item.EventId)
                    .ToList();
                if (noOpenTradeExpiredIds.Count > 0)
                {
                    _stateStore.DeleteLevelEvents(noOpenTradeExpiredIds);
                    _logWarn?.Invoke($"Dropping deferred level events after NoOpenTrade TTL: {string.Join(", ", noOpenTradeExpiredIds)}");
                }

                // With the 15 minute limit, an event observed 20 minutes ago is deleted while one
                // observed 5 minutes ago is kept. For ids a, b and c with only a expired, b and c
                // are requeued.
                var noOpenTradeRetryIds = eventIds.Except(noOpenTradeExpiredIds, StringComparer.Ordinal).ToList();
                // Deferred events are requeued with their attempt count reset to 1, so later
                // backoff starts again from that count.
                if (noOpenTradeRetryIds.Count > 0)
                    _stateStore.RequeueLevelEvents(noOpenTradeRetryIds, 1, retryAt, errorMessage ?? "Waiting for execution sync");
                break;

            case SendResult.AmbiguousTrade:
                // Same split as NoOpenTrade but with the one hour limit; expiry is checked per
                // event, so one response can both delete and requeue.
                var ambiguousExpiredIds = batch
                    .Where(item => DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeMilliseconds(item.ObservedAtUtcMs) >= AmbiguousTradeTtl)
                    .Select(item => item.EventId)
                    .ToList();
                if (ambiguousExpiredIds.Count > 0)
                {
                    _stateStore.DeleteLevelEvents(ambiguousExpiredIds);
                    _logWarn?.Invoke($"Dropping ambiguous level events after TTL: {string.Join(", ", ambiguousExpiredIds)}");
                }

                var ambiguousRetryIds = eventIds.Except(ambiguousExpiredIds, StringComparer.Ordinal).ToList();
                if (ambiguousRetryIds.Count > 0)
                    _stateStore.RequeueLevelEvents(ambiguousRetryIds, 1, retryAt, errorMessage ?? "Ambiguous trade");
                break;

            case SendResult.Unauthorized:
            case SendResult.Forbidden:
                // Auth failures requeue the whole batch after a flat 30 seconds, also with attempt
                // count 1.
                _stateStore.RequeueLevelEvents(eventIds, 1,
                    (DateTimeOffset.UtcNow + AuthRetryDelay).ToUnixTimeMilliseconds(), errorMessage);
                _circuitBreaker.RecordAuthFailure();
                _status.TransitionTo(StatusState.AuthError, errorMessage);
                break;

            case SendResult.InvalidRequest:
            case SendResult.Unprocessable:
                // A permanent rejection deletes every event that was in the request.
                _stateStore.DeleteLevelEvents(eventIds);
                _status.RecordError(errorMessage ?? result.ToString());
                _logWarn?.Invoke($"Dropping non-retryable level batch: {errorMessage}");
                break;

            case SendResult.RateLimited:
            case SendResult.ServerError:
            case SendResult.NetworkError:
                // Transient failures requeue every event with the batch's highest attempt count
                // plus one, so counts 1, 4 and 2 all become 5.
                _stateStore.RequeueLevelEvents(eventIds, batch.Max(item => item.AttemptCount) + 1, retryAt, errorMessage ?? result.ToString());
                _status.RecordError(errorMessage ?? result.ToString());
                if (_status.State == StatusState.Connected)
                    _status.TransitionTo(StatusState.NetworkError, errorMessage);
                break;

            default:
                // Unknown results are handled like transient failures, including the move from
                // Connected to NetworkError.
                _stateStore.RequeueLevelEvents(eventIds, batch.Max(item => item.AttemptCount) + 1, retryAt, errorMessage ?? result.ToString());
                _status.RecordError(errorMessage ?? result.ToString());
                if (_status.State == StatusState.Connected)
                    _status.TransitionTo(StatusState.NetworkError, errorMessage);
                break;
        }
    }
}
