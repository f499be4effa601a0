/*
 * Holds one device's record for Json.NET deserialization, mapping the JSON keys named in the
 * attributes, such as sn and fv, onto descriptive property names. Every string starts empty, so
 * keys absent from the JSON leave empty strings instead of null, and online defaults to false.
 */
using Newtonsoft.Json;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A device record as read from JSON.
    /// </summary>
    public class RoborockDeviceInfo {
        public RoborockDeviceInfo()
        {
        }
        string _duid = string.Empty;
        [JsonProperty("duid")] public string duid { get { return _duid; } set { _duid = value; } }
        string _name = string.Empty;
        [JsonProperty("name")] public string name { get { return _name; } set { _name = value; } }
        string _localKey = string.Empty;
        /// <summary>
        /// Kept as the plain string from the JSON; RoborockCodec takes a key of this form and mixes
        /// it into every frame key it derives.
        /// </summary>
        [JsonProperty("localKey")] public string localKey { get { return _localKey; } set { _localKey = value; } }
        string _pv = string.Empty;
        [JsonProperty("pv")] public string pv { get { return _pv; } set { _pv = value; } }
        string _model = string.Empty;
        [JsonProperty("model")] public string model { get { return _model; } set { _model = value; } }
        string _productName = string.Empty;
        [JsonProperty("productName")] public string productName { get { return _productName; } set { _productName = value; } }
        string _serialNumber = string.Empty;
        /// <summary>
        /// Read from the JSON key sn, not serialNumber.
        /// </summary>
        [JsonProperty("sn")] public string serialNumber { get { return _serialNumber; } set { _serialNumber = value; } }
        string _firmware = string.Empty;
        /// <summary>
        /// Read from the JSON key fv.
        /// </summary>
        [JsonProperty("fv")] public string firmware { get { return _firmware; } set { _firmware = value; } }
        string _ip = string.Empty;
        [JsonProperty("ip")] public string ip { get { return _ip; } set { _ip = value; } }
        bool _online;
        [JsonProperty("online")] public bool online { get { return _online; } set { _online = value; } }
    }
}
