// Stand-in for the vacuums' side of a local TCP session (port RoborockLocal.cPort): the address it
// was reached at, the framing and nonces its hello set, and the frames both ways.
using System;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace RoborockStandIn
{
    public class Connection
    {
        public readonly TcpClient client;
        public readonly string address;
        public string version = RoborockFrame.cL01;
        public uint connectNonce;
        public uint? ackNonce;
        public volatile bool closed;
        private static uint seq;

        public Connection(TcpClient client, string address)
        {
            this.client = client;
            this.address = address;
        }

        public void send(byte[] data)
        {
            try { lock (this) client.GetStream().Write(data, 0, data.Length); }
            catch (Exception) { close(); }
        }

        public void close()
        {
            closed = true;
            client.Dispose();
        }

        public static uint now()
        {
            return (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        }

        public static uint random()
        {
            return (uint)RandomNumberGenerator.GetInt32(int.MaxValue);
        }

        public static RoborockFrame frame(string version, int protocol, byte[] payload)
        {
            return new RoborockFrame { version = version, seq = Interlocked.Increment(ref seq), random = random(), timestamp = now(), protocol = protocol, payload = payload };
        }

        /// <summary>The RPC a decoded frame carries under dps "101", or null.</summary>
        public static JObject request(RoborockFrame frame)
        {
            try { return JObject.Parse((string)JObject.Parse(Encoding.UTF8.GetString(frame.payload))["dps"][RoborockFrame.pRpcRequest.ToString()]); }
            catch (Exception) { return null; }
        }

        /// <summary>An RPC reply under dps "102".</summary>
        public static byte[] reply(string rpc)
        {
            JObject body = new JObject { { "dps", new JObject { { RoborockFrame.pRpcResponse.ToString(), rpc } } }, { "t", now() } };
            return Encoding.UTF8.GetBytes(body.ToString(Formatting.None));
        }
    }
}
