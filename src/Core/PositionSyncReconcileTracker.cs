namespace Sytabex.Core;

/// <summary>
/// Decides when a position state change should request a broker reconciliation.
/// A hint whose state matches the last one seen for the same key is skipped.
/// </summary>
internal sealed class PositionSyncReconcileTracker
{
    private readonly object _lock = new();
    private readonly Dictionary<string, PositionSyncHint> _lastHints =
        new(StringComparer.OrdinalIgnoreCase);

    public bool ShouldRequestReconcile(PositionSyncHint hint)
    {
        lock (_lock)
        {
            // Keys compare without regard to case, so hints whose keys differ only in case share
            // one entry.
            if (_lastHints.TryGetValue(hint.StateKey, out var previous) &&
                hint.HasSameState(previous))
                return false;

            // Stored only on a change, so the next hint is compared against the last requested
            // state.
            _lastHints[hint.StateKey] = hint;
            return true;
        }
    }

    public void Clear()
    {
        // After Clear the next hint for any key requests a reconcile again.
        lock (_lock) _lastHints.Clear();
    }
}
