/*
 * Holds window-open actions until an initial decision task finishes, queueing at most the given
 * limit and dropping the rest, then runs them in order. After that, opens run at once. Stop
 * discards the queue and ignores all later opens.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace FloatingBrowser.Windows.Browser
{
    internal sealed class PendingWindowOpens
    {
        private readonly Queue<Action> _requests = new Queue<Action>();
        private readonly int _limit;
        private bool _ready;

        internal PendingWindowOpens(int limit) => _limit = limit;
        internal bool Stopped { get; private set; }

        internal void OpenWhenReady(Action open)
        {
            if (Stopped) return;
            if (_ready)
            {
                open();
                return;
            }
            if (_requests.Count < _limit) _requests.Enqueue(open);
        }

        internal void Cancel() => _requests.Clear();

        internal void Stop()
        {
            Stopped = true;
            Cancel();
        }

        /// <summary>
        /// If initialDecision faults, the exception propagates, _ready stays false and later opens
        /// keep queueing.
        /// </summary>
        internal async Task WaitAsync(Task initialDecision)
        {
            await initialDecision;
            _ready = true;
            while (_requests.Count > 0) _requests.Dequeue()();
        }
    }
}
