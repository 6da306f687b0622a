/*
 * Shows a list-buttons device to the host as a UI button list of its owner. The constructor builds
 * the list through the virtual newList, so a derived wrapper decides which kind of list is used.
 */
using System;

using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using SOLNOTEC.SDK.Model;

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected readonly CPLLCSDKExtensionUIButtonList _list;

        private readonly ICPLLCOwner _owner;
        private readonly SOLNOTECListButtonsDevice _device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            _owner = owner;
            _device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(getOwner(), getDevice().coverType, 100, item, number);
        }

        /// <summary>
        /// The device.
        /// </summary>
        protected SOLNOTECListButtonsDevice getDevice() { return _device; }
        /// <summary>
        /// The owner, which the UI list is given.
        /// </summary>
        protected ICPLLCOwner getOwner() { return _owner; }
    }
}
