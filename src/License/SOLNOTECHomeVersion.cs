/*
 * Reads and caches the control system's firmware version by sending the "ver" console command and
 * matching the reply. version and atLeast both run CheckVersion under one static lock, so only one
 * query runs at a time. Once the version is read, it is cached for the life of the process. After
 * three failures, further tries happen at most once every 60 seconds.
 */
using Crestron.SimplSharp;
using System;
using System.Text.RegularExpressions;

namespace SOLNOTEC.License
    {
    public static class SOLNOTECHomeVersion
        {
        public static Action<string> onConsole;
        public static Action<string, Exception> onException;
        static readonly object _lock = new object();
        static string _version = string.Empty;
        static int _maj;
        static int _min;
        static int _failCount;
        static int _failStart;

        public static string version()
            {
            onConsole?.Invoke("version");
            lock (_lock)
                {
                CheckVersion();
                return _version;
                }
            }

        public static bool atLeast(int major, int minor, bool unknown = false)
            {
            onConsole?.Invoke(string.Format("major: {0} - minor: {1}", major, minor));
            lock (_lock)
                {
                CheckVersion();

                // If the version could not be read, the caller's fallback is returned.
                if (_version == string.Empty)
                    return unknown;
                // With major 1 and minor 8, atLeast(1, 5) is true and atLeast(2, 0) is false.
                return _maj > major || (_maj == major && _min >= minor);
                }
            }

        static void CheckVersion()
            {
            if (_version != string.Empty)
                return;

            // The failure count is never reset, so from the third failure onward each new try
            // waits 60000 ms after the previous one.
            if (_failCount >= 3)
                {
                if (Environment.TickCount - _failStart < 60000)
                    return;
                }

            ++_failCount;
            _failStart = Environment.TickCount;
            onConsole?.Invoke("_failCount: " + _failCount);

            try
                {
                string r = string.Empty;
                bool sent = CrestronConsole.SendControlSystemCommand("ver", ref r);
                Match m = InnerMatch(r);
                onConsole?.Invoke(string.Format("Send control system command: {0} - success: {1}", sent, m.Success));
                if (!m.Success)
                    return;
                // Named groups number in order: 1 ver, 2 maj, 3 min. _version is set last, so a
                // failed parse leaves the version unknown.
                _maj = int.Parse(m.Groups[2].Value);
                _min = int.Parse(m.Groups[3].Value);
                _version = m.Groups[1].Value;
                }
            catch (Exception e)
                {
                onException?.Invoke("Check Version", e);
                }
            }

        static Match InnerMatch(string r)
            {
            onConsole?.Invoke("InnerMatch");
            Match result = Match.Empty;

            foreach (string v in new string[] { @"PRO3", @"PRO2" })
                {
                // PRO3 is tried before PRO2. For a reply containing "PRO3 Ver 1.23.4", ver is
                // 1.23.4, maj is 1 and min is 23; the trailing digits and dots belong only to ver.
                result = Regex.Match(r ?? string.Empty, Regex.Escape(v) + @"\s*Ver\s*(?<ver>(?<maj>\d+)\.(?<min>\d+)[\d\.]*)");
                if (result.Success)
                    break;
                }

            return result;
            }
        }

    }
