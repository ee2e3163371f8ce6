using System;
using System.Threading;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Runs callback once after seconds, and every seconds when repeat. Dispose cancels it.
    /// </summary>
    public class SOLNOTECTimer : IDisposable
    {
        private readonly Action callback;
        private readonly bool lowPriority;
        private readonly Timer timer;
        /// <summary>
        /// Volatile because ticks already queued read it on pool threads after Dispose.
        /// </summary>
        private volatile bool disposed;

        public SOLNOTECTimer(Action callback, double seconds, bool repeat, bool lowPriority)
        {
            this.callback = callback;
            this.lowPriority = lowPriority;
            TimeSpan due = TimeSpan.FromSeconds(seconds);
            timer = new Timer(tick, null, due, repeat ? due : Timeout.InfiniteTimeSpan);
        }

        private void tick(object state)
        {
            if (disposed)
                return;

            // Ticks run on pool threads, so the priority is put back for the next user.
            Thread thread = Thread.CurrentThread;
            ThreadPriority priority = thread.Priority;
            try
            {
                if (lowPriority)
                    thread.Priority = ThreadPriority.BelowNormal;
                callback();
            }
            finally
            {
                thread.Priority = priority;
            }
        }

        public void Dispose()
        {
            disposed = true;
            timer.Dispose();
        }
    }
}
