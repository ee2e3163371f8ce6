using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// Base of a device manager: its link state and the events it reports to its host.
    /// </summary>
    public abstract class SOLNOTECBaseActions : IDisposable
    {
        /// <summary>
        /// Empty until linked.
        /// </summary>
        public string Address { get; set; } = string.Empty;
        public bool isLinked { get; set; }
        public bool isOnline { get; set; }
        public int pollingSeconds { get; set; } = 60;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action onEnd;
        public Action onInvalidIP;
        public Action<string> onError;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;

        public abstract void Dispose();
    }
}
