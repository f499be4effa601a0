// Stand-in for the maker's SOLNOTEC SDK base classes (SOLNOTEC.BaseClass): the driver and device
// members the driver sets and the host reads or calls.
using System;
using System.Collections.Generic;
using SOLNOTEC.SDK.Constant;

namespace SOLNOTEC.BaseClass
{
    /// <summary>A driver the host loads: its callbacks, link state and polling period.</summary>
    public class SOLNOTECBaseActions : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onBegin;
        public Action<string> onError;
        public Action onInvalidLogin;
        public Action<SOLNOTECBaseDevice> onAdd;
        public Action<SOLNOTECBaseDevice> onUpdate;
        public bool isLinked;
        public bool isOnline;
        public int pollingSeconds = 60;

        public virtual void Dispose()
        {
            isLinked = false;
            isOnline = false;
        }
    }

    /// <summary>One device a driver hands the host.</summary>
    public class SOLNOTECBaseDevice
    {
        public string ID = string.Empty;
        public string Name = string.Empty;
        public string Manufacturer = string.Empty;
        public string Model = string.Empty;
        public string SerialNumber = string.Empty;
        public string FirmwareVersion = string.Empty;
        public string Address = string.Empty;
        public bool isAvailable;
        public DateTime lastSeen;
        public Action<string> onConsole;
        public Action<string, Exception> onException;
    }

    public enum SOLNOTECApplianceStatus { unknown, idle, running, paused, finished, offline }

    public class SOLNOTECApplianceCommand
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public bool enabled;
    }

    public class SOLNOTECApplianceMode
    {
        public string id = string.Empty;
        public string name = string.Empty;
        public List<string> choices = new List<string>();
        public string value = string.Empty;
    }

    /// <summary>An appliance: what the host shows, and the actions it calls on the device.</summary>
    public class SOLNOTECApplianceDevice : SOLNOTECBaseDevice
    {
        public string applianceType = string.Empty;
        public bool hasStart;
        public bool hasStop;
        public bool hasCycle;
        public bool canStart;
        public bool canStop;
        public bool canControl;
        public List<string> programs = new List<string>();
        public string program = string.Empty;
        public List<string> alerts = new List<string>();
        public string lastAlert = string.Empty;
        public DateTime lastAlertTime;
        public List<SOLNOTECApplianceCommand> commands = new List<SOLNOTECApplianceCommand>();
        public List<SOLNOTECApplianceMode> modes = new List<SOLNOTECApplianceMode>();
        public SOLNOTECApplianceStatus status;
        public string statusText = string.Empty;
        public string cycle = string.Empty;
        public List<string> details = new List<string>();

        public virtual void setStart() { }
        public virtual void setStop() { }
        public virtual void setProgram(string name) { }
        public virtual void setCommand(string id) { }
        public virtual void setMode(string id, string choice) { }
    }

    /// <summary>A device shown as a list of buttons.</summary>
    public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
    {
        public CPLLCSDKCoverType coverType;
    }

    /// <summary>The host object that owns a button list.</summary>
    public interface ICPLLCOwner
    {
    }
}
