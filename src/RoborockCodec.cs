/*
 * Builds and parses the binary frames exchanged with a device, and decrypts its local-network
 * broadcasts. encode lays out a 17-byte header (3-character version, seq, random, timestamp,
 * 16-bit protocol), an optional 16-bit length and encrypted body, then a CRC-32 over all of it.
 * decode reverses this and checks the CRC before decrypting. A01 frames use AES-GCM, with a key
 * from the timestamp and local key and associated data that includes the connection nonces; other
 * versions use AES-ECB. The nonce properties must therefore hold the current connection's values
 * whenever an A01 payload is encoded or decoded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Codec for Roborock binary frames. One instance per device connection; the connect
    /// and ack nonces are per-connection state.
    /// </summary>
    public class RoborockCodec {
        /// <summary>
        /// A null key becomes an empty string here; the setter below does no such mapping.
        /// </summary>
        public RoborockCodec(string localKey) { this.localKey = localKey ?? string.Empty; }
        string _localKey = string.Empty;
        public string localKey { get { return _localKey; } set { _localKey = value; } }
        /// <summary>
        /// Only read in additionalData, where it goes into the A01 associated data of every encoded
        /// or decoded payload.
        /// </summary>
        uint _connectNonce;
        public uint connectNonce { get { return _connectNonce; } set { _connectNonce = value; } }
        /// <summary>
        /// While null, its four bytes are left out of the associated data, which shrinks from 20 to
        /// 16 bytes.
        /// </summary>
        uint? _ackNonce;
        public uint? ackNonce { get { return _ackNonce; } set { _ackNonce = value; } }
        #region Encode / decode

        /// <param name="prefixed">true prepends the 4-byte frame length.</param>
        public byte[] encode(RoborockFrame frame, bool prefixed) {
            List<byte> buffer = new List<byte>();
            // The version is written as-is and decode reads back exactly three ASCII bytes, so
            // versions must be three characters long.
            buffer.AddRange(Encoding.ASCII.GetBytes(frame.version));
            buffer.AddRange(be32(frame.seq));
            buffer.AddRange(be32(frame.random));
            buffer.AddRange(be32(frame.timestamp));
            // The protocol goes out big-endian in two bytes; any higher bits are dropped.
            buffer.Add((byte)(frame.protocol >> 8));
            buffer.Add((byte) frame.protocol);
            if (frame.payload != null) {
                byte[] data = this.encrypt(frame, frame.payload);
                buffer.Add((byte)(data.Length >> 8));
                buffer.Add((byte) data.Length);
                buffer.AddRange(data);
            }
            // The CRC covers header, length and ciphertext, but not the 4-byte prefix added below.
            buffer.AddRange(be32(crc32(buffer.ToArray(), 0, buffer.Count)));

            if (!prefixed) return buffer.ToArray();
            // The prefix counts the frame without itself, so a reader consumes 4 + length bytes
            // per frame, as RoborockLocal.handleRx does.
            List<byte> framed = new List<byte>(be32((uint) buffer.Count));
            framed.AddRange(buffer);
            return framed.ToArray();
        }

        /// <summary>
        /// Decodes one complete frame from data[offset..offset+length]. Returns null when
        /// the frame is truncated, fails CRC or fails decryption.
        /// </summary>
        public RoborockFrame decode(byte[] data, int offset, int length) {
            if (length < 17) return null; // shorter than the header

            RoborockFrame frame = new RoborockFrame();
            // Offsets: version 0-2, seq 3-6, random 7-10, timestamp 11-14, protocol 15-16, body
            // length 17-18, body from 19.
            frame.version   = Encoding.ASCII.GetString(data, offset, 3);
            frame.seq       = read32(data, offset + 3);
            frame.random    = read32(data, offset + 7);
            frame.timestamp = read32(data, offset + 11);
            frame.protocol  = (data[offset + 15] << 8) | data[offset + 16];
            // Lengths 17 and 21 (header, or header plus CRC) are treated as header-only frames and
            // return with a null payload; the 21-byte form must pass its CRC.
            if (length == 21 && read32(data, offset + 17) != crc32(data, offset, 17)) return null;
            if (length == 17 || length == 21) return frame;

            // Example: length bytes 0x00 0x20 mean a 32-byte body, so at least 19 + 32 + 4 = 55
            // bytes are needed; any surplus after the CRC is ignored.
            int bodyLen = (data[offset + 17] << 8) | data[offset + 18];
            if (length < (19 + bodyLen + 4)) return null;

            int crcPos = offset + 19 + bodyLen;
            uint crc = read32(data, crcPos);
            if (crc != crc32(data, offset, 19 + bodyLen)) return null;

            byte[] body = new byte[bodyLen];
            Buffer.BlockCopy(data, offset + 19, body, 0, bodyLen);
            // An empty body skips decryption and yields an empty, non-null payload.
            frame.payload = bodyLen == 0 ? new byte[0] : this.decrypt(frame, body);

            return frame.payload == null ? null : frame; // a payload that fails decryption does not count
        }
        #endregion
        #region Encryption

        /// <summary>
        /// Key, IV and associated data all come from the frame's own header fields, so seq, random
        /// and timestamp must be final before encoding.
        /// </summary>
        private byte[] encrypt(RoborockFrame frame, byte[] data) {
            if (frame.version == RoborockFrame.cA01)
                return SOLNOTECAesGcm.encrypt(this.gcmKey(frame.timestamp), gcmIv(frame), data, this.additionalData(frame));

            // The 16-byte MD5 key gives AES-128, and PKCS7 pads to a 16-byte multiple, so a
            // 20-byte payload becomes 32 bytes.
            using (Aes aes = aesEcb(this.ecbKey(frame.timestamp), PaddingMode.PKCS7))
            using (ICryptoTransform encryptor = aes.CreateEncryptor()) {
                return encryptor.TransformFinalBlock(data, 0, data.Length);
            }
        }

        /// <summary>
        /// Mirrors encrypt using the received header. Only CryptographicException is turned into
        /// null, so other exceptions reach decode's caller.
        /// </summary>
        private byte[] decrypt(RoborockFrame frame, byte[] data) {
            try {
                if (frame.version == RoborockFrame.cA01)
                    return SOLNOTECAesGcm.decrypt(this.gcmKey(frame.timestamp), gcmIv(frame), data, this.additionalData(frame));

                using (Aes aes = aesEcb(this.ecbKey(frame.timestamp), PaddingMode.PKCS7))
                using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                    return decryptor.TransformFinalBlock(data, 0, data.Length);
                }
            }
            catch (CryptographicException) {
                return null; // bad key or padding error means the caller sees a null payload
            }
        }
        // Local key based AES keys. Derived from the local key and the
        // encoded timestamp rather than any password.
        private byte[] ecbKey(uint timestamp) {
            // The hash input is the shuffled timestamp string, then the local key, then a fixed
            // salt. The two derivations differ only in the hash: a 16-byte MD5 digest for ECB, a
            // 32-byte SHA-256 digest for GCM.
            using (MD5 md5 = MD5.Create())
                return md5.ComputeHash(Encoding.ASCII.GetBytes(encodeTimestamp(timestamp) + this.localKey + "<local-key-salt>"));
        }

        private byte[] gcmKey(uint timestamp) {
            // A 32-byte key, so GCM runs as AES-256.
            using (SHA256 sha = SHA256.Create())
                return sha.ComputeHash(Encoding.ASCII.GetBytes(encodeTimestamp(timestamp) + this.localKey + "<local-key-salt>"));
        }

        // GCM iv for 'A01' frames, derived from seq, random and timestamp.
        private static byte[] gcmIv(RoborockFrame frame) {
            // Twelve input bytes (seq, random, timestamp, big-endian) are hashed, and the first 12
            // of the 32 digest bytes form the IV, so frames that differ in any of these fields get
            // different IVs.
            List<byte> material = new List<byte>(be32(frame.seq));
            material.AddRange(be32(frame.random));
            material.AddRange(be32(frame.timestamp));
            using (SHA256 sha = SHA256.Create()) {
                byte[] full = sha.ComputeHash(material.ToArray());
                byte[] iv = new byte[12];
                Buffer.BlockCopy(full, 0, iv, 0, 12);
                return iv;
            }
        }

        private byte[] additionalData(RoborockFrame frame) {
            // The GCM tag covers these bytes in this order, so both ends must build them
            // identically, including whether the ack nonce is present.
            List<byte> aad = new List<byte>(be32(frame.seq));
            aad.AddRange(be32(this.connectNonce));
            if (this.ackNonce.HasValue) aad.AddRange(be32(this.ackNonce.Value));
            aad.AddRange(be32(frame.random));
            aad.AddRange(be32(frame.timestamp));
            return aad.ToArray();
        }
        #endregion
        #region Broadcast

        /// <summary>Decodes a local-network broadcast.</summary>
        public static RoborockBroadcast decodeBroadcast(byte[] data) {
            // Any exception, including a bad tag, bad padding or malformed JSON, yields null
            // instead of propagating.
            try {
                // 15 bytes is the smallest possible message: an 11-byte header plus the 4-byte
                // CRC, with an empty body.
                if (data == null || data.Length < 15) return null;
                // Trailing 4 bytes are the CRC over everything before them.
                if (read32(data, data.Length - 4) != crc32(data, 0, data.Length - 4)) return null;

                string version = Encoding.ASCII.GetString(data, 0, 3);
                // The body length sits at bytes 9-10, after the 3-byte version and six further
                // header bytes.
                int bodyLen = (data[9] << 8) | data[10];
                if (11 + bodyLen + 4 > data.Length) return null;

                byte[] body = new byte[bodyLen];
                Buffer.BlockCopy(data, 11, body, 0, bodyLen);

                byte[] json;
                if (version == RoborockFrame.cA01) {
                    using (SHA256 sha = SHA256.Create()) {
                        // A01 broadcasts use no device secret: the key is the SHA-256 of a fixed
                        // string, the IV comes from the hash of the first nine header bytes, and
                        // there is no associated data.
                        byte[] key = sha.ComputeHash(Encoding.ASCII.GetBytes("<broadcast-key>"));
                        byte[] iv = new byte[12];
                        Buffer.BlockCopy(sha.ComputeHash(data, 0, 9), 0, iv, 0, 12);
                        json = SOLNOTECAesGcm.decrypt(key, iv, body, null);
                    }
                }
                else {
                    // Other versions use the fixed string's ASCII bytes directly as the AES key,
                    // so its length must be a valid AES key size.
                    using (Aes aes = aesEcb(Encoding.ASCII.GetBytes("<broadcast-key>"), PaddingMode.PKCS7))
                    using (ICryptoTransform decryptor = aes.CreateDecryptor()) {
                        json = decryptor.TransformFinalBlock(body, 0, body.Length);
                    }
                }
                if (json == null) return null;

                JObject obj = JObject.Parse(Encoding.UTF8.GetString(json));
                RoborockBroadcast result = new RoborockBroadcast();
                // Missing or JSON-null fields become empty strings, so callers always get non-null
                // duid and ip.
                result.duid = text(obj["duid"]) ?? string.Empty;
                result.ip = text(obj["ip"]) ?? string.Empty;
                return result;
            }
            catch (Exception) { return null; }
        }
        #endregion
        #region Primitives

        /// <summary>
        /// Strings come back unquoted and other tokens as compact JSON, e.g. the number 5 as "5".
        /// Missing tokens and JSON null give null.
        /// </summary>
        public static string text(JToken token) {
            if (token == null || token.Type == JTokenType.Null) return null;
            if (token.Type == JTokenType.String) return ((JValue) token).Value as string;
            return token.ToString(Formatting.None);
        }

        // The timestamp is formatted as a string, with the characters rearranged:
        // characters taken in order 5 6 3 7 1 2 0 4.
        public static string encodeTimestamp(uint timestamp) {
            // The format pads to at least eight digits, and only t[0..7] are read. Example:
            // 12345678 gives 67482315, and 42 pads to 00000042 and gives 04020000.
            string t = timestamp.ToString("00000000");
            int[] index = new int[] { 5, 6, 3, 7, 1, 2, 0, 4 };
            StringBuilder sb = new StringBuilder();
            foreach (int i in index) sb.Append(t[i]);
            return sb.ToString();
        }

        // AES in ECB mode, which is not the libraries constructed default for this.
        public static Aes aesEcb(byte[] key, PaddingMode padding) {
            // The caller owns the returned instance and must dispose it, as the using blocks above
            // do.
            Aes aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = padding;
            aes.Key = key;
            return aes;
        }

        public static byte[] be32(uint value) {
            // Big-endian: 0x01020304 becomes 01 02 03 04.
            return new byte[] { (byte) (value >> 24), (byte) (value >> 16), (byte) (value >> 8), (byte) value };
        }

        public static uint read32(byte[] data, int offset) {
            // Inverse of be32; it needs four readable bytes at offset, or the array access throws.
            return ((uint)data[offset] << 24) |
                   ((uint)data[offset + 1] << 16) |
                   ((uint)data[offset + 2] << 8) |
                   data[offset + 3];
        }

        // CRC-32 (IEEE) — same polynomial and init/final XOR as zlib.
        public static uint crc32(byte[] data, int offset, int length) {
            // Table lookup one byte at a time over data[offset, offset+length); an empty range
            // returns 0.
            uint crc = 0xFFFFFFFF;
            for (int i = offset; i < offset + length; i++)
                crc = crcTable[(int)((crc ^ data[i]) & 0xFF)] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFF;
        }

        /// <summary>
        /// Each entry is the CRC register after shifting one byte value through eight rounds of the
        /// reflected polynomial 0xEDB88320.
        /// </summary>
        private static uint[] buildCrcTable() {
            uint[] table = new uint[256];
            for (uint n = 0; n < 256; n++) {
                uint crc = n;
                for (int k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320 ^ (crc >> 1) : crc >> 1;
                table[n] = crc;
            }
            return table;
        }
        /// <summary>
        /// Built once when the type initializes, before any crc32 call can read it.
        /// </summary>
        private static readonly uint[] crcTable = buildCrcTable();
        #endregion
    }
}
