/*
 * Keeps a signed net position per account and raw symbol in the state store and turns position
 * changes into persisted screenshot intents. ApplyObservedExecution updates the quantity and sets
 * pending entry or exit flags when a position opens from flat or returns to flat.
 * ApplyAcceptedExecution runs afterwards for the same session. It records the accepted trade id
 * and converts the reversal data, or the pending flags, into intents keyed by trade id and
 * trigger.
 */
using Sytabex.Networking;
using Sytabex.Persistence;
using Sytabex.Screenshots;

namespace Sytabex.Core;

internal sealed class SymbolSessionLedger
{
    private readonly SytabexStateStore _stateStore;

    public SymbolSessionLedger(SytabexStateStore stateStore) =>
        _stateStore = stateStore;

    public SymbolSessionTransition ApplyObservedExecution(
        string accountId,
        string rawSymbol,
        string side,
        decimal quantity,
        long executedAtUtcMs,
        bool allowPostAcceptSideEffects)
    {
        // A symbol with no stored session starts flat at zero.
        var session = _stateStore.GetSymbolSession(accountId, rawSymbol) ?? new PersistedSymbolSession
        {
            AccountId = accountId,
            RawSymbol = rawSymbol,
            SignedQuantity = 0m
        };

        var oldValue = session.SignedQuantity;
        // Any side other than "buy" counts as a sell. For example, holding 2 and selling 2 gives
        // 0, which is closedToFlat. Holding 2 and selling 3 gives -1, which sets neither flag.
        var delta = string.Equals(side, "buy", StringComparison.OrdinalIgnoreCase) ? quantity : -quantity;
        var newValue = oldValue + delta;
        var openedNew = oldValue == 0m && newValue != 0m;
        var closedToFlat = oldValue != 0m && newValue == 0m;

        session.SignedQuantity = newValue;
        session.LastSeenExecutionUtcMs = executedAtUtcMs;
        // Flags are only ever set here; ApplyAcceptedExecution clears them once an intent is
        // written.
        if (allowPostAcceptSideEffects && openedNew)
        {
            session.PendingEntryScreenshot = true;
        }

        if (allowPostAcceptSideEffects && closedToFlat)
        {
            session.PendingExitScreenshot = true;
        }

        _stateStore.UpsertSymbolSession(session);
        return new SymbolSessionTransition(session, openedNew, closedToFlat);
    }

    public void ApplyAcceptedExecution(
        string accountId,
        string rawSymbol,
        ExecutionAcceptedResponse outcome,
        long observedAtUtcMs)
    {
        // Without a session from an earlier observed execution, nothing is recorded.
        var session = _stateStore.GetSymbolSession(accountId, rawSymbol);
        if (session is null)
        {
            return;
        }

        session.LastTradeId = outcome.PrimaryTradeId;
        // An existing timestamp is kept; the observed time fills it only when it is missing.
        if (session.LastSeenExecutionUtcMs is null)
        {
            session.LastSeenExecutionUtcMs = observedAtUtcMs;
        }

        // Saves the trade id and timestamp before any intents are written; the flag changes below
        // are saved by the second upsert.
        _stateStore.UpsertSymbolSession(session);

        // A reversal with both ids writes an exit intent for the closed trade and an entry intent
        // for the opened one, then clears both flags regardless of their prior state.
        if (outcome.IsReversal &&
            !string.IsNullOrWhiteSpace(outcome.ClosedTradeId) &&
            !string.IsNullOrWhiteSpace(outcome.OpenedTradeId))
        {
            UpsertScreenshotIntent(outcome.ClosedTradeId!, rawSymbol, ScreenshotTrigger.Exit, observedAtUtcMs);
            UpsertScreenshotIntent(outcome.OpenedTradeId!, rawSymbol, ScreenshotTrigger.Entry, observedAtUtcMs);
            session.PendingEntryScreenshot = false;
            session.PendingExitScreenshot = false;
        }
        else
        {
            // Entry and exit can both attach to the same PrimaryTradeId because their intent ids
            // differ by trigger. If PrimaryTradeId is blank, the flags stay pending.
            if (session.PendingEntryScreenshot &&
                !string.IsNullOrWhiteSpace(outcome.PrimaryTradeId))
            {
                UpsertScreenshotIntent(outcome.PrimaryTradeId!, rawSymbol, ScreenshotTrigger.Entry, observedAtUtcMs);
                session.PendingEntryScreenshot = false;
            }

            if (session.PendingExitScreenshot &&
                !string.IsNullOrWhiteSpace(outcome.PrimaryTradeId))
            {
                UpsertScreenshotIntent(outcome.PrimaryTradeId!, rawSymbol, ScreenshotTrigger.Exit, observedAtUtcMs);
                session.PendingExitScreenshot = false;
            }
        }

        _stateStore.UpsertSymbolSession(session);
    }

    private void UpsertScreenshotIntent(
        string tradeId,
        string rawSymbol,
        ScreenshotTrigger trigger,
        long observedAtUtcMs)
    {
        // The first attempt time equals the creation time.
        _stateStore.UpsertScreenshotIntent(new PersistedScreenshotIntent
        {
            IntentId = BuildScreenshotIntentId(tradeId, trigger),
            TradeId = tradeId,
            RawSymbol = rawSymbol,
            Trigger = trigger.ToString(),
            CreatedUtcMs = observedAtUtcMs,
            NextAttemptUtcMs = observedAtUtcMs
        });
    }

    /// <summary>
    /// Gives an id such as "T42:Entry", so the same trade and trigger always produce the same
    /// IntentId.
    /// </summary>
    private static string BuildScreenshotIntentId(string tradeId, ScreenshotTrigger trigger) =>
        $"{tradeId}:{trigger}";
}
