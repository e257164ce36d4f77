/*
 * Lets a sync run be paused and have its workers await resumption. The paused state is a single
 * TaskCompletionSource guarded by a lock: Pause creates it, Resume clears and completes it, and
 * WaitAsync awaits whichever one was current when it was called. The extension treats a null pause
 * object as never paused.
 */
namespace PriteNix.bitrix24.Services
{
    public sealed class SyncRunPause
    {
        private readonly object _gate = new();
        private TaskCompletionSource<bool>? _paused;

        public bool IsPaused
        {
            get
            {
                lock (_gate)
                {
                    return _paused != null;
                }
            }
        }

        public DateTime PausedSince { get; private set; }

        public bool Pause()
        {
            lock (_gate)
            {
                if (_paused != null)
                {
                    return false;
                }

                // Continuations run asynchronously, so waiters do not resume inline on the thread
                // that calls Resume.
                _paused = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                PausedSince = DateTime.Now;
                return true;
            }
        }

        public void Resume()
        {
            TaskCompletionSource<bool>? toResume;
            lock (_gate)
            {
                toResume = _paused;
                _paused = null;
            }

            // Completed outside the lock. Resuming when not paused does nothing.
            toResume?.TrySetResult(true);
        }

        public async Task WaitAsync(CancellationToken ct)
        {
            TaskCompletionSource<bool>? signal;
            lock (_gate)
            {
                signal = _paused;
            }

            if (signal == null)
            {
                return;
            }

            if (!ct.CanBeCanceled)
            {
                await signal.Task;
                return;
            }

            var cancelWake = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Cancellation completes a private task instead of the shared one, so cancelling one
            // waiter leaves the others paused.
            using (ct.Register(static s => ((TaskCompletionSource<bool>)s!).TrySetResult(true), cancelWake))
            {
                var done = await Task.WhenAny(signal.Task, cancelWake.Task);
                if (done != signal.Task)
                {
                    ct.ThrowIfCancellationRequested();
                }
            }

            await signal.Task;
        }
    }

    public static class SyncRunPauseExtensions
    {
        public static Task WaitWhilePausedAsync(this SyncRunPause? pause, CancellationToken ct)
        {
            return pause == null ? Task.CompletedTask : pause.WaitAsync(ct);
        }
    }
}
