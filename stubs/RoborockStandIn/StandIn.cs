// Stand-in for the Roborock cloud (its HTTP API), its MQTT broker (MQTTnet.Server) and the vacuums'
// local listener, in one process on this machine, set up by standin.json and driven by typed
// commands. It answers in the shapes RoborockCloud, RoborockLocal and SOLNOTECRoborock read.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using MQTTnet;
using MQTTnet.Protocol;
using MQTTnet.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;

namespace RoborockStandIn
{
    /// <summary>
    /// Loads the account, home id, rooms and vacuums from a JSON file; start then opens an HTTP
    /// cloud and an MQTT broker on loopback and a TCP listener for local sessions on every address,
    /// serving each HTTP request, TCP connection and broker message for a vacuum on its own
    /// background thread. The broker refuses any login but the user and password hashed from the
    /// account's uid, rruid and nonce. A login runs send-code, then codeLogin, which spends the
    /// printed code and records a token that get_home_infos checks and expire clears. Local frames
    /// reach only vacuums at the address the session dialled, in its framing.
    /// </summary>
    public class Account
    {
        public string email = string.Empty, uid = string.Empty, rruid = string.Empty, region = string.Empty, nonce = string.Empty;
    }

    public class StandIn : IDisposable
    {
        public const string help = "commands: error <duid> <code> | move <duid> <127.x.x.x> | expire | local off | local on | quit";

        public Action<string> print = Console.WriteLine;
        public Account account = new Account();
        public long homeId;
        public List<Room> rooms = new List<Room>();
        public List<Vacuum> vacuums = new List<Vacuum>();

        private int cloudPort, mqttPort;
        private HttpListener http;
        private MqttServer broker;
        private TcpListener local;
        private readonly List<Connection> connections = new List<Connection>();
        private readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> tokens = new HashSet<string>();

        public static StandIn load(string path, int cloudPort, int mqttPort)
        {
            StandIn standIn = JsonConvert.DeserializeObject<StandIn>(File.ReadAllText(path));
            standIn.cloudPort = cloudPort;
            standIn.mqttPort = mqttPort;
            return standIn;
        }

        public string cloudAddress { get { return "http://127.0.0.1:" + cloudPort; } }
        private string mqttUser { get { return RoborockCloud.md5Hex(account.uid + ":" + account.nonce).Substring(2, 8); } }
        private string mqttPass { get { return RoborockCloud.md5Hex(account.rruid + ":" + account.nonce).Substring(16); } }

        public void start()
        {
            http = new HttpListener();
            http.Prefixes.Add(cloudAddress + "/");
            http.Start();
            new Thread(serveCloud) { IsBackground = true }.Start(http);

            broker = new MqttServerFactory().CreateMqttServer(new MqttServerOptionsBuilder().WithDefaultEndpoint()
                .WithDefaultEndpointBoundIPAddress(IPAddress.Loopback).WithDefaultEndpointPort(mqttPort).WithDefaultEndpointReuseAddress().Build());
            broker.ValidatingConnectionAsync += checkMqtt;
            broker.InterceptingPublishAsync += mqttIn;
            broker.StartAsync().Wait();

            foreach (Vacuum v in vacuums)
            {
                Vacuum vacuum = v;
                vacuum.rooms = rooms;
                vacuum.print = print;
                string topic = "out/" + account.uid + "/" + mqttUser + "/" + vacuum.duid;
                vacuum.publish = delegate (byte[] frame)
                {
                    MqttApplicationMessage message = new MqttApplicationMessageBuilder().WithTopic(topic).WithPayload(frame).Build();
                    broker?.InjectApplicationMessage(new InjectedMqttApplicationMessage(message) { SenderClientId = "standin" }, CancellationToken.None);
                };
            }
            localOn();
            print("Cloud on " + cloudAddress + ", MQTT on tcp://127.0.0.1:" + mqttPort + ", vacuums on port " + RoborockLocal.cPort + " for " + account.email);
        }

        #region Cloud HTTP

        private void serveCloud(object state)
        {
            HttpListener listener = (HttpListener)state;
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (Exception) { return; }       // stopped
                new Thread(delegate () { answer(context); }) { IsBackground = true }.Start();
            }
        }

        private void answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
            string email = form["phone"] ?? string.Empty;
            bool known = email.Equals(account.email, StringComparison.OrdinalIgnoreCase);
            int status = 200;
            JObject reply;
            string code;
            print("cloud " + request.HttpMethod + " " + path);

            if (path == "/api/v3/app/user/send-code")
            {
                reply = known ? ok(null) : refused(2018, "account not found");
                // The mail stand-in: the code is printed here.
                if (known) print("Code for " + email + ": " + (codes[email] = RandomNumberGenerator.GetInt32(1000000).ToString("000000")));
            }
            else if (path.StartsWith("/api/v3/app/user/send-nonce/"))
                reply = ok(new JObject { { "nonce", randomHex(8) } });
            else if (path == "/api/v3/app/user/verifyCode")
                reply = ok(new JObject { { "phoneHash", RoborockCloud.md5Hex(account.email) }, { "salt", randomHex(8) } });
            else if (path == "/api/v3/app/user/codeLogin")
            {
                if (!known) reply = refused(2018, "account not found");
                else if (!codes.TryGetValue(email, out code) || code != form["code"]) reply = refused(2008, "code wrong");
                else
                {
                    codes.Remove(email);
                    string token = randomHex(16);
                    lock (tokens) tokens.Add(token);
                    reply = ok(new JObject { { "token", token }, { "user", new JObject {
                        { "uid", account.uid }, { "rruid", account.rruid }, { "region", account.region }, { "nonce", account.nonce },
                        { "rriot", new JObject { { "u", cloudAddress + "/iot" }, { "r", "tcp://127.0.0.1:" + mqttPort } } } } } });
                }
            }
            else if (path == "/api/v3/app/user/get_home_infos")
            {
                bool live;
                lock (tokens) live = tokens.Contains(request.Headers["token"] ?? string.Empty);
                reply = live ? ok(new JObject { { "homeId", homeId } }) : refused(2010, "token expired");
            }
            else if (path == "/iot/user/homes/" + homeId)
            {
                bool good = signed(request.Headers["token"], path.Substring("/iot".Length));
                status = good ? 200 : 401;
                reply = good ? new JObject { { "success", true }, { "result", home() } } : new JObject { { "success", false }, { "msg", "bad signature" } };
            }
            else
            {
                status = 404;
                reply = refused(404, "not found");
            }

            byte[] body = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private static JObject ok(JObject data)
        {
            return new JObject { { "code", 200 }, { "msg", "success" }, { "data", data } };
        }

        private static JObject refused(int code, string msg)
        {
            return new JObject { { "code", code }, { "msg", msg } };
        }

        // The rule of RoborockCloud.appGetSign: an HMAC-SHA256 keyed by the account's region value
        // over uid:rruid:nonce:ts:md5(path).
        private bool signed(string header, string path)
        {
            Dictionary<string, string> parts = Regex.Matches(header ?? string.Empty, "(\\w+)=\"([^\"]*)\"").ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
            string text = string.Join(":", account.uid, account.rruid, parts.GetValueOrDefault("nonce"), parts.GetValueOrDefault("ts"), RoborockCloud.md5Hex(path));
            using (HMACSHA256 hmac = new HMACSHA256(Encoding.UTF8.GetBytes(account.region)))
                return parts.GetValueOrDefault("id") == account.uid && parts.GetValueOrDefault("s") == account.rruid
                    && parts.GetValueOrDefault("mac") == Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(text)));
        }

        private JObject home()
        {
            return new JObject
            {
                { "products", new JArray(vacuums.Select(v => new JObject { { "id", "p-" + v.duid }, { "model", v.model }, { "name", v.productName } })) },
                { "devices", new JArray(vacuums.Select(v => new JObject { { "duid", v.duid }, { "name", v.name }, { "localKey", v.localKey }, { "productId", "p-" + v.duid }, { "pv", v.pv }, { "online", true } })) },
                { "receivedDevices", new JArray() },
                { "rooms", new JArray(rooms.Select(r => new JObject { { "id", r.id }, { "name", r.name } })) }
            };
        }

        private static string randomHex(int bytes)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        #endregion

        #region MQTT

        private Task checkMqtt(ValidatingConnectionEventArgs e)
        {
            if (e.UserName != mqttUser || e.Password != mqttPass)
            {
                e.ReasonCode = MqttConnectReasonCode.BadUserNameOrPassword;
                print("MQTT refused " + e.UserName);
            }
            return Task.CompletedTask;
        }

        private Task mqttIn(InterceptingPublishEventArgs e)
        {
            string topic = e.ApplicationMessage.Topic;
            Vacuum vacuum = topic.StartsWith("in/") ? vacuums.Find(v => topic.EndsWith("/" + v.duid)) : null;
            // Each stands in for another machine, so none waits on this process's thread pool.
            if (vacuum != null) new Thread(delegate () { vacuum.fromCloud(e.ApplicationMessage.Payload.ToArray()); }) { IsBackground = true }.Start();
            return Task.CompletedTask;
        }

        #endregion

        #region Local sessions

        private void localOn()
        {
            if (local != null) return;
            local = new TcpListener(IPAddress.Any, RoborockLocal.cPort);
            local.Start();
            new Thread(accept) { IsBackground = true }.Start(local);
        }

        private void localOff()
        {
            local?.Stop();
            local = null;
            lock (connections) foreach (Connection c in connections.ToList()) c.close();
        }

        private void accept(object state)
        {
            TcpListener listener = (TcpListener)state;
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }       // stopped
                new Thread(serveLocal) { IsBackground = true }.Start(client);
            }
        }

        private void serveLocal(object state)
        {
            TcpClient client = (TcpClient)state;
            Connection c = new Connection(client, ((IPEndPoint)client.Client.LocalEndPoint).Address.ToString());
            lock (connections) connections.Add(c);
            try
            {
                Stream s = client.GetStream();
                byte[] length = new byte[4];
                while (readAll(s, length))
                {
                    byte[] frame = new byte[RoborockCodec.read32(length, 0)];
                    if (frame.Length < 17 || frame.Length > 65536 || !readAll(s, frame)) break;
                    frameIn(c, frame);
                }
            }
            catch (Exception) { }
            lock (connections) connections.Remove(c);
            c.close();
        }

        private static bool readAll(Stream s, byte[] buffer)
        {
            int at = 0, n;
            while (at < buffer.Length && (n = s.Read(buffer, at, buffer.Length - at)) > 0) at += n;
            return at == buffer.Length;
        }

        private void frameIn(Connection c, byte[] data)
        {
            string version = Encoding.ASCII.GetString(data, 0, 3);
            int protocol = (data[15] << 8) | data[16];
            // Only the vacuums at the address this session reached, and in a framing they speak.
            List<Vacuum> here = vacuums.FindAll(v => v.address == c.address && v.framing == version);
            if (protocol == RoborockFrame.pHelloRequest)
            {
                if (here.Count == 0) return;        // nobody here speaks it: the hello goes unanswered
                c.version = version;
                c.connectNonce = RoborockCodec.read32(data, 7);
                c.ackNonce = Connection.random();
                RoborockFrame hello = Connection.frame(version, RoborockFrame.pHelloResponse, null);
                hello.random = c.ackNonce.Value;
                c.send(new RoborockCodec(string.Empty).encode(hello, true));
            }
            else if (protocol == RoborockFrame.pPingRequest)
                c.send(new RoborockCodec(string.Empty).encode(Connection.frame(version, RoborockFrame.pPingResponse, null), true));
            else
            {
                // The vacuum is the one whose local key decrypts the request.
                foreach (Vacuum v in here)
                {
                    RoborockCodec codec = v.codecFor(c);
                    JObject request = Connection.request(codec.decode(data, 0, data.Length));
                    if (request == null) continue;
                    lock (v.sessions) if (!v.sessions.Contains(c)) v.sessions.Add(c);
                    v.lastLocal = c.address + " " + version;
                    c.send(codec.encode(Connection.frame(version, RoborockFrame.pGeneralResponse, Connection.reply(v.handle(request, v.lastLocal))), true));
                    return;
                }
            }
        }

        private void broadcast(Vacuum v)
        {
            // A01 broadcast: "A01", six bytes, the body length, the body sealed by AES-GCM, a CRC-32.
            byte[] head = Encoding.ASCII.GetBytes(RoborockFrame.cA01).Concat(RandomNumberGenerator.GetBytes(6)).ToArray();
            byte[] key = SHA256.HashData(Encoding.ASCII.GetBytes("<broadcast-key>"));
            byte[] body = SOLNOTECAesGcm.encrypt(key, SHA256.HashData(head).Take(12).ToArray(),
                Encoding.UTF8.GetBytes(new JObject { { "duid", v.duid }, { "ip", v.address } }.ToString(Formatting.None)), null);
            byte[] data = head.Concat(new[] { (byte)(body.Length >> 8), (byte)body.Length }).Concat(body).ToArray();
            data = data.Concat(RoborockCodec.be32(RoborockCodec.crc32(data, 0, data.Length))).ToArray();
            using (UdpClient udp = new UdpClient()) udp.Send(data, data.Length, "127.0.0.1", RoborockLocal.cBroadcastPort);
        }

        #endregion

        /// <summary>One typed command.</summary>
        public void command(string line)
        {
            string[] w = (line ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries);
            Vacuum vacuum = w.Length > 1 ? vacuums.Find(v => v.duid == w[1]) : null;
            int code;
            if (w.Length == 3 && w[0] == "error" && vacuum != null && int.TryParse(w[2], out code))
            {
                vacuum.raise(code);
                print(vacuum.name + " raised error " + code);
            }
            else if (w.Length == 3 && w[0] == "move" && vacuum != null && IPAddress.TryParse(w[2], out IPAddress to) && IPAddress.IsLoopback(to))
            {
                vacuum.address = to.ToString();
                lock (vacuum.sessions) foreach (Connection c in vacuum.sessions) c.close();
                broadcast(vacuum);
                print(vacuum.name + " moved to " + vacuum.address + " and broadcast it");
            }
            else if (w.Length == 1 && w[0] == "expire")
            {
                lock (tokens) tokens.Clear();
                print("every login expired");
            }
            else if (w.Length == 2 && w[0] == "local" && (w[1] == "on" || w[1] == "off"))
            {
                if (w[1] == "on") localOn(); else localOff();
                print("local listener " + w[1]);
            }
            else print(help + "; vacuums: " + string.Join(", ", vacuums.Select(v => v.duid + " (" + v.name + " at " + v.address + ")")));
        }

        public void Dispose()
        {
            localOff();
            http?.Close();
            http = null;
            broker?.StopAsync(new MqttServerStopOptions()).Wait();
            broker?.Dispose();
            broker = null;
        }
    }
}
