/*
 * Keeps one TCP connection to a device's local port, runs the hello handshake when the socket
 * connects, then serves RPC calls and pushed updates over it. Link creates the socket; its
 * connected callback queues connect, which tries both frame versions and, once a hello response
 * supplies the ack nonce, marks the client ready and starts pinging. handleRx splits incoming
 * bytes into length-prefixed frames, and handleFrame routes each one either to a waiting rpc
 * caller through the pending and responses tables or to onPush. Shared state is guarded by sync,
 * and a link that falls silent or never answers is dropped and may later be disposed.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Support;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Direct-TCP client for a device on the local network: a hello handshake, then
    /// RPC request/response over the same socket. Connect tries L01 and A01 framing
    /// in turn. Keep-alive ping every 10s.
    /// </summary>
    public class RoborockLocal : IDisposable {
        public const int cPort = 58867;
        public const int cBroadcastPort = 58866;
        /// <summary>
        /// Created per instance, so the nonces connect writes into it belong to this link alone.
        /// </summary>
        readonly RoborockCodec codec;

        public RoborockLocal(string localKey) { codec = new RoborockCodec(localKey); }
        string _address = string.Empty;
        public string address { get { return _address; } }
        void setAddress(string value) { this._address = value; }
        string _version = string.Empty;
        public string version { get { return this._version; } }
        void setVersion(string value) { this._version = value; }
        #region Console
        public Action<string> onConsole;
        public Action<string, Exception> onException;
        #endregion
        #region Connection
        /// <summary>
        /// Guards tcp, readiness, nonces, the receive buffer and the RPC tables; onReady and onPush
        /// are invoked outside it.
        /// </summary>
        readonly object sync = new object();

        SOLNOTECTcp tcp;
        bool _isReady;
        uint connectNonce;
        uint? ackNonce; // set by the receive thread, read by connect
        volatile bool disposed;

        public Action<bool> onReady;
        public Action<JObject> onPush;

        SOLNOTECTimer pingTimer;
        SOLNOTECTimer staleTimer;
        public bool isReady { get { return _isReady; } }
        void setReady(bool value) { this._isReady = value; }
        #endregion
        #region RPC
        readonly List<byte> rxBuffer = new List<byte>();
        /// <summary>
        /// Holds replies keyed by request id. Only ids still in pending are stored, so a reply
        /// arriving after rpc gives up is discarded.
        /// </summary>
        readonly Dictionary<int, JToken> responses = new Dictionary<int, JToken>();
        readonly HashSet<int> pending = new HashSet<int>();
        /// <summary>
        /// Auto-reset and shared by all rpc callers, which is why rpc re-checks responses on a 250
        /// ms poll instead of relying on a single wake-up.
        /// </summary>
        readonly AutoResetEvent responseSignal = new AutoResetEvent(false);
        readonly AutoResetEvent helloSignal = new AutoResetEvent(false);
        DateTime lastRx = DateTime.UtcNow;
        /// <summary>
        /// The hello frame uses seq 1, and makeFrame pre-increments, so later frames start at 2.
        /// </summary>
        uint seq = 1;
        /// <summary>
        /// Pre-incremented in rpc, so the first request id is 10001.
        /// </summary>
        int requestId = 10000;
        #endregion
        public bool Link(string ip) {
            this.onConsole?.Invoke("link " + ip);
            lock (this.sync) {
                if (this.disposed || string.IsNullOrEmpty(ip)) return false;
                if (this.tcp != null && this.address == ip) return true; // already up on this ip

                // The earlier socket, ping timer and buffered bytes are torn down before the new
                // address is recorded.
                this.closeLink();
                this.setAddress(ip);
                this.tcp = new SOLNOTECTcp();
                this.tcp.autoReconnect   = true;
                this.tcp.reconnectDelay  = 30; // on a link failure
                this.tcp.connectTimeout  = 5; // tcp connect attemps
                this.tcp.onConsole       = this.onConsole;
                this.tcp.onException     = this.onException;
                this.tcp.onConnected     = this.handleConnected;
                this.tcp.onDisconnected  = this.handleDisconnected;
                this.tcp.onRx            = this.handleRx;
                return this.tcp.Link(ip, cPort, false);
            }
        }
        /// <summary>Performs an RPC over the open local socket. Returns null on timeout or when the send fails.</summary>
        public JToken rpc(string method, object parameters = null) {
            this.onConsole?.Invoke("rpc " + method);
            // Readiness is only set by a successful handshake, so calls before that or after a
            // disconnect return null without sending.
            if (!this.isReady) return null;

            int id;
            byte[] packet;
            lock (this.sync) {
                id = ++this.requestId;
                // Null parameters become an empty JSON array.
                JObject req = new JObject { { "id", id }, { "method", method }, { "params", JToken.FromObject(parameters ?? new object[0]) } };
                long t = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // The request is serialized to a string and nested under dps key "101", with the
                // send time in seconds as t; that envelope is the plaintext of a general-request
                // frame.
                JObject inner = new JObject { { "dps", new JObject { { RoborockFrame.pRpcRequest.ToString(), req.ToString(Formatting.None) } } }, { "t", t } };
                byte[] message = Encoding.UTF8.GetBytes(inner.ToString(Formatting.None));
                packet = this.codec.encode(this.makeFrame(RoborockFrame.pGeneralRequest, message), true);
                // Registered before sending, so handleFrame already recognizes a reply that
                // arrives right after TxSend.
                this.pending.Add(id);
            }
            try {
                // A null tcp makes the left side null, and ?? true turns that into the same early
                // return as a failed send.
                if (!this.tcp?.TxSend(packet) ?? true) return null;

                // Waits at most 5 seconds. Each pass checks responses under the lock, then sleeps
                // up to 250 ms or until any reply is signalled.
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline) {
                    lock (this.sync) {
                        JToken value;
                        if (this.responses.TryGetValue(id, out value)) return value;
                    }
                    this.responseSignal.WaitOne(250);
                }
                this.onConsole?.Invoke("rpc " + method + " no response");
                return null;
            }
            finally {
                // Runs on every exit path, so ids never linger and a later reply for this id is
                // ignored.
                lock (this.sync) { this.pending.Remove(id); this.responses.Remove(id); }
            }
        }
        # region Connect and handshake
        private void handleConnected() {
            // The handshake is queued to the thread pool, so this callback returns at once instead
            // of waiting up to 5 seconds per version.
            ThreadPool.QueueUserWorkItem(this.connectWorker);
        }

        private void connectWorker(object state) {
            this.connect();
        }

        private void connect() {
            this.onConsole?.Invoke("connect " + this.address);
            SOLNOTECTcp link = this.tcp; // a later Link replaces it, and this handshake then stands down
            try {
                // The version that last succeeded is tried first; otherwise L01 comes before A01.
                foreach (string version in this.version == RoborockFrame.cA01
                    ? new string[] { RoborockFrame.cA01, RoborockFrame.cL01 }
                    : new string[] { RoborockFrame.cL01, RoborockFrame.cA01 }) {
                    lock (this.sync) {
                        if (this.tcp != link) return;
                        // A fresh nonce in 10000..32766 for each attempt, copied into the codec.
                        // The ack nonce is cleared so that only a hello response received after
                        // this point sets it again.
                        this.connectNonce = 10000 + randomNumber() % 22767;
                        this.ackNonce = null;
                        this.codec.connectNonce = this.connectNonce;
                        this.codec.ackNonce = null;
                    }
                    RoborockFrame hello = new RoborockFrame();
                    // Uses seq 1 and the connect nonce as random, with no payload, so the frame is
                    // the 21-byte header plus CRC and needs no keys.
                    hello.version = version; hello.seq = 1; hello.random = this.connectNonce; hello.timestamp = unixNow(); hello.protocol = RoborockFrame.pHelloRequest;
                    // Reset before sending, so a leftover signal from an earlier attempt does not
                    // count as this answer.
                    this.helloSignal.Reset();
                    // A vanished link or a failed send ends the handshake without dropping the
                    // link.
                    if (!link?.TxSend(this.codec.encode(hello, true)) ?? true) return;
                    bool answered = this.helloSignal.WaitOne(5000);
                    if (this.tcp != link) { if (answered) this.helloSignal.Set(); return; } // that answer was the new link's
                    // Success needs both the signal and an ack nonce from the hello response;
                    // otherwise the next version is tried.
                    if (answered && this.ackNonce.HasValue) {
                        lock (this.sync) { this.setVersion(version); this.codec.ackNonce = this.ackNonce; this.setReady(true); } //  set the pair last, after all prerequisites are valid
                        this.onConsole?.Invoke("local " + this.address + " up on " + version);
                        this.startPing();
                        this.onReady?.Invoke(true);
                        return;
                    }
                }
                this.onConsole?.Invoke("local " + this.address + " no hello response on any version");
                // Neither version answered, so the link is closed and scheduled for disposal.
                this.dropStale();
            }
            catch (Exception e) { this.onException?.Invoke("local connect", e); }
        }

        private void handleDisconnected() {
            this.onConsole?.Invoke("local " + this.address + " closed");

            // Captured before clearing, so onReady(false) is raised only when the link had been
            // ready.
            bool ready = this.isReady;

            lock (this.sync) {
                this.setReady(false);     // stop accepting RPCs
                this.rxBuffer.Clear();         // no partial across a reconnect
            }
            this.stopPing();

            if (ready) this.onReady?.Invoke(false);
        }

        private void handleRx(byte[] b) {
            this.onConsole?.Invoke(string.Format("local rx {0}B", b.Length));
            // Everything below, including handleFrame, runs under sync, and that is what protects
            // pending and responses during frame handling.
            lock (this.sync) {
                this.lastRx = DateTime.UtcNow;
                this.rxBuffer.AddRange(b);

                // Each frame is a 4-byte big-endian length followed by that many bytes. Example:
                // 59 buffered bytes with length 55 yield one frame and leave nothing; with only 40
                // buffered, the loop waits for more data.
                while (this.rxBuffer.Count >= 4) {
                    byte[] all = this.rxBuffer.ToArray();
                    int length = (int) RoborockCodec.read32(all, 0);
                    // A length over 64 KiB (or negative, top bit set) means the stream is out of
                    // step, and the only recovery is dropping the buffer.
                    if (length > 65536 || length < 0) { this.rxBuffer.Clear(); return; } // desynced, drop everything

                    if (all.Length < 4 + length) return;

                    // The frame is removed before decoding, so a frame that fails CRC or
                    // decryption is skipped, not retried.
                    this.rxBuffer.RemoveRange(0, 4 + length);
                    this.handleFrame(this.codec.decode(all, 4, length));
                }
            }
        }

        private void handleFrame(RoborockFrame frame) {
            this.onConsole?.Invoke(string.Format("local frame protocol={0}", frame?.protocol));
            if (frame == null) return;

            if (frame.protocol == RoborockFrame.pHelloResponse) {
                // The device's nonce arrives in the random field of the hello response; connect
                // reads it after the signal.
                this.ackNonce = frame.random;
                this.helloSignal.Set();
                return;
            }
            // Body-less frames other than hello responses carry nothing to route; handleRx has
            // already updated lastRx.
            if (frame.payload == null || frame.payload.Length == 0) return;

            try {
                JObject body = JObject.Parse(Encoding.UTF8.GetString(frame.payload));
                JObject dps = body["dps"] as JObject;
                if (dps == null) return;

                // An RPC reply is a JSON string under dps key "102". Its id picks the waiting rpc
                // call, which gets result, or an object wrapping error when result is absent. A
                // missing id reads as 0, which rpc never issues since ids start at 10001.
                string inner = RoborockCodec.text(dps[RoborockFrame.pRpcResponse.ToString()]);
                if (inner != null) {
                    JObject envelope = JObject.Parse(inner);
                    int id = (int?) envelope["id"] ?? 0;
                    if (this.pending.Contains(id)) {
                        this.responses[id] = envelope["result"] ?? new JObject { { "error", envelope["error"] } };
                    }
                    // Set for every reply, even an unmatched one, so waiting callers re-check
                    // promptly.
                    this.responseSignal.Set();
                    return;
                }

                Action<JObject> push = this.onPush; // unsolicited device update
                if (push != null) {
                    // Queued to the thread pool so the handler does not run while handleRx holds
                    // sync.
                    ThreadPool.QueueUserWorkItem(delegate { push(dps); });
                }
            }
            catch (Exception e) { this.onException?.Invoke("local decode", e); }
        }

        private RoborockFrame makeFrame(int protocol, byte[] payload) {
            RoborockFrame frame = new RoborockFrame();
            // Before a handshake has chosen a version, frames fall back to L01.
            frame.version   = this.version.Length > 0 ? this.version : RoborockFrame.cL01;
            frame.seq       = ++this.seq;
            // A new random and the current timestamp for each frame give every A01 frame its own
            // IV.
            frame.random    = randomNumber();
            frame.timestamp = unixNow();
            frame.protocol  = protocol;
            frame.payload   = payload;
            return frame;
        }
        #endregion
        #region Keep-alive
        private void dropStale() {
            this.onConsole?.Invoke("local stale, dropping " + this.address);
            // Address and readiness are captured before closeLink resets them, for the log message
            // and the onReady(false) decision.
            string stale = this.address;
            bool ready = this.isReady;
            lock (this.sync) {
                this.closeLink();
                // Clearing the address defeats Link's same-ip shortcut, so a later Link to this ip
                // builds a fresh socket.
                this.setAddress(string.Empty);
                this.staleTimer?.Dispose();
                // Any earlier stale timer is replaced. When this one fires, the whole client is
                // disposed unless it has become ready again, and no timer is started once
                // disposed.
                this.staleTimer = this.disposed ? null : new SOLNOTECTimer(delegate {
                    if (!this.isReady) {
                        this.onConsole?.Invoke("timer destroy dead local " + stale);
                        this.Dispose();
                    }
                }, 60, false, false);
            }

            if (ready) this.onReady?.Invoke(false);
        }
        private void startPing() {
            // Resets the silence clock so the 35-second check counts from readiness, not from the
            // last byte of an earlier link.
            this.lastRx = DateTime.UtcNow;
            this.stopPing();
            this.pingTimer = new SOLNOTECTimer(this.ping, 10, true, false);
        }
        private void stopPing() { this.pingTimer?.Dispose(); this.pingTimer = null; }

        private void ping() {
            this.onConsole?.Invoke("ping " + this.address);
            // Ticks that arrive after the link went down do nothing.
            if (!this.isReady) return;

            // Tear down a link that has gone quiet instead of pinging it forever.
            if ((DateTime.UtcNow - this.lastRx).TotalSeconds > 35) { this.onConsole?.Invoke("local " + this.address + " no response"); this.dropStale(); return; }

            byte[] packet;
            // Built under sync because makeFrame advances seq; ping frames have no body, so only
            // the header and CRC are sent.
            lock (this.sync) { packet = this.codec.encode(this.makeFrame(RoborockFrame.pPingRequest, null), true); }
            this.tcp?.Tx(packet);
        }


        #endregion
        #region Class
        static uint unixNow() { return (uint) DateTimeOffset.UtcNow.ToUnixTimeSeconds(); }

        /// <summary>
        /// Uses a new generator per call, and the top bit is masked off, giving values in
        /// 0..2147483647.
        /// </summary>
        static uint randomNumber() {
            byte[] buffer = new byte[4];
            using (var rng = System.Security.Cryptography.RandomNumberGenerator.Create()) { rng.GetBytes(buffer); }
            return RoborockCodec.read32(buffer, 0) & 0x7FFFFFFF; // positive
        }

        /// <summary>
        /// Callers hold sync. This leaves the instance unready, with no socket, ping timer or
        /// buffered bytes, but keeps the address.
        /// </summary>
        private void closeLink() {
            this.stopPing();
            this.tcp?.Dispose(); this.tcp = null;
            this.setReady(false);
            this.rxBuffer.Clear();
        }
        public void Dispose() {
            this.onConsole?.Invoke("local " + this.address + " disposed");
            // Volatile and set before taking the lock, so Link and dropStale see it at once and
            // start no new socket or timer.
            this.disposed = true;
            lock (this.sync) { this.staleTimer?.Dispose(); this.closeLink(); }
        }
        #endregion
    }
}
