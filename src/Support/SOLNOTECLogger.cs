using System;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Hands each message to displayMessage while started; before Start and after Stop, messages
    /// are dropped.
    /// </summary>
    public class SOLNOTECLogger
    {
        public Action<string> displayMessage;
        private volatile bool started;

        public void Start()
        {
            started = true;
        }

        public void Stop()
        {
            started = false;
        }

        public void Log(string message)
        {
            if (started)
                displayMessage?.Invoke(message);
        }
    }
}
