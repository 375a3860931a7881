/*
 * Runs a flush callback on the thread pool and reports whether it finished without error within a time limit,
 * allowing only one flush at a time. The single-slot semaphore is released when the flush ends,
 * even if the caller has already returned false because the deadline passed.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace FloatingBrowser.Windows.Browser;

internal sealed class CompositionFrameWait {
    private readonly Action _flush;
    private readonly SemaphoreSlim _slot = new(1, 1);

    internal CompositionFrameWait(Action flush) {
        _flush = flush;
    }

    internal async Task<bool> WaitAsync(TimeSpan timeout) {
        var deadline = Task.Delay(timeout);
        if (!await _slot.WaitAsync(timeout).ConfigureAwait(false)) return false;
        // Acquiring the slot can use up the whole timeout, so the deadline is checked again before
        // starting the flush.
        if (deadline.IsCompleted) { _slot.Release(); return false; }
        var frame = Task.Run(() => {
            try {
                _flush();
            } finally {
                _slot.Release();
            }
        });
        // Reading Exception observes a fault, which counts as a failed flush.
        return await Task.WhenAny(frame, deadline).ConfigureAwait(false) == frame && frame.Exception == null;
    }
}
