/*
 * Value-type record pairing counts of cleared screenshot intents and cleared pending sessions.
 */
namespace Sytabex.Persistence;

internal readonly record struct ScreenshotReplayResetResult(
    int ClearedScreenshotIntentCount,
    int ClearedPendingSessionCount);
