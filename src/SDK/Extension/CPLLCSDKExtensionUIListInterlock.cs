    namespace SOLNOTEC.SDK.Extension
    {
        /// <summary>
        /// A button list in which one mode at a time is current.
        /// </summary>
        public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
        {
            string _current = string.Empty;

            public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, string coverType, int value, string item, int number) : base(owner, coverType, value, item, number)
            {
            }

            /// <summary>
            /// Empty until a mode is set.
            /// </summary>
            public string Current { get { return _current; } }

            public void setMode(string mode)
            {
                _current = mode;
            }
        }
    }
