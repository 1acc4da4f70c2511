/*
 * Sends queued executions to the API one at a time and turns each SendResult into queue,
 * circuit-breaker and status updates. Tick can be called as often as wanted. It starts
 * TickCoreAsync on the thread pool only when no earlier run is still active. That run takes one
 * ready item, posts its JSON through SytabexApiClient, passes any accepted trade id to the
 * optional callback and hands the result to HandleResult. ScreenshotIntentDrainer also calls
 * GetBackoff, so both retry paths share one delay table.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Sytabex.Core;
using Utils.Common.Logging;

namespace Sytabex.Networking;

/// <summary>
/// Sends one queued execution per tick and routes the outcome: retryable failures go back on the
/// queue with a later due time, auth failures feed the circuit breaker and go back on the queue too,
/// and 400/422 outcomes are logged and not re-enqueued.
/// </summary>
public sealed class RetryWorker
{
    /// <summary>
    /// Indexed by attempt count and clamped to the last entry. HandleResult increments AttemptCount
    /// before the lookup, so an execution's retries wait 15 s, then 60 s, then 5 min for every
    /// later one. The 5 s entry is reached only for a count of 0.
    /// </summary>
    private static readonly TimeSpan[] BackoffSchedule =
    {
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(15),
        TimeSpan.FromSeconds(60),
        TimeSpan.FromMinutes(5),
    };

    private readonly BoundedRetryQueue _queue;
    private readonly SytabexApiClient _client;
    private readonly CircuitBreaker _circuitBreaker;
    private readonly SyncStatus _status;
    private readonly Action<string, string>? _onExecutionAccepted;
    private int _isProcessing;

    public RetryWorker(BoundedRetryQueue queue, SytabexApiClient client,
        CircuitBreaker circuitBreaker, SyncStatus status,
        Action<string, string>? onExecutionAccepted = null)
    {
        _queue = queue;
        _client = client;
        _circuitBreaker = circuitBreaker;
        _status = status;
        _onExecutionAccepted = onExecutionAccepted;
    }

    public void Tick()
    {
        // Claims the flag atomically. A Tick arriving while a run is active returns at once, so
        // sends never overlap and skipped ticks are not queued.
        if (Interlocked.CompareExchange(ref _isProcessing, 1, 0) != 0) return;

        _ = Task.Run(async () =>
        {
            try
            {
                await TickCoreAsync();
            }
            finally
            {
                // Released in finally so a run that throws does not block every later Tick.
                Interlocked.Exchange(ref _isProcessing, 0);
            }
        });
    }

    private async Task TickCoreAsync()
    {
        // While the breaker is tripped, items stay queued instead of using up attempts.
        if (_circuitBreaker.IsTripped) return;

        var item = _queue.FindReady();
        if (item is null) return;

        var response = await _client.SendExecutionAsync(item.PayloadJson);

        // Fires only when the reply is accepted and names a non-blank primary trade id.
        if (response.Result is SendResult.Created or SendResult.Duplicate &&
            !string.IsNullOrWhiteSpace(response.PrimaryTradeId))
        {
            _onExecutionAccepted?.Invoke(item.PayloadJson, response.PrimaryTradeId!);
        }

        HandleResult(response.Result, response.ErrorMessage, item);
        // Read after HandleResult so a re-enqueued item is counted.
        _status.UpdateQueueDepth(_queue.Count);
    }

    public static TimeSpan GetBackoff(int attemptCount)
        => BackoffSchedule[Math.Min(attemptCount, BackoffSchedule.Length - 1)];

    private void HandleResult(SendResult result, string? errorMessage, PendingExecution item)
    {
        switch (result)
        {
            case SendResult.Created:
                _status.RecordSuccess();
                _circuitBreaker.RecordSuccess();
                break;

            case SendResult.Duplicate:
                _status.RecordDuplicate();
                _circuitBreaker.RecordSuccess();
                break;

            // Auth failures are retried like transient ones but also count toward the breaker.
            // Once it trips, later runs stop at the IsTripped check in TickCoreAsync.
            case SendResult.Unauthorized:
            case SendResult.Forbidden:
                item.AttemptCount++;
                item.NextAttemptUtc = DateTime.UtcNow + GetBackoff(item.AttemptCount);
                _queue.Enqueue(item);
                _circuitBreaker.RecordAuthFailure();
                _status.TransitionTo(StatusState.AuthError, errorMessage);
                if (_circuitBreaker.IsTripped)
                    LoggerHelper.LogWarn(this, "Retry auth error, sync paused: {0}", errorMessage!);
                break;

            case SendResult.InvalidRequest:
            case SendResult.Unprocessable:
                _status.RecordError(errorMessage ?? result.ToString());
                LoggerHelper.LogWarn(this, "Retry non-retryable error for {0}: {1}",
                    item.ExecutionId, errorMessage!);
                break;

            case SendResult.RateLimited:
            case SendResult.ServerError:
            case SendResult.NetworkError:
                item.AttemptCount++;
                item.NextAttemptUtc = DateTime.UtcNow + GetBackoff(item.AttemptCount);
                _queue.Enqueue(item);
                _status.RecordError(errorMessage ?? result.ToString());
                break;
        }
    }
}
