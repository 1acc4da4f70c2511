/*
 * Sends queued executions to the API one at a time and records each outcome in the state store,
 * the circuit breaker and the sync status. DrainAsync fetches one batch of ready rows, sends each
 * payload and passes the response to HandleResult. HandleResult's return value decides whether the
 * loop goes on: auth, rate-limit, server, network and unknown results end the pass, so the
 * remaining rows wait for a later call. After the loop the pending count is read back, so the
 * status shows the work still queued.
 */
using Sytabex.Core;
using Sytabex.Persistence;

namespace Sytabex.Networking;

/// <summary>
/// Drains the execution outbox to the API. Executions are sent first and are
/// strictly ordered so that level events can never be routed before their
/// corresponding execution has been recorded server-side.
/// </summary>
internal sealed class ExecutionOutboxDrainer
{
    /// <summary>
    /// Upper bound on rows pulled per DrainAsync call; rows beyond it wait for a later call.
    /// </summary>
    private const int MaxBatchSize = 32;
    /// <summary>
    /// Fixed delay for auth failures, used instead of the attempt-based backoff.
    /// </summary>
    private static readonly TimeSpan AuthRetryDelay = TimeSpan.FromSeconds(30);

    private readonly SytabexStateStore _stateStore;
    private readonly SytabexApiClient _apiClient;
    private readonly CircuitBreaker _circuitBreaker;
    private readonly SyncStatus _status;
    /// <summary>
    /// Optional hook run only for accepted responses that carry a non-blank primary trade id.
    /// </summary>
    private readonly Action<PersistedExecution, ExecutionAcceptedResponse>? _onAccepted;
    private readonly Action<string>? _logWarn;

    public ExecutionOutboxDrainer(
        SytabexStateStore stateStore,
        SytabexApiClient apiClient,
        CircuitBreaker circuitBreaker,
        SyncStatus status,
        Action<PersistedExecution, ExecutionAcceptedResponse>? onAccepted = null,
        Action<string>? logWarn = null)
    {
        _stateStore = stateStore;
        _apiClient = apiClient;
        _circuitBreaker = circuitBreaker;
        _status = status;
        _onAccepted = onAccepted;
        _logWarn = logWarn;
    }

    public async Task DrainAsync(CancellationToken ct)
    {
        // A tripped breaker skips the whole pass, including the queue depth update at the end.
        if (_circuitBreaker.IsTripped)
            return;

        // The store is queried once with a single timestamp, so the batch is fixed before any
        // send.
        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var ready = _stateStore.GetReadyExecutions(MaxBatchSize, now);
        foreach (var item in ready)
        {
            ct.ThrowIfCancellationRequested();

            var response = await _apiClient.SendExecutionAsync(item.PayloadJson, ct);
            // HandleResult runs before the callback, so an accepted row is already marked acked
            // when _onAccepted sees it. A false return ends the pass before the callback is
            // reached.
            var shouldContinue = HandleResult(item, response.Result, response.ErrorMessage);
            if (!shouldContinue)
                break;

            if (response.IsAccepted && !string.IsNullOrWhiteSpace(response.PrimaryTradeId))
                _onAccepted?.Invoke(item, response);
        }

        _status.UpdateQueueDepth(_stateStore.GetPendingItemCount());
    }

    private bool HandleResult(PersistedExecution item, SendResult result, string? errorMessage)
    {
        // Computed up front for every result but only used by the retryable branches; it uses the
        // attempt count from before this send.
        var retryAt = (DateTimeOffset.UtcNow + RetryWorker.GetBackoff(item.AttemptCount)).ToUnixTimeMilliseconds();

        switch (result)
        {
            case SendResult.Created:
                _stateStore.MarkExecutionAcked(item.ExecutionId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _status.RecordSuccess();
                _circuitBreaker.RecordSuccess();
                return true;

            case SendResult.Duplicate:
                _stateStore.MarkExecutionAcked(item.ExecutionId, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
                _status.RecordDuplicate();
                _circuitBreaker.RecordSuccess();
                return true;

            case SendResult.Unauthorized:
            case SendResult.Forbidden:
                // Auth failures retry after a flat 30 seconds and return false, so no further rows
                // are sent in this pass.
                _stateStore.RequeueExecution(item.ExecutionId, item.AttemptCount + 1,
                    (DateTimeOffset.UtcNow + AuthRetryDelay).ToUnixTimeMilliseconds(), errorMessage);
                _circuitBreaker.RecordAuthFailure();
                _status.TransitionTo(StatusState.AuthError, errorMessage);
                return false;

            case SendResult.InvalidRequest:
            case SendResult.Unprocessable:
                // Non-retryable rows are marked rejected rather than requeued, and true is
                // returned so the next row is still sent; the breaker is not touched.
                _stateStore.MarkExecutionRejected(item.ExecutionId,
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), errorMessage);
                _status.RecordError(errorMessage ?? result.ToString());
                _logWarn?.Invoke($"Dropping non-retryable execution {item.ExecutionId}: {errorMessage}");
                return true;

            case SendResult.RateLimited:
            case SendResult.ServerError:
            case SendResult.NetworkError:
                _stateStore.RequeueExecution(item.ExecutionId, item.AttemptCount + 1, retryAt, errorMessage);
                _status.RecordError(errorMessage ?? result.ToString());
                // Only a Connected status moves to NetworkError, so an existing AuthError state is
                // not replaced by a later network failure.
                if (_status.State == StatusState.Connected)
                    _status.TransitionTo(StatusState.NetworkError, errorMessage);
                return false;

            default:
                // Unrecognised results are requeued with backoff like transient failures but leave
                // the status state unchanged.
                _stateStore.RequeueExecution(item.ExecutionId, item.AttemptCount + 1, retryAt, errorMessage);
                _status.RecordError(errorMessage ?? result.ToString());
                return false;
        }
    }
}
