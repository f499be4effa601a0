// Stand-in for the maker's SDK class SOLNOTEC.Support.SOLNOTECMqtt: an MQTT 3.1.1 client over a
// transport it is handed (CONNECT/CONNACK, SUBSCRIBE, PUBLISH at QoS 0, PINGREQ keep-alive,
// DISCONNECT).
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;

namespace SOLNOTEC.Support
{
    public class SOLNOTECMqtt : IDisposable
    {
        // What onRefused gets for bad credentials or no authorisation, and when no CONNACK comes.
        public const string authScheme = "refused: bad user name or password, or not authorised";
        public const string timeoutString = "refused: no CONNACK in time";
        private const int connackSeconds = 10;

        public Action<string> onConsole;
        public Action<string, Exception> onException;
        public Action onReady;
        public Action<string, byte[]> onMessageBytes;
        public Action<string> onRefused;
        public Action<string> onClosed;
        public string clientId = string.Empty;
        public string username = string.Empty;
        public string password = string.Empty;
        public int keepAlive = 60;

        private Func<byte[], bool> send;
        private Action close;
        private readonly List<byte> rx = new List<byte>();
        private Timer pinger;
        private Timer connackTimer;
        private int packetId;
        private volatile bool ready;

        public bool isReady { get { return ready; } }

        public void LinkTransport(Func<byte[], bool> send, Action close)
        {
            this.send = send;
            this.close = close;
        }

        /// <summary>The transport is up: say CONNECT (clean session, user name and password).</summary>
        public void transportOpened()
        {
            onConsole?.Invoke("mqtt connect " + clientId);
            ready = false;
            lock (rx) rx.Clear();
            List<byte> body = new List<byte>(text("MQTT")) { 4, 0xC2, (byte)(keepAlive >> 8), (byte)keepAlive };
            body.AddRange(text(clientId));
            body.AddRange(text(username));
            body.AddRange(text(password));
            connackTimer?.Dispose();
            connackTimer = new Timer(delegate { if (!ready) onRefused?.Invoke(timeoutString); }, null, connackSeconds * 1000, Timeout.Infinite);
            write(0x10, body);
        }

        public void transportReceived(byte[] data)
        {
            lock (rx)
            {
                rx.AddRange(data);
                while (rx.Count >= 2)
                {
                    // Remaining length: 7 bits a byte, high bit set while more follow.
                    int length = 0, shift = 0, at = 1;
                    while (true)
                    {
                        if (at >= rx.Count) return;
                        byte b = rx[at++];
                        length |= (b & 0x7F) << shift;
                        shift += 7;
                        if ((b & 0x80) == 0) break;
                    }
                    if (rx.Count < at + length) return;
                    byte header = rx[0];
                    byte[] packet = rx.GetRange(at, length).ToArray();
                    rx.RemoveRange(0, at + length);
                    handle(header, packet);
                }
            }
        }

        private void handle(byte header, byte[] packet)
        {
            switch (header >> 4)
            {
                case 2:     // CONNACK
                    connackTimer?.Dispose();
                    int code = packet.Length > 1 ? packet[1] : 255;
                    if (code != 0)
                    {
                        onConsole?.Invoke("mqtt connack " + code);
                        onRefused?.Invoke(code == 4 || code == 5 ? authScheme : "refused: code " + code);
                        return;
                    }
                    ready = true;
                    pinger?.Dispose();
                    pinger = new Timer(delegate { write(0xC0, new List<byte>()); }, null, keepAlive * 1000, keepAlive * 1000);
                    onReady?.Invoke();
                    break;
                case 3:     // PUBLISH
                    int topicLength = (packet[0] << 8) | packet[1];
                    string topic = Encoding.UTF8.GetString(packet, 2, topicLength);
                    int start = 2 + topicLength + (((header >> 1) & 3) > 0 ? 2 : 0);   // a packet id only above QoS 0
                    byte[] payload = new byte[packet.Length - start];
                    Buffer.BlockCopy(packet, start, payload, 0, payload.Length);
                    try { onMessageBytes?.Invoke(topic, payload); }
                    catch (Exception ex) { onException?.Invoke("mqtt message", ex); }
                    break;
            }
        }

        public bool Subscribe(string topic, int qos)
        {
            onConsole?.Invoke("mqtt subscribe " + topic);
            List<byte> body = new List<byte>(nextId());
            body.AddRange(text(topic));
            body.Add((byte)qos);
            return write(0x82, body);
        }

        public bool PublishBytes(string topic, byte[] payload, int qos, bool retain)
        {
            if (!ready) return false;
            List<byte> body = new List<byte>(text(topic));
            if (qos > 0) body.AddRange(nextId());
            body.AddRange(payload);
            return write(0x30 | (qos << 1) | (retain ? 1 : 0), body);
        }

        public void Close()
        {
            onConsole?.Invoke("mqtt close");
            if (ready) write(0xE0, new List<byte>());
            stop();
            close?.Invoke();
            onClosed?.Invoke("closed");
        }

        private void stop()
        {
            ready = false;
            pinger?.Dispose();
            connackTimer?.Dispose();
        }

        // A write the transport can't take means the link is gone.
        private bool write(int header, List<byte> body)
        {
            List<byte> packet = new List<byte> { (byte)header };
            int length = body.Count;
            do
            {
                byte b = (byte)(length & 0x7F);
                length >>= 7;
                packet.Add(length > 0 ? (byte)(b | 0x80) : b);
            } while (length > 0);
            packet.AddRange(body);
            if (send != null && send(packet.ToArray())) return true;
            if (ready) { stop(); onClosed?.Invoke("transport lost"); }
            return false;
        }

        private byte[] nextId()
        {
            int id = Interlocked.Increment(ref packetId) % 65535 + 1;
            return new byte[] { (byte)(id >> 8), (byte)id };
        }

        private static byte[] text(string value)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(value ?? string.Empty);
            List<byte> result = new List<byte> { (byte)(bytes.Length >> 8), (byte)bytes.Length };
            result.AddRange(bytes);
            return result.ToArray();
        }

        public void Dispose()
        {
            stop();
        }
    }
}
