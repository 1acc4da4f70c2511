namespace Sytabex.Core;

/// <summary>
/// One serialized level batch awaiting delivery to the sync API.
/// </summary>
public sealed class PendingLevelBatch
{
    public required string PayloadJson { get; init; }
    public required string BatchId { get; init; }
    public int AttemptCount { get; set; }
    public DateTime NextAttemptUtc { get; set; }
    public DateTime EnqueuedUtc { get; init; }
}

/// <summary>
/// Bounded FIFO queue for level batches that failed delivery. When capacity is
/// reached, new batches are rejected whole and retained batches are never evicted.
/// </summary>
public sealed class BoundedLevelRetryQueue
{
    private readonly LinkedList<PendingLevelBatch> _list = new();
    private readonly object _lock = new();
    private readonly int _capacity;
    private int _droppedCount;

    public BoundedLevelRetryQueue(int capacity = 200)
    {
        _capacity = capacity;
    }

    public int Count
    {
        get
        {
            lock (_lock) return _list.Count;
        }
    }

    public int DroppedCount => Volatile.Read(ref _droppedCount);

    /// <summary>
    /// Adds a batch without evicting any already-retained batch.
    /// Returns false when the queue is already at capacity.
    /// </summary>
    public bool Enqueue(PendingLevelBatch item)
    {
        lock (_lock)
        {
            // With capacity 200 and 200 batches held, the 201st is refused and counted, and the
            // retained 200 stay untouched.
            if (_list.Count >= _capacity)
            {
                // Refusals share the same counter name as evictions in the execution queue, but
                // here each one counts a batch that was never queued.
                Interlocked.Increment(ref _droppedCount);
                return false;
            }

            _list.AddLast(item);
            return true;
        }
    }

    /// <summary>
    /// Removes and returns the first batch whose scheduled retry time has passed.
    /// Batches that are not yet due are left in place so the queue stays FIFO.
    /// </summary>
    public PendingLevelBatch? FindReady()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var node = _list.First;
            while (node is not null)
            {
                // Batches not yet due are skipped rather than blocking, so one batch with a long
                // backoff does not hold up later due ones.
                if (node.Value.NextAttemptUtc <= now)
                {
                    var item = node.Value;
                    _list.Remove(node);
                    return item;
                }

                node = node.Next;
            }

            return null;
        }
    }
}
