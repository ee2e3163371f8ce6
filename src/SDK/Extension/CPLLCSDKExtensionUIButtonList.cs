    namespace SOLNOTEC.SDK.Extension
    {
        /// <summary>
        /// The UI extension layer's list of number buttons for item. The host draws it; here it
        /// keeps what it is given.
        /// </summary>
        public class CPLLCSDKExtensionUIButtonList
        {
            readonly ICPLLCOwner _owner;
            readonly string _coverType;
            readonly int _value;
            readonly string _item;
            readonly int _number;

            public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, string coverType, int value, string item, int number)
            {
                _owner = owner;
                _coverType = coverType;
                _value = value;
                _item = item;
                _number = number;
            }
        }
    }
