using System;
using System.IO;
using System.Linq;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// isSet while the file holds a line equal to key, blanks around it ignored. The file is read
    /// at Start and every few seconds after; each change raises onChanged.
    /// </summary>
    public class SOLNOTECFileFlag : IDisposable
    {
        public const int cPollSeconds = 5;

        public Action<string, Exception> onException;
        public Action<bool> onChanged;

        private readonly string path;
        private readonly string key;
        private readonly SOLNOTECPolling polling = new SOLNOTECPolling();

        private bool _isSet;
        public bool isSet { get { return _isSet; } }
        private void setIsSet(bool v) { _isSet = v; }

        public SOLNOTECFileFlag(string path, string key)
        {
            // The path is in the processor's form, with backslashes.
            this.path = path.Replace('\\', Path.DirectorySeparatorChar);
            this.key = key;
            polling.onTimedout = read;
        }

        public void Start()
        {
            polling.onException = onException;
            read();
            polling.Start(cPollSeconds);
        }

        private void read()
        {
            bool set = false;

            try
            {
                set = File.ReadAllLines(path).Any(line => line.Trim() == key);
            }
            catch (Exception e) when (e is FileNotFoundException || e is DirectoryNotFoundException)
            {
                // A missing file or folder means not set.
            }
            catch (Exception e)
            {
                onException?.Invoke("File flag " + path, e);
                return;
            }

            if (set == isSet)
                return;

            setIsSet(set);
            onChanged?.Invoke(set);
        }

        public void Dispose()
        {
            polling.Dispose();
        }
    }
}
