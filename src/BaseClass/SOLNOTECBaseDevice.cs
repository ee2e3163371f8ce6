using System;

namespace SOLNOTEC.BaseClass
{
    /// <summary>
    /// A device that a manager reports. The owner sets Address and isAvailable.
    /// </summary>
    public class SOLNOTECBaseDevice
    {
        public string ID { get; set; } = string.Empty;
        public string Name { get; set; } = string.Empty;
        public string Address { get; set; } = string.Empty;
        public string Manufacturer { get; set; } = string.Empty;
        public string Model { get; set; } = string.Empty;
        public bool isAvailable { get; set; }
        public bool isInitialized { get; set; }

        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }
}
