/*
 * Value-type record pairing counts of removed executions and reset open sessions.
 */
namespace Sytabex.Persistence;

internal readonly record struct StaleRealtimeExecutionCleanupResult(
    int RemovedExecutionCount,
    int ResetOpenSessionCount);
