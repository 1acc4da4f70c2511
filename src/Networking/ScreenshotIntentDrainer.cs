/*
 * Works through persisted screenshot intents in small batches, capturing and uploading one
 * screenshot per intent and deleting the intent once the server accepts it. An intent with no
 * capture target is a placeholder. It is fanned out into one intent per target resolved from the
 * current upload mode and selected display keys, and the placeholder is then removed. Failures
 * requeue the intent in the state store with a higher attempt count and a later due time; only an
 * unparseable trigger is deleted outright. Auth failures also feed the shared CircuitBreaker and
 * end the current drain.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Sytabex.Persistence;
using Sytabex.Screenshots;

namespace Sytabex.Networking;

internal sealed class ScreenshotIntentDrainer
{
    private const int MaxBatchSize = 4;

    private readonly SytabexStateStore _stateStore;
    private readonly ScreenshotUploader _uploader;
    private readonly CircuitBreaker _circuitBreaker;
    private readonly IScreenCaptureService _screenCaptureService;
    private readonly Func<bool> _isEnabled;
    private readonly Func<Core.ScreenshotUploadMode> _getUploadMode;
    private readonly Func<IReadOnlyCollection<string>> _getSelectedDisplayKeys;
    private readonly Action<string>? _logWarn;

    public ScreenshotIntentDrainer(SytabexStateStore stateStore, ScreenshotUploader uploader,
        CircuitBreaker circuitBreaker, IScreenCaptureService screenCaptureService,
        Func<bool> isEnabled, Func<Core.ScreenshotUploadMode> getUploadMode,
        Func<IReadOnlyCollection<string>> getSelectedDisplayKeys,
        Action<string>? logWarn = null)
    {
        _stateStore = stateStore;
        _uploader = uploader;
        _circuitBreaker = circuitBreaker;
        _screenCaptureService = screenCaptureService;
        _isEnabled = isEnabled;
        _getUploadMode = getUploadMode;
        _getSelectedDisplayKeys = getSelectedDisplayKeys;
        _logWarn = logWarn;
    }

    public async Task DrainAsync(CancellationToken ct)
    {
        // Don't drain while disabled or paused — intents stay queued for next time.
        if (!_screenCaptureService.IsAvailable || _circuitBreaker.IsTripped || !_isEnabled()) return;

        // One timestamp is used for the whole batch query; intents due after this moment wait for
        // a later call.
        var nowMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var batch = _stateStore.GetReadyScreenshotIntents(MaxBatchSize, nowMs);
        foreach (var intent in batch)
        {
            // Cancellation is checked between intents, so intents not yet reached stay queued
            // unchanged.
            ct.ThrowIfCancellationRequested();

            if (!Enum.TryParse<ScreenshotTrigger>(intent.Trigger, ignoreCase: true, out var trigger))
            {
                // An unrecognised trigger can never be uploaded, so the intent is deleted rather
                // than retried.
                _stateStore.DeleteScreenshotIntent(intent.IntentId);
                continue;
            }

            if (string.IsNullOrWhiteSpace(intent.CaptureTarget))
            {
                // The placeholder is deleted only after every expanded intent has been written. If
                // no targets resolve, it is kept and retried with backoff.
                if (ExpandIntent(intent, trigger))
                {
                    _stateStore.DeleteScreenshotIntent(intent.IntentId);
                }
                else
                {
                    RequeueWithBackoff(intent, "No screenshot targets available");
                    _logWarn?.Invoke($"Screenshot target discovery deferred for {intent.IntentId}");
                }
                continue;
            }

            var target = _screenCaptureService.ResolveTarget(intent.CaptureTarget);
            if (target is null)
            {
                RequeueWithBackoff(intent, "Screenshot target unavailable: " + intent.CaptureTarget);
                continue;
            }

            byte[]? pngBytes;
            try
            {
                pngBytes = await _screenCaptureService.CaptureAsync(target, ct);
            }
            catch (OperationCanceledException)
            {
                // Cancellation propagates to the caller; any other capture error below requeues
                // the intent instead.
                throw;
            }
            catch (Exception ex)
            {
                RequeueWithBackoff(intent, ex.Message);
                _logWarn?.Invoke($"Screenshot capture deferred for {intent.IntentId}: {ex.Message}");
                continue;
            }

            if (pngBytes is null || pngBytes.Length == 0)
            {
                RequeueWithBackoff(intent, "Screenshot capture failed");
                continue;
            }

            var result = await _uploader.UploadAsync(
                pngBytes, intent.TradeId, trigger, target.FilenameSuffix, ct);

            switch (result)
            {
                case SendResult.Created:
                case SendResult.Duplicate:
                    _stateStore.DeleteScreenshotIntent(intent.IntentId);
                    break;

                case SendResult.Unauthorized:
                case SendResult.Forbidden:
                    // Auth failures use a fixed 30-second delay instead of the backoff table. The
                    // return stops the batch, so no further intents are uploaded in this call
                    // after an auth rejection.
                    _stateStore.RequeueScreenshotIntent(
                        intent.IntentId,
                        intent.AttemptCount + 1,
                        DateTimeOffset.UtcNow.Add(TimeSpan.FromSeconds(30)).ToUnixTimeMilliseconds(),
                        result.ToString());
                    _circuitBreaker.RecordAuthFailure();
                    return;

                default:
                    RequeueWithBackoff(intent, result.ToString());
                    _logWarn?.Invoke($"Screenshot upload deferred for {intent.IntentId}: {result}");
                    break;
            }
        }
    }

    private bool ExpandIntent(PersistedScreenshotIntent intent, ScreenshotTrigger trigger)
    {
        var currentMode = _getUploadMode();
        var selectedKeys = _getSelectedDisplayKeys();
        var targets = _screenCaptureService.ResolveTargets(currentMode, selectedKeys);
        if (targets.Count == 0)
            return false;

        foreach (var target in targets)
        {
            // Each new intent copies due time, attempt count and last error from the placeholder,
            // so expansion does not reset its retry schedule. Its id comes from BuildIntentId, so
            // the same trade, trigger and target always yield the same id.
            _stateStore.UpsertScreenshotIntent(new PersistedScreenshotIntent
            {
                IntentId = BuildIntentId(intent.TradeId, trigger, target.Key),
                TradeId = intent.TradeId,
                RawSymbol = intent.RawSymbol,
                Trigger = trigger.ToString(),
                CaptureTarget = target.Key,
                CreatedUtcMs = intent.CreatedUtcMs,
                NextAttemptUtcMs = intent.NextAttemptUtcMs,
                AttemptCount = intent.AttemptCount,
                LastError = intent.LastError
            });
        }

        return true;
    }

    private void RequeueWithBackoff(PersistedScreenshotIntent intent, string error)
    {
        // The delay is looked up with the count before it is incremented. An intent at count 0 is
        // retried after 5 seconds and stored with count 1, the next failure waits 15 seconds, and
        // later ones climb to the 5-minute cap.
        _stateStore.RequeueScreenshotIntent(
            intent.IntentId,
            intent.AttemptCount + 1,
            DateTimeOffset.UtcNow.Add(RetryWorker.GetBackoff(intent.AttemptCount)).ToUnixTimeMilliseconds(),
            error);
    }

    /// <summary>
    /// Example: trade id "abc" and capture target "d1" give "abc:&lt;trigger&gt;:d1", with the
    /// trigger written as its enum name.
    /// </summary>
    internal static string BuildIntentId(string tradeId, ScreenshotTrigger trigger, string captureTarget)
        => $"{tradeId}:{trigger}:{captureTarget}";
}
