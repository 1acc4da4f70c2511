namespace Sytabex.Networking;

/// <summary>
/// Pauses syncing after repeated auth failures. One instance is shared by every drainer and
/// uploader of a session, so failures seen by one pause them all; a new session gets a new one.
/// </summary>
public sealed class CircuitBreaker
{
    private readonly int _threshold;
    private int _consecutiveAuthFailures;

    public CircuitBreaker(int threshold)
    {
        _threshold = threshold;
    }

    // Interlocked because timer tasks of several drainers report at the same time.
    public bool IsTripped => Volatile.Read(ref _consecutiveAuthFailures) >= _threshold;

    public void RecordAuthFailure() => Interlocked.Increment(ref _consecutiveAuthFailures);

    public void RecordSuccess() => Interlocked.Exchange(ref _consecutiveAuthFailures, 0);
}
