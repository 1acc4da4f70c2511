namespace Sytabex.Core;

/// <summary>
/// One serialized execution awaiting delivery to the sync API.
/// </summary>
public sealed class PendingExecution
{
    public required string PayloadJson { get; init; }
    public required string ExecutionId { get; init; }
    public int AttemptCount { get; set; }
    public DateTime NextAttemptUtc { get; set; }
    public DateTime EnqueuedUtc { get; init; }
}

/// <summary>
/// Bounded FIFO queue for executions that failed delivery. Oldest items are dropped
/// (FIFO loss) when capacity is exceeded so memory remains strictly bounded.
/// </summary>
public sealed class BoundedRetryQueue
{
    private readonly LinkedList<PendingExecution> _list = new();
    private readonly object _lock = new();
    private readonly int _capacity;
    private int _droppedCount;

    public BoundedRetryQueue(int capacity = 200)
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

    public void Enqueue(PendingExecution item)
    {
        lock (_lock)
        {
            // A loop rather than a single check, so a capacity of zero or less still drops every
            // older item before the add.
            while (_list.Count >= _capacity)
            {
                _list.RemoveFirst();
                // Counted even though the lock is held, because DroppedCount reads it without
                // taking the lock.
                Interlocked.Increment(ref _droppedCount);
            }

            // The newest item is always kept, so an Enqueue never fails and only older items are
            // lost.
            _list.AddLast(item);
        }
    }

    /// <summary>
    /// On false the out value is null despite the non-nullable type; callers must check the result
    /// first.
    /// </summary>
    public bool TryDequeue(out PendingExecution item)
    {
        lock (_lock)
        {
            if (_list.Count == 0)
            {
                item = null!;
                return false;
            }

            item = _list.First!.Value;
            _list.RemoveFirst();
            return true;
        }
    }

    /// <summary>
    /// Removes and returns the first item whose scheduled retry time has passed.
    /// Items that are not yet due are left in place so the queue stays FIFO.
    /// </summary>
    public PendingExecution? FindReady()
    {
        lock (_lock)
        {
            var now = DateTime.UtcNow;
            var node = _list.First;
            while (node is not null)
            {
                // The first due item in insertion order wins, even if a later item has an earlier
                // retry time.
                if (node.Value.NextAttemptUtc <= now)
                {
                    var item = node.Value;
                    // Removing mid-list is constant time on a LinkedList, so skipping items that
                    // are not yet due costs only the scan.
                    _list.Remove(node);
                    return item;
                }

                node = node.Next;
            }

            return null;
        }
    }
}
