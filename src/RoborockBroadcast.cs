/*
 * Holds a vacuum's device id and LAN address, as decoded from a discovery datagram; both start as
 * empty strings, which callers test by length.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>One vacuum found on the LAN: its device id and its current address.</summary>
    public class RoborockBroadcast
    {
        private string _duid = String.Empty;
        private string _ip = String.Empty;
        public string duid { get { return _duid; } set { _duid = value; } }
        public string ip { get { return _ip; } set { _ip = value; } }
    }
}
