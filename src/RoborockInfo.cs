namespace SOLNOTEC.Devices
{
    /// <summary>
    /// The names a vacuum answers to: the prefix of every vacuum model, and the RPC methods the
    /// driver reads each vacuum with.
    /// </summary>
    public static class RoborockInfo
    {
        public const string modelStart = "roborock.vacuum.";
        public const string get_status = "get_status";
        public const string get_room_mapping = "get_room_mapping";
        public const string get_consumable = "get_consumable";
        // Its reply carries "ot_url", the vacuum's current address.
        public const string getMisc = "get_network_info";
    }
}
