namespace Sytabex.Core;

/// <summary>
/// One consistent reading of SyncStatus, taken under its lock, for the status panel.
/// </summary>
public readonly record struct StatusSnapshot(
    StatusState State,
    int QueueDepth,
    int DroppedCount,
    int SentCount,
    int DuplicateCount,
    DateTime? LastSuccessUtc,
    string? LastErrorMessage,
    DateTime? LastErrorUtc);
