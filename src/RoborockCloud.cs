/*
 * Signs in to the Roborock cloud with an emailed one-time code, reads the account's home (devices
 * and rooms) and works out the MQTT broker address, credentials and topics from what the login
 * returned. All account state lives in one RoborockSession that save and load turn to and from
 * JSON. load supplies the email and device id that every request hashes, so it comes before
 * sendCode, which comes before signIn and then readHome. save, load, sendCode, signIn, signOut,
 * readHome and Dispose share one lock, and the sign-in and home steps put a readable reason in
 * lastError when they fail.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using SOLNOTEC.Support;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Talks to Roborock's regional cloud API over HTTPS + JSON: emailed-code sign-in, the
    /// account's devices and rooms, and the MQTT broker details derived from the login.
    /// </summary>
    public class RoborockCloud : IDisposable
    {
        /// <summary>
        /// Optional log sink. It is also handed to each HTTP client that httpFor builds, so request
        /// logs end up in the same place.
        /// </summary>
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        /// <summary>
        /// Sent as the header_appversion value in appHeaders.
        /// </summary>
        public const string cAppVersion = "4.76.08";

        /// <summary>
        /// Regions in the order they are tried after cloudAddress and the remembered base.
        /// regionFields picks the country fields by matching parts of these names.
        /// </summary>
        public static readonly string[] cBases = {
            "https://api-eu.roborock.com",
            "https://api-usa.roborock.com",
            "https://api-cn.roborock.com",
            "https://api-ru.roborock.com"
        };

        // A base to try first. Empty tries the remembered base, then the regions in order.
        public string cloudAddress { get; set; } = "";

        /// <summary>
        /// Cached HTTP client, bound to apiBase. httpFor rebuilds it whenever a call targets a
        /// different base.
        /// </summary>
        private SOLNOTECHttp api;
        private string apiBase = string.Empty;

        /// <summary>
        /// Time the last code was accepted. It starts at MinValue, so the first sendCode always
        /// goes out. load resets it when the account changes.
        /// </summary>
        private DateTime codeSentUtc = DateTime.MinValue;
        /// <summary>
        /// Time of the last full home read, used for readHome's ten-minute cache. signIn resets it
        /// to MinValue so the next readHome fetches again.
        /// </summary>
        private DateTime homeReadUtc = DateTime.MinValue;

        /// <summary>
        /// Guards session, the timestamps and the HTTP client. Monitor locks are re-entrant, so
        /// readHome can call signOut while it already holds the lock.
        /// </summary>
        private readonly object gate = new object();

        /// <summary>
        /// Keeps its value across calls. fail reuses it as the reason when no reply came back, so a
        /// network error set by postJson or getJson shows up in the next message.
        /// </summary>
        public string lastError { get; private set; } = string.Empty;

        // Set only when a live cloud server answered and said No.
        public bool wasRefused { get; private set; }

        /// <summary>
        /// Replaced as a whole by load. Everything else in this class changes the current instance
        /// in place.
        /// </summary>
        public RoborockSession session { get; private set; } = new RoborockSession();

        // True when no usable login is stored (or the account changed) and a code must be asked for.
        public bool needsCode => !session.isSignedIn;

        #region Persistence

        /// <summary>
        /// The JSON string that load takes back. It includes the device list with remembered
        /// addresses.
        /// </summary>
        public string save()
        {
            onConsole?.Invoke("Saving cloud session.");
            lock (gate) return JsonConvert.SerializeObject(session);
        }

        /// <summary>
        /// A blank or unreadable string, or a session saved for another email compared
        /// case-insensitively, gives a fresh session for the given email. A null email counts as
        /// empty.
        /// </summary>
        public void load(string saved, string email)
        {
            onConsole?.Invoke("Loading cloud session for " + email);
            lock (gate)
            {
                RoborockSession loaded = null;
                try
                {
                    if (!string.IsNullOrEmpty(saved))
                        loaded = JsonConvert.DeserializeObject<RoborockSession>(saved);
                }
                catch (Exception bad) { onException?.Invoke("load cloud session", bad); }

                // Saved data belongs to one account; a different email means start clean.
                if (loaded == null || !loaded.email.Equals(email ?? string.Empty, StringComparison.OrdinalIgnoreCase))
                    loaded = new RoborockSession { email = email ?? string.Empty };
                // The two-minute code window belongs to the account it was sent for.
                if (!loaded.email.Equals(session.email, StringComparison.OrdinalIgnoreCase)) codeSentUtc = DateTime.MinValue;

                // A device id of 22 random letters is made once and kept in saved sessions.
                // Because sendNonceId hashes email and device id, the clientId header then stays
                // the same across restarts.
                if (string.IsNullOrEmpty(loaded.deviceId))
                    loaded.deviceId = randomString(22);

                session = loaded;
            }
        }

        #endregion

        #region Login

        // Sends the one-time code to the account email. The answer only says whether the
        // request could be sent; the code itself arrives by mail.
        public bool sendCode()
        {
            onConsole?.Invoke("Sending login code to " + session.email);
            lock (gate)
            {
                // Cleared at the start so a refusal from an earlier call is not reported for this
                // one.
                wasRefused = false;
                // One code at a time per email; a repeat within two minutes does not re-send.
                if ((DateTime.UtcNow - codeSentUtc).TotalSeconds < 120)
                {
                    // Returns true without contacting the server. For example, a second call 45
                    // seconds after a successful send only logs "45s ago".
                    onConsole?.Invoke(string.Format("Code for this email was already sent {0}s ago.", (int)(DateTime.UtcNow - codeSentUtc).TotalSeconds));
                    return true;
                }

                // Tried per region; any answer other than 200 and 3030 is final.
                JObject sent = null;
                // Tries cloudAddress first, then the remembered base, then each remaining region.
                // A 3030 answer moves on to the next base.
                foreach (string baseUrl in basesInOrder())
                {
                    sent = postJson(baseUrl, "/api/v3/app/user/send-code", appHeaders(), new[]
                    {
                        "phone", session.email,
                        "queryMethod", "EMAIL_ACCOUNT",
                        "lang", string.Empty
                    });
                    // A missing reply or missing code reads as 0. That is neither 200 nor 3030, so
                    // the loop stops and fail reports it.
                    int answer = ((int?)sent?["code"]).GetValueOrDefault();
                    // The region that accepted the request is stored so signIn, and the next
                    // basesInOrder, start with it.
                    if (answer == 200) { session.baseUrl = baseUrl; codeSentUtc = DateTime.UtcNow; return true; }
                    if (answer != 3030) return fail(sent, "send code");
                }
                // Reached only when every region answered 3030: the last answer says why.
                return fail(sent, "send code");
            }
        }

        // Exchanges the emailed code for a token + region + per-account secrets. A nonce and
        // the verify-code hash are fetched first and sent along with the code.
        public bool signIn(string code)
        {
            onConsole?.Invoke("Signing in " + session.email);
            lock (gate)
            {
                wasRefused = false;
                // The remembered base is used only when no cloudAddress is set. Otherwise the
                // first entry of basesInOrder is used: cloudAddress if it is set, else the first
                // entry of cBases when nothing is remembered.
                string baseUrl = (session.baseUrl.Length > 0 && cloudAddress.Length == 0) ? session.baseUrl : basesInOrder().First();
                // Sixteen random letters. They go into the nonce request path and, as x-mercy-sk,
                // into the login headers, so both requests carry the same value.
                string clientId = randomString(16);

                JObject nonce = postJson(baseUrl, "/api/v3/app/user/send-nonce/" + clientId, new Dictionary<string, string>
                {
                    { "clientId", sendNonceId() }
                }, new string[] { });
                string sentNonce = RoborockCodec.text(nonce?["data"]?["nonce"]);
                if (string.IsNullOrEmpty(sentNonce)) return fail(nonce, "send nonce");

                // If the first path gives no result, the second path is tried. Either reply only
                // supplies optional hash and salt values.
                JObject verify = getJson(baseUrl, "/api/v3/app/user/verifyCode", null)
                             ?? getJson(baseUrl, "/api/v3/app/verifyCode", null);
                string phoneHash = RoborockCodec.text(verify?["data"]?["phoneHash"]) ?? "YOUR_PHONE_HASH";
                string phoneSalt = RoborockCodec.text(verify?["data"]?["salt"]) ?? "YOUR_PHONE_SALT";

                // appHeaders returns a new dictionary on each call, so the extra headers added
                // here affect only this login request.
                var extra = appHeaders();
                extra["x-mercy-sk"]  = clientId;
                extra["x-mercy-ks"]  = sentNonce;

                // Country and dialling code follow the base. Anything other than the usa, cn and
                // ru hosts, including a custom cloudAddress, gets DE and 49.
                var fields = regionFields(baseUrl);
                JObject login = postJson(baseUrl, "/api/v3/app/user/codeLogin", extra, new[]
                {
                    "country",     fields.Item1,
                    "countryCode", fields.Item2,
                    "phone",       session.email,
                    "code",        (code ?? string.Empty).Trim(),
                    "phoneHash",   phoneHash,
                    "salt",        phoneSalt
                });
                // A missing or non-JSON reply reads as code 0, so it fails here before the code
                // below touches data.
                if (((int?)login?["code"]).GetValueOrDefault() != 200) return fail(login, "sign in");

                JToken data = login["data"];
                JToken user = data["user"];
                // The reply's user fields and its rriot u and r values are copied into the
                // session. Absent fields become empty strings.
                session.baseUrl = baseUrl;
                session.token   = RoborockCodec.text(data["token"])          ?? string.Empty;
                session.u = RoborockCodec.text(user?["uid"]) ?? string.Empty;
                session.s = RoborockCodec.text(user?["rruid"]) ?? string.Empty;
                session.h = RoborockCodec.text(user?["region"]) ?? string.Empty;
                session.k = RoborockCodec.text(user?["nonce"]) ?? string.Empty;
                session.api  = RoborockCodec.text(user?["rriot"]?["u"]) ?? string.Empty;
                session.mqtt = RoborockCodec.text(user?["rriot"]?["r"]) ?? string.Empty;
                // Forces the next readHome to fetch, even though devices from an earlier account
                // session are still cached.
                homeReadUtc = DateTime.MinValue;
                // Success depends on session.isSignedIn after the copy. If the reply said 200 but
                // left the needed fields empty, the step is still reported as a failure.
                return session.isSignedIn || fail(login, "sign in");
            }
        }

        public void signOut()
        {
            onConsole?.Invoke("Signing out.");
            // Only the token is cleared. The email, base, device list and keys stay, so the next
            // save still holds them.
            lock (gate) session.token = string.Empty;
        }

        // Reads the account homes and devices. It changes rarely, so it is re-read no more
        // than once every ten minutes.
        public bool readHome()
        {
            onConsole?.Invoke("Reading home.");
            lock (gate)
            {
                wasRefused = false;
                // fail with no reply leaves wasRefused false and reuses the previous lastError
                // text as the reason.
                if (!session.isSignedIn) return fail(null, "home.getHomeDetail");
                // The cache applies only when devices are already known. An empty list always
                // forces a fetch.
                if ((DateTime.UtcNow - homeReadUtc).TotalSeconds < 600 && session.devices.Count > 0) return true;

                JObject homes = getJson(session.baseUrl, "/api/v3/app/user/get_home_infos", new Dictionary<string, string>
                {
                    { "token", session.token },
                    { "clientId", sendNonceId() }
                });
                int answer = ((int?)homes?["code"]).GetValueOrDefault();
                // On 2010 the token is dropped, so needsCode becomes true for the caller.
                if (answer == 2010) { signOut(); return fail(homes, "sign out"); }
                // For any other error, a known device list is kept and the call counts as success.
                // A failure is reported only when nothing is cached.
                if (answer != 200) return session.devices.Count > 0 || fail(homes, "home.getHomeDetail");

                session.homeId = ((long?)homes["data"]?["homeId"]).GetValueOrDefault();
                // Example: homeId 123 gives "/user/homes/123". The request path drops the leading
                // slash because the client base ends in "/", but the signature covers the full
                // path with the slash.
                string path = string.Format("/user/homes/{0}", session.homeId);
                // This request goes to the IoT API base taken from the login reply, not to the
                // sign-in base. httpFor therefore swaps clients here and back again on the next
                // sign-in call.
                JObject detail = getJson(session.api, path.Substring(1), new Dictionary<string, string>
                {
                    { "token", appGetSign(path) }
                });
                JToken data = detail?["result"];
                // A missing "result" falls back the same way as a failed home-info call.
                if (data == null) return session.devices.Count > 0 || fail(detail, "home.getHomeDetail");

                // Product details (model, display name) live under the shared product list.
                var products = new Dictionary<string, JToken>();
                // Keyed by product id. A repeated id keeps the later entry.
                foreach (JToken p in data["products"] ?? new JArray())
                    products[RoborockCodec.text(p["id"]) ?? string.Empty] = p;

                // Owned and received devices alike; a device already known keeps its address.
                var devices = session.devices.ToDictionary(d => d.duid, d => d);
                var fresh = new List<RoborockDeviceInfo>();
                // Owned devices come first, then received ones. Either array may be absent or of
                // another type, and then counts as empty.
                foreach (JToken entry in (data["devices"] as JArray ?? new JArray()).Concat(data["receivedDevices"] as JArray ?? new JArray()))
                {
                    JToken product;
                    products.TryGetValue(RoborockCodec.text(entry["productId"]) ?? string.Empty, out product);

                    var info = new RoborockDeviceInfo();
                    info.duid          = RoborockCodec.text(entry["duid"]) ?? string.Empty;
                    info.name          = RoborockCodec.text(entry["name"]) ?? string.Empty;
                    info.localKey      = RoborockCodec.text(entry["localKey"]) ?? string.Empty;
                    info.pv            = RoborockCodec.text(entry["pv"]) ?? RoborockFrame.cV1;
                    info.model         = RoborockCodec.text(product?["model"]) ?? string.Empty;
                    info.productName   = RoborockCodec.text(product?["name"]) ?? string.Empty;
                    info.serialNumber  = RoborockCodec.text(entry["sN"]) ?? string.Empty;
                    info.firmware      = RoborockCodec.text(entry["fv"]) ?? string.Empty;
                    // A missing online flag counts as online.
                    info.online        = ((bool?)entry["online"]).GetValueOrDefault(true);

                    RoborockDeviceInfo known;
                    // The locally found ip is carried over from the previous list by duid, because
                    // the cloud reply does not set it.
                    if (devices.TryGetValue(info.duid, out known)) info.ip = known.ip;
                    // Entries without a duid are dropped. They could not be matched or addressed
                    // later.
                    if (info.duid.Length > 0) fresh.Add(info);
                }
                session.devices = fresh;
                // Rooms are rebuilt from scratch each time, keyed by room id.
                session.rooms = new Dictionary<string, string>();
                foreach (JToken room in data["rooms"] ?? new JArray())
                    session.rooms[RoborockCodec.text(room["id"]) ?? string.Empty] = RoborockCodec.text(room["name"]) ?? string.Empty;
                // The cache time is set only after a complete read, so a partial failure retries
                // on the next call.
                homeReadUtc = DateTime.UtcNow;
                return true;
            }
        }

        #endregion

        #region MQTT

        public string mqttHost
        {
            get { return new Uri(session.mqtt.Replace("ssl://", "https://").Replace("tcp://", "http://")).Host; }
        }

        public int mqttPort
        {
            // Without an explicit port, the swapped scheme's default applies: 443 for ssl and 80
            // for tcp.
            get { return new Uri(session.mqtt.Replace("ssl://", "https://").Replace("tcp://", "http://")).Port; }
        }

        public bool mqttTls
        {
            // Compared case-insensitively against the raw stored address, not the rewritten one.
            get { return session.mqtt.StartsWith("ssl", StringComparison.OrdinalIgnoreCase); }
        }

        public string mqttUser
        {
            // Eight lowercase hex characters: positions 2 to 9 of the 32-character MD5 of "u:k".
            get { return md5Hex(session.u + ":" + session.k).Substring(2, 8); }
        }

        public string mqttPass
        {
            // The last 16 hex characters of the MD5 of "s:k".
            get { return md5Hex(session.s + ":" + session.k).Substring(16); }
        }

        public string topicIn(string duid)
        {
            // Example: u "abc", mqttUser "1f2e3d4c" and duid "X1" give "in/abc/1f2e3d4c/X1".
            // topicOut differs only in its "out" prefix.
            return "in/" + session.u + "/" + mqttUser + "/" + duid;
        }

        public string topicOut(string duid)
        {
            return "out/" + session.u + "/" + mqttUser + "/" + duid;
        }

        #endregion

        #region HTTP

        // One client per base; a different base replaces it.
        private SOLNOTECHttp httpFor(string baseUrl)
        {
            // The old client is disposed before a new one is created, so only one client is open
            // at a time.
            if (api == null || apiBase != baseUrl)
            {
                api?.Dispose();
                api = new SOLNOTECHttp(false, true);
                api.onConsole = onConsole;
                api.onException = onException;
                // A trailing slash is forced so the relative paths join onto the base. The 20
                // passed here is a client setting taken as given.
                api.Link(baseUrl.TrimEnd('/') + "/", 20, "application/json");
                apiBase = baseUrl;
            }
            return api;
        }

        private JObject postJson(string baseUrl, string path, Dictionary<string, string> headers, string[] fields)
        {
            onConsole?.Invoke("POST " + baseUrl + "/" + path);
            try
            {
                SOLNOTECHttp http = httpFor(baseUrl);
                // Default headers are cleared on every request, so headers that getJson set for an
                // earlier request do not go out with this POST.
                http.ClearDefaultHeaders();
                string reply = http.postString(path, SOLNOTECHttp.form(fields), headers, "application/x-www-form-urlencoded");
                if (!http.Answered) lastError = http.NoAnswerReason;
                // Any non-empty reply is parsed, whatever its HTTP status, so error bodies still
                // give fail a code and msg. Non-JSON text throws and is caught below.
                return string.IsNullOrEmpty(reply) ? null : JObject.Parse(reply);
            }
            catch (Exception bad)
            {
                onException?.Invoke("POST " + path, bad);
                return null;
            }
        }

        private JObject getJson(string baseUrl, string path, Dictionary<string, string> headers)
        {
            onConsole?.Invoke("GET " + baseUrl + "/" + path);
            JObject result;
            try
            {
                SOLNOTECHttp http = httpFor(baseUrl);
                http.ClearDefaultHeaders();
                http.AddDefaultHeader("Accept", "application/json");
                if (headers != null)
                {
                    foreach (KeyValuePair<string, string> header in headers)
                        http.AddDefaultHeader(header.Key, header.Value);
                }
                string reply = http.getString(path, 1);
                if (!http.Answered) lastError = http.NoAnswerReason;
                // Unlike postJson, a GET reply is used only when the client reports success. Any
                // other reply becomes null.
                result = http.Succeeded && !string.IsNullOrEmpty(reply) ? JObject.Parse(reply) : null;
            }
            catch (Exception bad)
            {
                onException?.Invoke("GET " + path, bad);
                result = null;
            }
            return result;
        }

        // Records why a step failed and always answers false.
        private bool fail(JObject reply, string what)
        {
            // A missing reply or code gives 0, which picks the branch that has no code.
            int code = ((int?)reply?["code"]).GetValueOrDefault();
            string msg = RoborockCodec.text(reply?["msg"]) ?? string.Empty;
            // A reply counts as a refusal even when its code is 0. Only "no reply" leaves
            // wasRefused false.
            wasRefused = reply != null;
            // Example: a null reply after a timeout recorded as "timed out" gives "send code:
            // timed out". A reply with code 2008 gives "sign in: The code is wrong or has
            // expired.".
            lastError = code == 0
                ? what + ": " + (reply == null ? (lastError.Length > 0 ? lastError : "no answer") : msg)
                : what + ": " + words(code, msg);
            onConsole?.Invoke("Cloud: " + lastError);
            return false;
        }

        public static string words(int code, string msg)
        {
            switch (code)
            {
                case 2008:
                    return "The code is wrong or has expired.";
                case 2018:
                    return "The account is not known here.";
                case 3006:
                case 3009:
                    return "Too many attempts; try again later.";
                case 9002:
                    return "The account cannot sign in this way.";
                case 2010:
                    return "The login has expired; sign in again.";
                default:
                    // Unlisted codes keep the server's own message, e.g. "busy (1234)".
                    return string.Format("{0} ({1})", msg, code);
            }
        }

        private Dictionary<string, string> appHeaders()
        {
            // The clientId header is the same for a given email and device id.
            return new Dictionary<string, string>
            {
                { "clientId", sendNonceId() },
                { "Accept", "application/json" },
                { "header_appversion", cAppVersion },
                { "header_clientlang", "en" },
                { "header_phonesystem", "Android" }
            };
        }

        private string sendNonceId()
        {
            // The 16-byte hash always encodes to 24 Base64 characters ending in "==".
            using (MD5 md5 = MD5.Create())
                return Convert.ToBase64String(md5.ComputeHash(Encoding.UTF8.GetBytes(session.email + session.deviceId)));
        }

        /// <summary>
        /// A lazy iterator. It reads cloudAddress and session.baseUrl when enumeration starts, and
        /// the tried list stops a base from being yielded twice.
        /// </summary>
        private IEnumerable<string> basesInOrder()
        {
            var tried = new List<string>();
            // A cloudAddress equal to the remembered base or to a cBases entry is still tried only
            // once.
            if (cloudAddress.Length > 0) { tried.Add(cloudAddress); yield return cloudAddress; }
            if (session.baseUrl.Length > 0 && !tried.Contains(session.baseUrl)) { tried.Add(session.baseUrl); yield return session.baseUrl; }
            foreach (string baseUrl in cBases)
                if (!tried.Contains(baseUrl)) yield return baseUrl;
        }

        private static Tuple<string, string> regionFields(string baseUrl)
        {
            if (baseUrl.Contains("-usa")) return Tuple.Create("US", "1");
            if (baseUrl.Contains("-cn")) return Tuple.Create("CN", "86");
            if (baseUrl.Contains("-ru")) return Tuple.Create("RU", "7");
            return Tuple.Create("DE", "49");
        }

        // Signs an IoT API path with the account's keys.
        private string appGetSign(string path)
        {
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Six random bytes always encode to eight Base64 characters without padding. Then '+'
            // and '/' are swapped for '-' and '_'.
            string nonce = Convert.ToBase64String(randomBytes(6)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The MAC input is u, s, nonce, Unix seconds and the hex MD5 of the path, joined with
            // colons. The HMAC is keyed with h.
            string signed = string.Format("{0}:{1}:{2}:{3}:{4}", session.u, session.s, nonce, now, md5Hex(path));
            using (var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(session.h)))
            {
                string mac = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
                // The returned value goes into readHome's token header. The server sees the same
                // nonce and timestamp that were signed.
                return string.Format("id=\"{0}\", s=\"{1}\", ts=\"{2}\", nonce=\"{3}\", mac=\"{4}\"", session.u, session.s, now, nonce, mac);
            }
        }

        public static string md5Hex(string text)
        {
            using (MD5 md5 = MD5.Create())
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b => b.ToString("x2")));
        }

        private static byte[] randomBytes(int count)
        {
            byte[] bytes = new byte[count];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(bytes);
            return bytes;
        }

        private static string randomString(int length)
        {
            // Each byte maps to a lowercase letter via b % 26. For example, 200 % 26 = 18 gives
            // 's'.
            return new string(randomBytes(length).Select(b => (char)('a' + b % 26)).ToArray());
        }

        #endregion

        public void Dispose()
        {
            onConsole?.Invoke("Disposing cloud.");
            lock (gate)
            {
                // The session stays untouched. A later request would build a new client through
                // httpFor, because api is null.
                api?.Dispose();
                api = null;
            }
        }
    }
}
