/*
 * Tracks whether debug output is on for one module and starts the logger when it turns on. The
 * constructor sets the state from atStart, and Start must follow. Start reads the driver version,
 * starts both switch-file flags and, if alsoOn was assigned beforehand, begins polling it with an
 * immediate first check. Every source of change leads to myOnChanged. That method recomputes the
 * combined state under _lock, prints it, and calls onChanged outside the lock only on a real
 * change. Dispose stops the poll, the flags and the logger, and callbacks that arrive afterwards
 * are ignored.
 */
using Crestron.SimplSharp;
using System;
using System.Reflection;

namespace SOLNOTEC.License
    {
    /// <summary>
    /// Debug is on while atStart is set, alsoOn returns true, or either flag in
    /// \SOLNOTEC\switch.txt is set. One flag is keyed by assembly name and one by "~debug~".
    /// </summary>
    public class SOLNOTECDebugSwitch : IDisposable
        {
        bool _isOn;
        Support.SOLNOTECFileFlag _solnotecFileFlagSOLNOTEC;
        Support.SOLNOTECFileFlag _solnotecFileFlagDebug;
        Assembly _assembly;
        string _module;
        bool _atStart;
        Support.SOLNOTECLogger _logger = new Support.SOLNOTECLogger();
        string _driverVersion = SOLNOTECLicenseFiles.noVersion;
        object _lock = new object();
        Support.SOLNOTECPolling _alsoOnPoll;
        bool _alsoOnActive;
        bool _disposed;
        public Action<bool> onChanged;
        public Action<string, Exception> onException;
        public Action<string> onConsole;

        /// <summary>
        /// Must be assigned before Start; when null at Start, no polling is set up.
        /// </summary>
        public Func<bool> alsoOn;


        public SOLNOTECDebugSwitch(Assembly assembly, string module, bool atStart)
            {
            _assembly = assembly;
            _module = module;
            _atStart = atStart;
            setIsOn(atStart);
            // With atStart set, logging begins at construction, before Start.
            if (isOn)
                startLogger();
            }

        public Support.SOLNOTECLogger Logger { get { return _logger; } }

        void setLogger(Support.SOLNOTECLogger v)
            {
            _logger = v;
            }

        public bool isOn { get { return _isOn; } }
        void setIsOn(bool v)
            {
            _isOn = v;
            }


        public string driverVersion { get { return _driverVersion; } }

        void setDriverVersion(string v)
            {
            _driverVersion = v;
            }

        public void Dispose()
            {
            onConsole?.Invoke("Dispose");
            _disposed = true;
            _alsoOnPoll?.Dispose();
            _solnotecFileFlagSOLNOTEC?.Dispose();
            _solnotecFileFlagDebug?.Dispose();
            Logger?.Stop();
            }

        public void Start()
            {
            string name = _assembly.GetName().Name;
            setDriverVersion(SOLNOTECLicenseFiles.driverVersion(_assembly));
            // An empty version string is replaced by noVersion for the console messages.
            if (driverVersion == string.Empty)
                setDriverVersion(SOLNOTECLicenseFiles.noVersion);

            onConsole?.Invoke("_assembly name: " + name);

            if (_atStart)
                CrestronConsole.PrintLine(_module + " " + driverVersion + " debug: ON");

            _solnotecFileFlagSOLNOTEC = new Support.SOLNOTECFileFlag(@"\SOLNOTEC\switch.txt", name);
            _solnotecFileFlagDebug = new Support.SOLNOTECFileFlag(@"\SOLNOTEC\switch.txt", @"~debug~" );


            // Both flags share the same handlers, so a change in either one triggers the same
            // recompute.
            foreach (Support.SOLNOTECFileFlag f in new Support.SOLNOTECFileFlag[] { _solnotecFileFlagSOLNOTEC, _solnotecFileFlagDebug })
                {
                f.onException = myException;
                f.onChanged = myOnChanged;
                f.Start();
                }

            if (alsoOn == null)
                return;

            _alsoOnPoll = new Support.SOLNOTECPolling();
            _alsoOnPoll.lowPriority = false;
            _alsoOnPoll.onException = myOnException;
            _alsoOnPoll.onTimedout = myAlsoOnTimedout;
            _alsoOnPoll.Start(30);
            // Checks once right away instead of waiting for the first poll.
            myAlsoOnTimedout();
            }


        void myAlsoOnTimedout()
            {
            if (_disposed)
                return;

            bool b = false;
            try
                {
                // A throwing alsoOn counts as false and is reported under "poll1x0".
                b = alsoOn?.Invoke() ?? false;
                }
            catch (Exception e)
                {
                onException?.Invoke("poll1x0", e);
                }

            // Only a change in the alsoOn result triggers a recompute.
            if (b == _alsoOnActive)
                return;

            _alsoOnActive = b;
            myOnChanged();
            }

        public void Log(string message)
            {
            Logger.Log(message);
            }

        //
        // See if isOn changed
        //
        void myOnChanged()
            {
            onConsole?.Invoke("myOnChanged");
            if (_disposed)
                return;

            bool t;

            lock (_lock)
                {
                // Flags are null until Start runs and count as unset until then.
                t = (_atStart || _alsoOnActive || (_solnotecFileFlagSOLNOTEC?.isSet ?? false) || (_solnotecFileFlagDebug?.isSet ?? false));
                if (t == isOn)
                    return;

                CrestronConsole.PrintLine(this._module + " " + _driverVersion + " debug: " + (t ? "ON" : "OFF"));
                setIsOn(t);

                // Turning debug off does not stop the logger here; only Dispose stops it.
                if (t)
                    startLogger();
                }

            // The delegate is copied and then invoked outside the lock, so a handler that calls
            // back into this object does not run while the lock is held.
            var changed = onChanged;
            changed?.Invoke(t);
            }

        void startLogger()
            {
            // Runs each time debug turns on, as well as at construction when atStart is set.
            Logger.Start();
            // If not already set
            if (Logger.displayMessage == null)
                Logger.displayMessage = myDisplayMessage;
            }

        void myException(string location, Exception e)
            {
            onException?.Invoke(location, e);
            }

        /// <summary>
        /// The flag's own value is ignored because myOnChanged rereads both flags.
        /// </summary>
        void myOnChanged(bool t)
            {
            myOnChanged();
            }

        void myOnException(string location, Exception e)
            {
            onException?.Invoke(location, e);
            }

        void myDisplayMessage(string message)
            {
            CrestronConsole.PrintLine(this._module + " " + message);
            }
        }
    }
