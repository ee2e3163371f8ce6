using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Calls onTimedout every Start(seconds). An exception from onTimedout goes to onException and
    /// polling goes on.
    /// </summary>
    public class SOLNOTECPolling : IDisposable
    {
        public Action onTimedout;
        public Action<string, Exception> onException;
        public Action<string> onConsole;
        public bool lowPriority;

        private readonly object timerLock = new object();
        private SOLNOTECTimer timer;
        private bool disposed;

        /// <summary>
        /// A second Start replaces the period; 0 or less stops polling.
        /// </summary>
        public void Start(int seconds)
        {
            onConsole?.Invoke("Polling start: " + seconds);

            lock (timerLock)
            {
                timer?.Dispose();
                timer = null;

                if (!disposed && seconds > 0)
                    timer = new SOLNOTECTimer(tick, seconds, true, lowPriority);
            }
        }

        private void tick()
        {
            onConsole?.Invoke("Polling tick");

            try
            {
                onTimedout?.Invoke();
            }
            catch (Exception e)
            {
                onException?.Invoke("Polling", e);
            }
        }

        public void Dispose()
        {
            onConsole?.Invoke("Polling dispose");

            lock (timerLock)
            {
                disposed = true;
                timer?.Dispose();
                timer = null;
            }
        }
    }
}
