/*
 * Makes a button-list device whose list is an interlock list. newList builds that list, and
 * Current and setMode reach it through _list, each writing a console message when onConsole is
 * set.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

    namespace SOLNOTEC.SDK.Device
    {
        public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
        {

            public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) : base(owner, device, item, number)
            {
            }
            protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
                onConsole?.Invoke(string.Format(EncodedStrings.Get(-336928589), getDevice().Name, item, number));
                // The list takes the list device's cover type, 100, and the caller's item and
                // count.
                return new CPLLCSDKExtensionUIListInterlock(getOwner(), getListDevice().coverType, 100, item, number);
            }

            /// <summary>
            /// Yields an empty string when _list is not an interlock list or has no current value.
            /// </summary>
            public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? string.Empty;
            public void setMode(string mode)
            {
                // If _list is another list type, only the message is written.
                onConsole?.Invoke(EncodedStrings.Get(-336928412) + getDevice().Name + EncodedStrings.Get(-336956603) + mode);
                (_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
            }
        }
    }
