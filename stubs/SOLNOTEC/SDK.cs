// Stand-in for the maker's SOLNOTEC SDK button lists (SOLNOTEC.SDK.Device, .Extension, .Constant):
// a device list builds its UI list through newList; the interlock list keeps one mode on at a time.
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Constant;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Constant
{
    public enum CPLLCSDKCoverType { list }
}

namespace SOLNOTEC.SDK.Extension
{
    public class CPLLCSDKExtensionUIButtonList
    {
        public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, CPLLCSDKCoverType coverType, int firstId, string item, int number)
        {
        }
    }

    public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
    {
        private string current = string.Empty;

        public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, CPLLCSDKCoverType coverType, int firstId, string item, int number)
            : base(owner, coverType, firstId, item, number)
        {
        }

        // The mode that is on; empty before any was set.
        public string Current { get { return current; } }

        // Turning one mode on turns the one before it off.
        public void setMode(string mode)
        {
            current = mode ?? string.Empty;
        }
    }
}

namespace SOLNOTEC.SDK.Device
{
    public class CPLLCSDKDeviceButtonList
    {
        public Action<string> onConsole;
        protected CPLLCSDKExtensionUIButtonList _list;
        private readonly ICPLLCOwner owner;
        private readonly SOLNOTECListButtonsDevice device;

        public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
        {
            this.owner = owner;
            this.device = device;
            _list = newList(item, number);
        }

        protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
        {
            return new CPLLCSDKExtensionUIButtonList(owner, device.coverType, 100, item, number);
        }

        protected SOLNOTECBaseDevice beh() { return device; }
        protected ICPLLCOwner eqd() { return owner; }
        protected SOLNOTECListButtonsDevice eqe() { return device; }
    }
}
