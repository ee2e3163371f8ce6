using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;

    namespace SOLNOTEC.SDK.Device
    {
        /// <summary>
        /// Shows a list-buttons device's buttons for one item as a UI list.
        /// </summary>
        public class CPLLCSDKDeviceButtonList
        {
            readonly ICPLLCOwner _owner;
            readonly SOLNOTECListButtonsDevice _device;
            protected CPLLCSDKExtensionUIButtonList _list;
            public Action<string> onConsole;

            public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
            {
                _owner = owner;
                _device = device;
                // Called after owner and device are kept, since an override reads them.
                _list = newList(item, number);
            }

            protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
            {
                onConsole?.Invoke("newList: " + item + ", " + number);
                return new CPLLCSDKExtensionUIButtonList(getOwner(), getListDevice().coverType, 100, item, number);
            }

            public SOLNOTECBaseDevice getDevice()
            {
                return _device;
            }

            public SOLNOTECListButtonsDevice getListDevice()
            {
                return _device;
            }

            public ICPLLCOwner getOwner()
            {
                return _owner;
            }
        }
    }
