/*
 * Four modes by which executions are ingested, live or recovered.
 */
namespace Sytabex.Core
{
    internal enum ExecutionIngestionMode
    {
        Live,
        RealtimeSnapshot,
        HistoryRecovery,
        PeriodicReconcile
    }
}
