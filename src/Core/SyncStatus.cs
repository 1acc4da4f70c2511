/*
 * Tracks sync health that several threads update: the current StatusState, counts of sent,
 * duplicate and dropped items, the queue depth, and the times of the last success and last error.
 * GetSnapshot copies every field inside the same lock, so the values it returns belong together.
 * Both success paths, RecordSuccess and RecordDuplicate, move a NetworkError state back to
 * Connected and leave every other state unchanged.
 */
namespace Sytabex.Core
{
    /// <summary>
    /// Thread-safe sync status tracker using an internal lock.
    /// </summary>
    public sealed class SyncStatus
    {
        private readonly object _lock = new();
        private StatusState _state = StatusState.Initializing;
        private int _queueDepth;
        private int _droppedCount;
        private int _sentCount;
        private int _duplicateCount;
        private DateTime? _lastSuccessUtc;
        private string _lastErrorMessage;
        private DateTime? _lastErrorUtc;

        public StatusState State
        {
            get { lock (_lock) return _state; }
        }

        /// <summary>
        /// Sets the state unconditionally; the error text and its time change only when a message
        /// is given, so a null message keeps the previous error.
        /// </summary>
        public void TransitionTo(StatusState state, string errorMessage = null)
        {
            lock (_lock)
            {
                _state = state;
                if (errorMessage is not null)
                {
                    _lastErrorMessage = errorMessage;
                    _lastErrorUtc = DateTime.UtcNow;
                }
            }
        }

        public void RecordSuccess()
        {
            lock (_lock)
            {
                _sentCount++;
                _lastSuccessUtc = DateTime.UtcNow;

                // Recover state if recent error
                if (_state == StatusState.NetworkError)
                    _state = StatusState.Connected;
            }
        }

        public void RecordDuplicate()
        {
            lock (_lock)
            {
                _duplicateCount++;

                // Also recover from NetworkError — a duplicate is still a successful send
                if (_state == StatusState.NetworkError)
                    _state = StatusState.Connected;
            }
        }

        /// <summary>
        /// Stores the error without touching State, so a caller that wants an error state must also
        /// call TransitionTo.
        /// </summary>
        public void RecordError(string message)
        {
            lock (_lock)
            {
                _lastErrorMessage = message;
                _lastErrorUtc = DateTime.UtcNow;
            }
        }

        /// <summary>
        /// Overwrites rather than adds; the caller passes the current absolute depth.
        /// </summary>
        public void UpdateQueueDepth(int depth)
        {
            lock (_lock)
            {
                _queueDepth = depth;
            }
        }

        public void IncrementDropped(int count = 1)
        {
            lock (_lock)
            {
                _droppedCount += count;
            }
        }

        public StatusSnapshot GetSnapshot()
        {
            lock (_lock)
            {
                return new StatusSnapshot(_state, _queueDepth, _droppedCount, _sentCount, _duplicateCount, _lastSuccessUtc, _lastErrorMessage, _lastErrorUtc);
            }
        }
    }
}
