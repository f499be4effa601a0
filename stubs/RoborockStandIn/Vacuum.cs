// Stand-in for one Roborock vacuum: a small state that the driver's commands change, the replies to
// its general requests, and a push of the state on each change, over its local sessions and the
// cloud broker. Keys and method names are the ids RoborockVacuum.cs names, read through ap.kn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;

namespace RoborockStandIn
{
    /// <summary>
    /// Holds one vacuum's settings and state, loaded from JSON, with rooms, print and publish set
    /// by StandIn.start. handle answers the read methods from that state and acts on every other
    /// known method, after which push sends the new status to each open local session, encoded with
    /// that session's nonces, and publishes it to the broker. fromCloud decodes a broker request
    /// with the local key and publishes its reply there too.
    /// </summary>
    public class Vacuum
    {
        static readonly string kState = ap.kn(1550878511), kBattery = ap.kn(1550878489), kFan = ap.kn(1550878577), kWater = ap.kn(1550878551),
            kRoute = ap.kn(1550878646), kCleaning = ap.kn(1550878649), kArea = ap.kn(1550878615), kSeconds = ap.kn(1550878596), kError = ap.kn(1550878709);
        static readonly string mContinue = ap.kn(1550878096), mStart = ap.kn(1550878112), mSegment = ap.kn(1550878199), mStop = ap.kn(1550878191),
            mPause = ap.kn(1550878174), mDock = ap.kn(1550878158), mSpot = ap.kn(1550877759), mLocate = ap.kn(1550877742), mFan = ap.kn(1550877712),
            mWater = ap.kn(1550877706), mRoute = ap.kn(1550877802), mStatus = ap.kn(1550892373);
        static readonly string[] consumableKeys = { ap.kn(1550878316), ap.kn(1550878384), ap.kn(1550878360), ap.kn(1550878437) };

        // from standin.json
        public string duid = string.Empty, name = string.Empty, localKey = string.Empty, model = string.Empty, productName = string.Empty;
        public string pv = string.Empty, framing = string.Empty, address = string.Empty;
        public int usedSeconds;

        /// <summary>
        /// Nothing here ever changes battery, so it keeps its loaded value while cleaning, unlike a
        /// real vacuum, whose charge falls as it runs.
        /// </summary>
        public int state = 8, battery = 100, fan = 102, water = 201, route = 300, inCleaning, error, seconds;
        public int[] segments = new int[0];
        // Where and in which framing the last local request was answered.
        public string lastLocal = string.Empty;
        private DateTime cleanStart;

        [JsonIgnore] public List<Room> rooms = new List<Room>();
        [JsonIgnore] public Action<string> print;
        [JsonIgnore] public Action<byte[]> publish;
        [JsonIgnore] public readonly List<Connection> sessions = new List<Connection>();

        /// <summary>One general request: its reply, then a push when it changed the state.</summary>
        public string handle(JObject request, string via)
        {
            string method = (string)request["method"];
            JToken p = request["params"];
            JToken result = new JArray("ok");
            bool read = false;
            print?.Invoke(name + " <- " + method + " " + p?.ToString(Formatting.None) + " via " + via);
            lock (this)
            {
                if (method == RoborockInfo.get_status || method == mStatus) { result = new JArray(status()); read = true; }
                else if (method == RoborockInfo.get_room_mapping) { result = new JArray(rooms.Select(r => new JArray(r.segment, r.id.ToString()))); read = true; }
                else if (method == RoborockInfo.get_consumable) { result = new JArray(new JObject(consumableKeys.Select(k => new JProperty(k, usedSeconds)))); read = true; }
                else if (method == RoborockInfo.getMisc) { result = new JObject { { "ot_url", address } }; read = true; }
                else if (method == mStart) begin(5, 1);
                else if (method == mSegment) { segments = p[0]["segments"].ToObject<int[]>(); begin(18, 3); }
                else if (method == mContinue) state = inCleaning == 3 ? 18 : 5;
                else if (method == mSpot) begin(11, 0);
                else if (method == mPause) state = 10;
                else if (method == mStop) finish(3);
                else if (method == mDock) finish(6);
                else if (method == mLocate) print?.Invoke(name + " says: I am here");
                else if (method == mFan) fan = (int)p[0];
                else if (method == mWater) water = (int)p[0];
                else if (method == mRoute) route = (int)p[0];
                else return new JObject { { "id", request["id"] }, { "error", new JObject { { "code", -32601 }, { "message", "unknown method" } } } }.ToString(Formatting.None);
            }
            if (!read) push();
            return new JObject { { "id", request["id"] }, { "result", result } }.ToString(Formatting.None);
        }

        private void begin(int cleaningState, int kind)
        {
            state = cleaningState;
            inCleaning = kind;
            seconds = 0;
            cleanStart = DateTime.UtcNow;
        }

        private void finish(int endState)
        {
            tick();
            if (inCleaning != 0 || state == 11) usedSeconds += seconds;
            state = endState;
            inCleaning = 0;
        }

        public void raise(int code)
        {
            lock (this) { error = code; state = code != 0 ? 12 : 3; }
            push();
        }

        // The cleaning time grows while it cleans.
        private void tick()
        {
            if (state == 5 || state == 11 || state == 18) seconds = (int)(DateTime.UtcNow - cleanStart).TotalSeconds;
        }

        // The area is 0.2 square metres a second of cleaning.
        private JObject status()
        {
            tick();
            return new JObject { { kState, state }, { kBattery, battery }, { kFan, fan }, { kWater, water }, { kRoute, route },
                { kCleaning, inCleaning }, { kArea, seconds * 200000 }, { kSeconds, seconds }, { kError, error } };
        }

        /// <summary>The state to every local session that reached this vacuum, and to the broker.</summary>
        public void push()
        {
            JObject dps;
            lock (this) dps = status();
            byte[] body = Encoding.UTF8.GetBytes(new JObject { { "dps", dps }, { "t", Connection.now() } }.ToString(Formatting.None));
            lock (sessions)
            {
                sessions.RemoveAll(c => c.closed);
                foreach (Connection c in sessions) c.send(codecFor(c).encode(Connection.frame(c.version, RoborockFrame.pGeneralRequest, body), true));
            }
            publish?.Invoke(new RoborockCodec(localKey).encode(Connection.frame(RoborockFrame.cV1, RoborockFrame.pRpcResponse, body), false));
        }

        /// <summary>A request that came through the broker, in a "1.0" frame: the reply goes back the same way.</summary>
        public void fromCloud(byte[] payload)
        {
            RoborockCodec codec = new RoborockCodec(localKey);
            JObject request = Connection.request(codec.decode(payload, 0, payload.Length));
            if (request == null) return;
            string reply = handle(request, "MQTT");
            publish?.Invoke(codec.encode(Connection.frame(RoborockFrame.cV1, RoborockFrame.pRpcResponse, Connection.reply(reply)), false));
        }

        public RoborockCodec codecFor(Connection c)
        {
            return new RoborockCodec(localKey) { connectNonce = c.connectNonce, ackNonce = c.ackNonce };
        }
    }

    public class Room
    {
        public long id;
        public string name = string.Empty;
        public int segment;
    }
}
