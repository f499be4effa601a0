/*
 * Holds one frame's header fields and plaintext payload, with the version strings and protocol
 * codes that RoborockCodec and RoborockLocal compare against. The codec fills and reads these
 * fields, and payload stays null for frames sent without a body, such as hello and ping.
 */
using System;
using System.Text;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// A decoded local-network frame.
    /// </summary>
    public class RoborockFrame {
        public RoborockFrame() {}
        /// <summary>
        /// Each version string is three characters because the codec reads a fixed three-byte
        /// version field; cA01 selects AES-GCM in the codec, and every other value selects AES-ECB.
        /// </summary>
        public const string cV1   = "1.0";
        public const string cL01  = "L01";
        public const string cA01  = "A01";
        public const string cB01  = "B01";
        /// <summary>
        /// Default version for a frame built without setting one.
        /// </summary>
        string _version = Encoding.ASCII.GetString(Convert.FromBase64String("TDAx"));
        public string version { get { return _version; } set { _version = value; } }
        uint _seq;
        public uint seq { get { return _seq; } set { _seq = value; } }
        uint _random;
        public uint random { get { return _random; } set { _random = value; } }
        uint _timestamp;
        public uint timestamp { get { return _timestamp; } set { _timestamp = value; } }
        int _protocol;
        public int protocol { get { return _protocol; } set { _protocol = value; } }
        byte[] _payload;
        public byte[] payload { get { return _payload; } set { _payload = value; } }

        public override string ToString() {
            // The payload is printed as UTF-8 text, which fits the JSON plaintext of decoded
            // frames.
            return string.Format("frame [{0}] seq={1} rnd={2} proto={3} payload={4}",
                version, seq, random, protocol, payload == null ? "<null>" : Encoding.UTF8.GetString(payload));
        }
        # region Protocol codes
        /// <summary>
        /// Sent in the 16-bit protocol field. RoborockLocal wraps RPC requests in general-request
        /// frames under dps key "101" and reads replies under "102".
        /// </summary>
        public const int pHelloRequest    = 0;
        public const int pHelloResponse   = 1;
        public const int pPingRequest     = 2;
        public const int pPingResponse    = 3;
        public const int pGeneralRequest  = 4;
        public const int pGeneralResponse = 5;
        public const int pRpcRequest      = 101;
        public const int pRpcResponse     = 102;
        #endregion
    }
}
