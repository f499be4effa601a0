/*
 * Links a Roborock account and keeps each of its vacuums reachable. Link loads a saved token,
 * signs in with an emailed code when the cloud asks for one, reads the home's devices into
 * Devices, and then starts the cloud MQTT client, the UDP discovery listener, a local session per
 * addressed vacuum and periodic polling. Every call to a vacuum goes through send, which prefers a
 * ready local session and falls back to a cloud rpc whose reply mqttMessage matches by id. The
 * dictionaries and the MQTT fields are shared across timer, socket and pool threads and are
 * guarded by _dictl. onAdd fires at most once per vacuum created in this run, from a full poll, a
 * first push or the cloud timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Roborock account: sign-in, home data, a local session to each vacuum and cloud MQTT rpc
    /// for a vacuum without a local session. Every vacuum on the account is shared.
    /// </summary>
    public class SOLNOTECRoborock : SOLNOTECBaseActions
    {
        #region private variables

        /// <summary>
        /// Serializes whole Link calls; per-item state uses _dictl instead, so callbacks are never
        /// blocked behind a sign-in.
        /// </summary>
        private readonly object _lock = new object();
        private readonly object _dictl = new object();      // guards the per-vacuum dictionaries
        private readonly RoborockCloud cloud = new RoborockCloud();
        /// <summary>
        /// Local sessions and frame codecs keyed by duid; a codec is rebuilt on every updateDevice,
        /// and a session is dropped when its vacuum's local key changes.
        /// </summary>
        private readonly Dictionary<string, RoborockLocal> local = new Dictionary<string, RoborockLocal>();
        private readonly Dictionary<string, RoborockCodec> codecs = new Dictionary<string, RoborockCodec>();

        private SOLNOTECMqtt mqtt;                    // the shared CLOUD MQTT client (one / account)
        private SOLNOTECTcp mqttTcp;
        private SOLNOTECTimer mqttRetry;

        /// <summary>
        /// Replies are stored here only for ids still listed in pendingIds, so a reply arriving
        /// after its request gave up is discarded.
        /// </summary>
        private readonly Dictionary<int, JToken> pending = new Dictionary<int, JToken>();   // cloud rpc’s awaiting their reply
        /// <summary>
        /// One auto-reset signal is shared by every waiting request, so a waiter can miss a Set
        /// taken by another; waiters therefore also poll on a short timeout.
        /// </summary>
        private readonly AutoResetEvent pendingSignal = new AutoResetEvent(false);
        private readonly HashSet<int> pendingIds = new HashSet<int>();
        /// <summary>
        /// Set when the broker rejects the credentials; it stops the retry timer until startMqtt
        /// clears it.
        /// </summary>
        private bool mqttRefused;
        private SOLNOTECTimer cloudTimer;

        private SOLNOTECPolling polling;
        private SOLNOTECUdpListener discovery;
        /// <summary>
        /// Volatile because Dispose does not take _lock and callbacks on other threads must see it
        /// at once.
        /// </summary>
        private volatile bool disposed;
        /// <summary>
        /// Duids that have delivered at least one push in this run.
        /// </summary>
        private readonly HashSet<string> pushedDevices = new HashSet<string>();
        /// <summary>
        /// Duids created during this run whose onAdd has not fired yet; announceDevice removes each
        /// at most once.
        /// </summary>
        private readonly HashSet<string> addedDevices = new HashSet<string>();
        /// <summary>
        /// Ids are pre-incremented, so the first cloud rpc uses 20001.
        /// </summary>
        private int cloudId = 20000;
        /// <summary>
        /// Also pre-incremented: the first cloud frame carries seq 2.
        /// </summary>
        private uint seqn = 1;

        #endregion

        #region conf

        private Dictionary<string, RoborockVacuum> devices = new Dictionary<string, RoborockVacuum>();
        public Dictionary<string, RoborockVacuum> Devices { get { return devices; } }

        private bool refused = false;
        public bool wasRefused { get { return refused; } }
        private void setWasRefused(bool value) { refused = value; }

        private bool sent = false;
        public bool codeSent { get { return sent; } }
        private void setCodeSent(bool value) { sent = value; }

        /// <summary>Called with the account token to save.</summary>
        public Action<string> onToken;

        /// <summary>An alert raised by a vacuum.</summary>
        public Action<RoborockVacuum, string> onAlert;

        public Action<string> onCodeSent;

        /// <summary>
        /// True only while a client exists and reports ready; stopMqtt nulls the client, which
        /// makes this false immediately.
        /// </summary>
        public bool isMqttReady { get { return mqtt != null && mqtt.isReady; } }
        public bool mqttWasRefused { get { return mqttRefused; } }

        /// <summary>The cloud session.</summary>
        public RoborockSession session { get { return cloud.session; } }

        /// <summary>The cloud base address.</summary>
        public string cloudAddress { get { return cloud.cloudAddress; } set { cloud.cloudAddress = value ?? String.Empty; } }

        public SOLNOTECRoborock() { }

        #endregion

        #region implementation

        /// <summary>Hand one console sink to the cloud, the MQTT client and the vacuums.</summary>
        public void setConsole(Action<string> console)
        {
            onConsole = console;
            onConsole?.Invoke("setConsole Roborock");
            cloud.onConsole = console;
            if (mqtt != null) mqtt.onConsole = console;
            if (mqttTcp != null) mqttTcp.onConsole = console;
            // Iterates the shared dictionaries under _dictl so an updateDevice or pingDevice
            // running at the same time cannot change them mid-loop.
            lock (_dictl)
            {
                foreach (RoborockLocal l in local.Values) l.onConsole = console;
                foreach (RoborockVacuum v in this.Devices.Values) v.onConsole = console;
            }
        }

        /// <summary>Sign in (with an emailed code when one is needed) and read the account’s
        /// vacuums. `saved` is a token given earlier by onToken.</summary>
        public bool Link(string email, string code, string saved = "")
        {
            onConsole?.Invoke("Link " + email);
            lock (_lock)
            {
                // Link returns false after Dispose instead of starting sessions and timers that
                // would never be stopped.
                if (disposed) return false;
                try
                {
                    onBegin?.Invoke();
                    // Both flags are cleared for each attempt; signIn sets them again when a code
                    // is sent or the login is refused.
                    setWasRefused(false);
                    setCodeSent(false);
                    cloud.onConsole = onConsole;
                    cloud.onException = onException;
                    // Restores the session from the saved token; with no usable token the cloud
                    // reports needsCode and a sign-in is needed first.
                    cloud.load(saved, (email ?? String.Empty).Trim());

                    // A false signIn means either a code was just emailed or the login failed;
                    // either way linking stops here until the caller retries with the code.
                    if (cloud.needsCode && !signIn(code))
                    {
                        return false;
                    }
                    // A failed home read with needsCode now set means the saved token was
                    // rejected; the cleared state is saved before one more sign-in, and any other
                    // failure is reported as an error.
                    if (!cloud.readHome())                              // token not valid any more: one fresh code
                    {
                        if (cloud.needsCode)
                        {
                            saveToken();
                            if (!signIn(code) || !cloud.readHome()) return false;
                        }
                        else
                        {
                            onError?.Invoke("Roborock error: " + cloud.lastError);
                            return false;
                        }
                    }

                    // The token is saved again because signIn or readHome may have refreshed it.
                    saveToken();
                    // Rechecked because a Dispose on another thread may have run during the
                    // network calls above.
                    if (disposed) return false;
                    isLinked = true;
                    isOnline = true;
                    // The vacuums are registered before MQTT starts so that mqttReady subscribes a
                    // topic for each of them.
                    foreach (RoborockDeviceInfo info in cloud.session.devices) updateDevice(info);
                    cloudTimer?.Dispose();
                    // The timer calls cloudTimeout, which announces vacuums that neither a full
                    // poll nor a first push has announced.
                    cloudTimer = new SOLNOTECTimer(cloudTimeout, 30, false, false);
                    startMqtt();
                    startListener();
                    // Only vacuums with a known address get a local session now; the others are
                    // reached through the cloud until discovery supplies an address.
                    foreach (RoborockVacuum vacuum in snapshot())
                    {
                        if (vacuum.info.ip.Length > 0) pingDevice(vacuum);
                    }
                    startPolling();
                    return true;
                }
                catch (Exception ex)
                {
                    onException?.Invoke("Roborock error: ", ex);
                    return false;
                }
            }
        }

        /// <summary>Sign in with the given code when it is new; otherwise ask the cloud to email a
        /// fresh code. Returns true only when signed in.</summary>
        private bool signIn(string code)
        {
            onConsole?.Invoke("signIn");
            code = (code ?? String.Empty).Trim();
            // A code equal to lastCode has already been tried, so it is skipped and a fresh code
            // is requested instead.
            if (code.Length > 0 && code != cloud.session.lastCode)
            {
                bool ok = cloud.signIn(code);
                // The code is recorded when it is accepted or refused, so the same code is never
                // submitted twice; the token is saved so lastCode survives a restart.
                if (ok || cloud.wasRefused) { cloud.session.lastCode = code; saveToken(); }
                if (ok) return true;
                // A failure that is not a refusal, such as a network error, is reported without
                // emailing a new code.
                if (!cloud.wasRefused)
                {
                    onError?.Invoke("Roborock error: " + cloud.lastError);
                    return false;
                }
                onConsole?.Invoke("gave up sending the code: " + cloud.lastError);
            }
            // Reached with no code, a reused code or a refused code: a new code is requested.
            if (cloud.sendCode())
            {
                setCodeSent(true);
                onCodeSent?.Invoke(cloud.session.email);
                onError?.Invoke("Roborock sent a verification code to " + cloud.session.email + " — type it with your 4-digit PIN to finish the linking");
                // Returns false even though the code was sent, because linking only finishes when
                // Link is called again with the emailed code.
                return false;
            }
            // Only a refused code request marks the account as refused and raises onInvalidLogin.
            setWasRefused(cloud.wasRefused);
            if (wasRefused) onInvalidLogin?.Invoke();
            onError?.Invoke("Roborock error: " + cloud.lastError);
            return false;
        }

        /// <summary>hand the account token back</summary>
        private void saveToken()
        {
            onConsole?.Invoke("saveToken");
            // A failure in the receiver is reported but not rethrown, so Link and the discovery
            // handlers carry on.
            try { onToken?.Invoke(cloud.save()); } catch (Exception ex) { onException?.Invoke("saveToken", ex); }
        }

        /// <summary>Create or update one vacuum from the account’s device list.</summary>
        private void updateDevice(RoborockDeviceInfo info)
        {
            onConsole?.Invoke("updateDevice " + info.name + " " + info.model + " " + info.pv);
            // An empty model passes this check; only a non-empty model without the expected prefix
            // is rejected.
            if (!info.model.StartsWith(RoborockInfo.modelStart, StringComparison.OrdinalIgnoreCase) && info.model.Length > 0)
            {
                onError?.Invoke("Roborock " + info.name + " (" + info.productName + " " + info.model + ") isn’t a robot vacuum this driver controls");
                return;
            }
            // Only vacuums using protocol version cV1 are accepted, because the codec and frames
            // here are built for that version.
            if (info.pv != RoborockFrame.cV1)
            {
                onError?.Invoke("Roborock " + info.name + " (" + info.productName + " " + info.model + ", " + info.pv + ") uses a protocol this driver doesn’t talk yet");
                return;
            }
            // new Uri throws on a relative or malformed cloudAddress, and the exception reaches
            // Link's catch.
            if (info.ip.Length == 0 && cloudAddress.Length > 0) info.ip = new Uri(cloudAddress).Host;      // cloud mock: it is also the local endpoint

            RoborockVacuum vacuum;
            RoborockLocal staleLocal = null;
            bool added = false;
            lock (_dictl)
            {
                if (!this.Devices.TryGetValue(info.duid, out vacuum))
                {
                    vacuum = new RoborockVacuum(info);
                    this.Devices[info.duid] = vacuum;
                    added = true;
                }
                else
                {
                    // With a changed local key the old session is removed under the lock but
                    // disposed after it, so pingDevice then builds a new session with the new key.
                    if (vacuum.info.localKey != info.localKey && local.TryGetValue(info.duid, out staleLocal)) local.Remove(info.duid);
                    vacuum.setInfo(info);
                }
                // The codec is replaced on every update so cloud frames always use the current
                // local key.
                codecs[info.duid] = new RoborockCodec(info.localKey);
            }
            if (staleLocal != null) staleLocal.Dispose();       // its key changed
            vacuum.onConsole = onConsole;
            vacuum.onException = onException;
            // The callbacks are rewired on every update, so a vacuum that already existed also
            // picks up the current handlers.
            vacuum.onAlert = delegate (RoborockVacuum v, string msg) { onAlert?.Invoke(v, msg); };
            // Ties the vacuum's own calls to this account's send, so a vacuum uses its local
            // session or the cloud in the same way as polling does.
            vacuum.send = delegate (string m, object p) { return send(vacuum, m, p); };
            vacuum.onChanged = delegate (RoborockVacuum v) { onUpdate?.Invoke(v); };
            // Only vacuums first seen in this run are queued for onAdd.
            if (added) lock (_dictl) addedDevices.Add(vacuum.duid);
        }

        private List<RoborockVacuum> snapshot()
        {
            // A copy taken under the lock, so callers can iterate and make slow network calls
            // without holding _dictl.
            lock (_dictl) return this.Devices.Values.ToList();
        }

        /// <summary>Open (or reuse) the local session to one vacuum.</summary>
        private void pingDevice(RoborockVacuum vacuum)
        {
            onConsole?.Invoke("pingDevice " + vacuum.Name + " ip:" + vacuum.info.ip);
            if (disposed) return;
            RoborockLocal link;
            lock (_dictl)
            {
                // One session per duid is created and then reused; Link below runs on every call,
                // so a new address takes effect on the existing session.
                if (!local.TryGetValue(vacuum.duid, out link))
                {
                    link = new RoborockLocal(vacuum.info.localKey);
                    link.onConsole = this.onConsole;
                    link.onException = this.onException;
                    // When a session becomes ready, a full read runs on the pool so the socket
                    // callback is not blocked by rpc round trips.
                    link.onReady = delegate (Boolean r) { if (r) ThreadPool.QueueUserWorkItem(delegate { pollDevice(vacuum, true); }); };
                    link.onPush = delegate (JObject values) { pushValues(vacuum, values); };
                    this.local[vacuum.duid] = link;
                }
            }
            // The address is set before connecting so the vacuum shows the address being tried.
            vacuum.Address = vacuum.info.ip;
            link.Link(vacuum.info.ip);
        }

        private RoborockLocal localSession(RoborockVacuum vacuum)
        {
            // Returns a session only when it is ready; otherwise send falls back to the cloud.
            lock (_dictl) return local.TryGetValue(vacuum.duid, out RoborockLocal l) && l.isReady ? l : null;
        }

        private void startListener()
        {
            onConsole?.Invoke("startListener");
            // The listener is created once per instance; later Link calls keep the existing one.
            if (discovery != null || disposed) return;
            discovery = new SOLNOTECUdpListener(RoborockLocal.cBroadcastPort);
            discovery.onConsole = this.onConsole;
            discovery.onException = this.onException;
            discovery.onDataBytes = discoverRecv;
            discovery.Start();
        }

        #endregion

        #region cloud MQTT

        private void startMqtt()
        {
            onConsole?.Invoke("startMqtt " + cloud.session.mqtt);
            try
            {
                // Any previous client and transport are closed first, so the account never has two
                // MQTT connections.
                stopMqtt();
                mqttRefused = false;
                // A session without an MQTT address leaves cloud rpc unavailable, and sendCloud
                // then returns null.
                if (string.IsNullOrEmpty(cloud.session.mqtt) || disposed) return;

                SOLNOTECTcp t = new SOLNOTECTcp();
                t.useTls = cloud.mqttTls;
                t.tlsHost = cloud.mqttHost;
                t.autoReconnect = true;
                t.reconnectDelay = 60;
                t.connectTimeout = 10;
                t.onConsole = onConsole;
                t.onException = onException;

                SOLNOTECMqtt client = new SOLNOTECMqtt();
                // The "N" format gives 32 hex digits with no dashes; the first 16 become the
                // client id, so each start uses a new id.
                client.clientId = Guid.NewGuid().ToString("N").Substring(0, 16);
                client.username = cloud.mqttUser;
                client.password = cloud.mqttPass;
                client.keepAlive = 45;
                client.onConsole = onConsole;
                client.onException = onException;
                client.onReady = mqttReady;
                client.onMessageBytes = mqttMessage;
                // Every refusal goes to mqttConnect, which marks the account refused only for the
                // credentials reason.
                client.onRefused = delegate (string why) { mqttConnect(t, why); };
                client.onClosed = mqttClosed;
                // The client writes through the transport, and the transport feeds received bytes
                // and connection events back to the client.
                client.LinkTransport(t.sendbyte, t.Closesend);
                t.onConnected = client.transportOpened;
                t.onRx = client.transportReceived;
                // The transport is captured so mqttTransport can ignore events from one that
                // stopMqtt has already replaced.
                t.onDisconnected = delegate { mqttTransport(t); };

                // Both fields are published together under the lock so the retry handlers compare
                // against a consistent pair.
                lock (_dictl) { mqttTcp = t; mqtt = client; }
                t.Link(cloud.mqttHost, cloud.mqttPort, false);
            }
            catch (Exception ex)
            {
                onException?.Invoke("Roborock cloud mqtt error:", ex);
            }
        }

        // the link is up: subscribe every vacuum's response topic, then look up the vacuums' addresses

        private void mqttReady()
        {
            onConsole?.Invoke("mqttReady");
            // Responses from each vacuum arrive on its own topic, which is subscribed on every
            // ready event, including after a reconnect.
            foreach (RoborockVacuum v in snapshot()) mqtt?.Subscribe(cloud.topicOut(v.duid), 0);
            // Discovery runs on the pool because each sendCloud call can block for up to 10
            // seconds while waiting for this same client to deliver its reply.
            ThreadPool.QueueUserWorkItem(cloudDiscovery);
        }

        private void mqttClosed(string why)
        {
            onConsole?.Invoke("mqttClosed " + why);
        }

        private void mqttConnect(SOLNOTECTcp tcp, string failure)
        {
            onConsole?.Invoke("mqttConnect " + failure);
            if (failure != SOLNOTECMqtt.authScheme) return;      // no CONNACK in time is network trouble, not the credentials

            // Once refused, the transport is no longer reconnected until startMqtt runs again.
            mqttRefused = true;
            onError?.Invoke("Roborock cloud mqtt: " + failure + " — check the account credentials");
        }
        private void mqttTransport(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("mqttTransport");
            lock (_dictl)
            {
                // Events from a replaced transport, after Dispose, or after a credentials refusal
                // schedule nothing.
                if (disposed || mqttRefused || tcp != mqttTcp) return;

                mqttRetry?.Dispose();
                // Replacing the timer keeps at most one pending reconnect.
                mqttRetry = new SOLNOTECTimer(delegate { mqttReconnect(tcp); }, 60, false, false);
            }
        }

        private void mqttReconnect(SOLNOTECTcp tcp)
        {
            onConsole?.Invoke("mqttReconnect");
            lock (_dictl)
            {
                // The same checks are repeated when the timer fires, because the client may have
                // come back or been replaced in the meantime.
                if (disposed || mqttRefused || tcp != mqttTcp || isMqttReady) return;
                tcp.Link(cloud.mqttHost, cloud.mqttPort, false);
            }
        }

        /// <summary>Decode one cloud message: an rpc reply wakes the request waiting for it,
        /// anything else is applied as a push.</summary>
        private void mqttMessage(string topic, byte[] payload)
        {
            onConsole?.Invoke("mqttMessage " + topic + " payload:" + (payload != null ? payload.Length : 0));
            // The vacuum is picked by the duid at the end of the topic; messages for unknown
            // vacuums are dropped.
            RoborockVacuum vacuum = snapshot().FirstOrDefault(d => topic.EndsWith(d.duid));
            if (vacuum == null) return;
            try
            {
                RoborockCodec codec;
                lock (_dictl) codecs.TryGetValue(vacuum.duid, out codec);
                // Without a codec for the vacuum the frame cannot be decoded, and the message is
                // ignored.
                RoborockFrame frame = codec != null ? codec.decode(payload, 0, payload.Length) : null;
                if (frame == null || frame.payload == null || frame.payload.Length == 0) return;
                // Data points sit under "dps"; a payload without that object is ignored.
                JObject body = JObject.Parse(Encoding.UTF8.GetString(frame.payload))["dps"] as JObject;
                if (body == null) return;
                string reply = RoborockCodec.text(body[RoborockFrame.pRpcResponse.ToString()]);   // an rpc reply embedded as a JSON string under "102"
                if (reply != null)
                {
                    JObject inner = JObject.Parse(reply);
                    // A reply without an id maps to 0, which no request uses, because ids start
                    // above 20000.
                    int id = (int?)inner["id"] ?? 0;
                    lock (_dictl)
                    {
                        // An error reply is wrapped as an object with an "error" key, so send
                        // turns it into null just as it does for a local error.
                        if (pendingIds.Contains(id))
                            pending[id] = inner["result"] ?? new JObject { { "error", inner["error"] } };
                    }
                    // The signal is set even for an unknown id; waiters recheck their own id, so
                    // an extra wake is harmless.
                    pendingSignal.Set();
                    return;
                }
                pushValues(vacuum, body);
            }
            catch (Exception ex)
            {
                onException?.Invoke("mqttMessage error:", ex);
            }
        }

        /// <summary>One cloud rpc: a fresh id, a random value, the framed envelope published to the
        /// vacuum; waits up to 10 s for its reply.</summary>
        private JToken sendCloud(RoborockVacuum vacuum, string method, object parameters)
        {
            onConsole?.Invoke("sendCloud " + vacuum.Name + " method:" + method);
            if (!isMqttReady) return null;
            int id;
            byte[] body;
            // The id, sequence number and pending registration are taken under one lock, so
            // concurrent calls never share an id.
            lock (_dictl)
            {
                if (!codecs.TryGetValue(vacuum.duid, out RoborockCodec codec)) return null;
                id = ++cloudId;
                uint t = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                // Null parameters become an empty array, so the request always carries a params
                // list.
                JObject rpc = new JObject { { "id", id }, { "method", method }, { "params", JToken.FromObject(parameters ?? new object[0]) } };
                // The rpc travels as a compact JSON string under the request protocol's key in
                // "dps", with the same timestamp as the frame.
                JObject envelope = new JObject { { "dps", new JObject { { RoborockFrame.pRpcRequest.ToString(), rpc.ToString(Formatting.None) } } }, { "t", t } };
                RoborockFrame frame = new RoborockFrame
                {
                    version = RoborockFrame.cV1,
                    seq = ++seqn,
                    random = nextRandom(),
                    timestamp = t,
                    protocol = RoborockFrame.pRpcRequest,
                    payload = Encoding.UTF8.GetBytes(envelope.ToString(Formatting.None))
                };
                body = codec.encode(frame, false);
                // The id is registered before publishing, so a reply that arrives before the wait
                // begins is still stored.
                pendingIds.Add(id);
            }
            try
            {
                // A missing client or a failed publish gives null at once, without waiting.
                if (!(mqtt?.PublishBytes(cloud.topicIn(vacuum.duid), body, 0, false) ?? false)) return null;
                DateTime deadline = DateTime.UtcNow.AddSeconds(10);
                // Each 250 ms wait ends early on the shared signal, so a 10 s timeout means at
                // most about 40 checks of pending.
                while (DateTime.UtcNow < deadline)
                {
                    lock (_dictl) if (pending.TryGetValue(id, out JToken answer)) return answer;
                    pendingSignal.WaitOne(250);
                }
                return null;
            }
            finally
            {
                // The id is removed on every exit, so a late reply is neither stored nor left in
                // the dictionary.
                lock (_dictl) { pendingIds.Remove(id); pending.Remove(id); }
            }
        }

        private void stopMqtt()
        {
            SOLNOTECMqtt client;
            SOLNOTECTcp tcp;
            lock (_dictl)
            {
                // The retry timer is disposed first, and because mqttTcp becomes null, any retry
                // already running fails its transport check.
                mqttRetry?.Dispose();
                mqttRetry = null;
                client = mqtt;
                tcp = mqttTcp;
                mqtt = null;
                mqttTcp = null;
            }
            if (client != null)
            {
                // onClosed is cleared before Close, so a deliberate stop is not logged as a lost
                // connection.
                client.onClosed = null;
                client.Close();
                client.Dispose();
            }
            tcp?.Dispose();
        }

        #endregion

        #region implementation

        /// <summary>Call one method on a vacuum: over its local session when there is one,
        /// otherwise through the cloud. An answer that carries an error gives null.</summary>
        public JToken send(RoborockVacuum vacuum, string method, object parameters)
        {
            onConsole?.Invoke("send " + vacuum.Name + " method:" + method);
            // The session is checked per call: a vacuum whose session is not ready uses the cloud
            // for this call only.
            RoborockLocal link = localSession(vacuum);
            JToken answer = link != null ? link.rpc(method, parameters) : sendCloud(vacuum, method, parameters);
            JObject reply = answer as JObject;
            // Example: a reply {"error": …} from either path is logged and returns null, while an
            // array or a result object is returned unchanged.
            if (reply != null && reply["error"] != null)
            {
                onConsole?.Invoke(String.Format("{0} {1} -> {2}", vacuum.Name, method, reply["error"]));
                return null;
            }
            return answer;
        }

        /// <summary>Read one vacuum’s status; its rooms and consumables too on a full read or when
        /// it has just finished. A full read also announces a newly added vacuum.</summary>
        private void pollDevice(RoborockVacuum vacuum, bool full)
        {
            onConsole?.Invoke(String.Format("setDevice {0} get-object:{1}", vacuum.Name, full));
            try
            {
                // Read before apply, so the rooms and consumables are refreshed when the status
                // moves into finished, but not on every poll while it stays finished.
                bool finished = vacuum.status == SOLNOTECApplianceStatus.finished;
                JToken status = send(vacuum, RoborockInfo.get_status, null);
                if (status == null)
                {
                    // A vacuum is marked offline only when no local session and no MQTT client are
                    // ready; a missing reply while a channel is up leaves its state unchanged.
                    if (vacuum.isAvailable && localSession(vacuum) == null && !isMqttReady)
                    {
                        vacuum.setOffline();
                        onUpdate?.Invoke(vacuum);
                    }
                    return;
                }
                vacuum.apply(status);

                // Example: a vacuum that was cleaning and now reports finished gives finished
                // false and a new status of finished, so both reads run.
                if (full || (!finished && vacuum.status == SOLNOTECApplianceStatus.finished))
                {
                    vacuum.applyRooms(send(vacuum, RoborockInfo.get_room_mapping, null), cloud.session.rooms);
                    vacuum.applyConsumables(send(vacuum, RoborockInfo.get_consumable, null));
                }
                // Only full reads announce, which happens when a local session becomes ready.
                if (full) announceDevice(vacuum);
                onUpdate?.Invoke(vacuum);
            }
            catch (Exception ex)
            {
                onException?.Invoke("setDevice failed:", ex);
            }
        }

        private void announceDevice(RoborockVacuum vacuum)
        {
            onConsole?.Invoke("pullMaps " + vacuum.Name);
            lock (_dictl)
            {
                // Remove returns true only the first time, so onAdd runs at most once, even when a
                // poll, a push and the timer all try.
                if (!addedDevices.Remove(vacuum.duid)) return;      // once, and not for a device that existed before the run
            }
            onAdd?.Invoke(vacuum);
        }

        /// <summary>Apply one push; the first push of a vacuum also queues its announcement.</summary>
        private void pushValues(RoborockVacuum vacuum, JObject values)
        {
            onConsole?.Invoke(String.Format("pushValues {0}  {1}", vacuum.Name, values.ToString(Formatting.None)));
            try
            {
                // onUpdate fires only when apply reports a change.
                bool changed = vacuum.apply(values);
                if (changed) onUpdate?.Invoke(vacuum);
                lock (_dictl)
                {
                    // Only the first push from each vacuum goes on to queue an announcement;
                    // announceDevice still ignores vacuums not created in this run.
                    if (!pushedDevices.Add(vacuum.duid)) return;
                }
                // The announcement is queued on the pool so the caller's receive thread is not
                // held by onAdd.
                ThreadPool.QueueUserWorkItem(delegate { announceDevice(vacuum); });
            }
            catch (Exception ex)
            {
                onException?.Invoke("pushValues failed:", ex);
            }
        }

        private void startPolling()
        {
            onConsole?.Invoke(String.Format("startPolling cloudSeconds: {0}", pollingSeconds));
            // Any earlier poller is disposed so a repeated Link never leaves two running.
            polling?.Dispose();
            if (disposed) return;
            polling = new SOLNOTECPolling();
            polling.onTimedout = pollTimeout;
            polling.Start(pollingSeconds);
        }

        private void pollTimeout()
        {
            onConsole?.Invoke("pollTimeout");
            // Each vacuum is polled in turn with a partial read; over the cloud each call can wait
            // up to 10 seconds.
            foreach (RoborockVacuum vacuum in snapshot())
            {
                pollDevice(vacuum, false);
            }
        }

        /// <summary>A random non-negative 31-bit value.</summary>
        private static uint nextRandom()
        {
            byte[] b = new byte[4];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
            // The top bit is masked off, so for example bytes that read as 0xFFFFFFFF give
            // 0x7FFFFFFF.
            return RoborockCodec.read32(b, 0) & 0x7FFFFFFF;
        }

        public override void Dispose()
        {
            onConsole?.Invoke("Dispose Roborock");
            // Set first, so callbacks that run during the teardown return early.
            disposed = true;
            // The timers and listener stop before MQTT and the local sessions, so nothing starts a
            // new call on a closing channel.
            polling?.Dispose();
            cloudTimer?.Dispose();
            discovery?.Dispose();
            stopMqtt();
            lock (_dictl)
            {
                // The sessions are disposed and cleared under the lock so pingDevice cannot add or
                // reuse one while they are torn down.
                foreach (RoborockLocal l in local.Values) l.Dispose();
                local.Clear();
            }
            cloud.Dispose();
            base.Dispose();
        }

        private void cloudTimeout()
        {
            // announceDevice skips every vacuum already announced or not created in this run.
            foreach (RoborockVacuum vacuum in snapshot()) announceDevice(vacuum);
        }

        /// <summary>One datagram to the discovery listener: when a known vacuum announces a new
        /// address, store it and reconnect its local session.</summary>
        private void discoverRecv(System.Net.IPEndPoint ep, byte[] data)
        {
            RoborockBroadcast b = RoborockCodec.decodeBroadcast(data);
            RoborockVacuum vacuum = b == null ? null : snapshot().FirstOrDefault(v => v.duid == b.duid);
            // Datagrams are ignored unless they name a known vacuum with a non-empty address that
            // differs from the stored one.
            if (vacuum == null || b.ip.Length == 0 || b.ip == vacuum.info.ip) return;
            onConsole?.Invoke("discajoin " + vacuum.Name + " -> " + b.ip);
            // The new address is written into the vacuum's info, which pingDevice then reads to
            // relink the existing session.
            vacuum.info.ip = b.ip;
            saveToken();
            pingDevice(vacuum);
        }

        private void cloudDiscovery(object state)
        {
            foreach (RoborockVacuum v in snapshot())
            {
                // The vacuum's address is read from "ot_url" in its getMisc cloud reply; no reply
                // or no such key gives null.
                string value = RoborockCodec.text((sendCloud(v, RoborockInfo.getMisc, null) as JObject)?["ot_url"]);
                // Only a non-empty address that differs from the stored one updates the vacuum and
                // relinks its local session.
                if (!String.IsNullOrEmpty(value) && value != v.info.ip)
                {
                    v.info.ip = value;
                    saveToken();
                    pingDevice(v);
                }
            }
        }

        #endregion
    }
}
