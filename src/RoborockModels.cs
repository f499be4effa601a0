/*
 * Builds, once, a case-insensitive lookup from model name to RoborockModel, each holding a name, a
 * family, a code and two flags, and also holds the JSON-mapped session state that sits beside it.
 * The static tables are read a single time, when the type is first touched, by BuildModels, which
 * turns each Known row into a model and sets hasMaxPlus and hasMopOnly from the two code sets.
 * After that the shown code never writes the dictionary again: find normalizes the caller's string
 * and looks it up, and all exposes the same cached entries. RoborockSession is a separate settings
 * holder whose constructor fills every field, so a fresh instance is usable before any JSON is
 * applied.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace SOLNOTEC.Devices
{
    /// <summary>
    /// Static, so its tables and Models are shared by every caller and are all set up together in
    /// the type initializer; an exception thrown while building any of them makes every later use
    /// of the class throw TypeInitializationException.
    /// </summary>
    public static class RoborockModels
    {
        /// <summary>
        /// Codes whose models have the Max+ suction level (hasMaxPlus). Matching ignores case.
        /// </summary>
        private static readonly HashSet<string> MaxPlusCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ap.kn(1550884947), ap.kn(1550884935), ap.kn(1550884936), ap.kn(1550885048), ap.kn(1550885037), ap.kn(1550885018), ap.kn(1550885003), ap.kn(1550885116), ap.kn(1550885101), ap.kn(1550885082), ap.kn(1550885068), ap.kn(1550888764),
            ap.kn(1550888737), ap.kn(1550888723), ap.kn(1550888709), ap.kn(1550888823), ap.kn(1550888806), ap.kn(1550888791), ap.kn(1550888773), ap.kn(1550888883), ap.kn(1550888871), ap.kn(1550888854), ap.kn(1550888838), ap.kn(1550888948),
            ap.kn(1550888953), ap.kn(1550888939), ap.kn(1550888920), ap.kn(1550888907), ap.kn(1550888506), ap.kn(1550888488), ap.kn(1550888475), ap.kn(1550888459), ap.kn(1550888568), ap.kn(1550888534), ap.kn(1550888519), ap.kn(1550888521),
            ap.kn(1550888635), ap.kn(1550888619), ap.kn(1550888607), ap.kn(1550888576), ap.kn(1550888693), ap.kn(1550888678), ap.kn(1550888680), ap.kn(1550888664), ap.kn(1550888655), ap.kn(1550888243), ap.kn(1550888228), ap.kn(1550888233),
            ap.kn(1550888220), ap.kn(1550888206), ap.kn(1550888308), ap.kn(1550888315)
        };

        /// <summary>
        /// Codes that BuildModels checks when setting hasMopOnly. A code listed here turns
        /// hasMopOnly off for every model carrying it.
        /// </summary>
        private static readonly HashSet<string> NoMopOnlyCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ap.kn(1550888303), ap.kn(1550888275), ap.kn(1550888260), ap.kn(1550888265), ap.kn(1550888358), ap.kn(1550888360), ap.kn(1550888939), ap.kn(1550888953), ap.kn(1550888346), ap.kn(1550888333), ap.kn(1550888445), ap.kn(1550888430)
        };

        /// <summary>
        /// Each row is name, family and code, in that order. Family or code may be empty. Code
        /// is the value matched against MaxPlusCodes and NoMopOnlyCodes, and a row with an empty code
        /// never gets hasMopOnly. Name must be unique, case ignored, or a later row replaces an earlier
        /// one.
        /// </summary>
        private static readonly string[,] Known = new string[,]
        {
            { ap.kn(1550888403), ap.kn(1550888408), ap.kn(1550888346) },
            { ap.kn(1550888385), ap.kn(1550887990), ap.kn(1550888346) },
            { ap.kn(1550887999), ap.kn(1550887972), string.Empty },
            { ap.kn(1550887981), ap.kn(1550887955), ap.kn(1550888333) },
            { ap.kn(1550887940), ap.kn(1550887949), ap.kn(1550888445) },
            { ap.kn(1550888050), string.Empty, ap.kn(1550888333) },
            { ap.kn(1550888059), string.Empty, ap.kn(1550888333) },
            { ap.kn(1550888033), ap.kn(1550888023), ap.kn(1550888445) },
            { ap.kn(1550888025), ap.kn(1550888015), ap.kn(1550888430) },
            { ap.kn(1550888112), ap.kn(1550888121), ap.kn(1550888303) },
            { ap.kn(1550888110), ap.kn(1550888087), ap.kn(1550888303) },
            { ap.kn(1550888092), string.Empty, ap.kn(1550888275) },
            { ap.kn(1550888069), ap.kn(1550888075), ap.kn(1550888275) },
            { ap.kn(1550888176), string.Empty, ap.kn(1550888260) },
            { ap.kn(1550888166), ap.kn(1550888172), ap.kn(1550888260) },
            { ap.kn(1550888145), ap.kn(1550888135), ap.kn(1550888260) },
            { ap.kn(1550888137), ap.kn(1550887743), ap.kn(1550887717) },
            { ap.kn(1550887702), ap.kn(1550887708), ap.kn(1550887717) },
            { ap.kn(1550887685), ap.kn(1550887691), ap.kn(1550887802) },
            { ap.kn(1550887787), string.Empty, ap.kn(1550887802) },
            { ap.kn(1550887761), string.Empty, ap.kn(1550888358) },
            { ap.kn(1550887751), ap.kn(1550887757), ap.kn(1550888358) },
            { ap.kn(1550887858), ap.kn(1550887864), ap.kn(1550888265) },
            { ap.kn(1550887841), ap.kn(1550887831), ap.kn(1550888265) },
            { ap.kn(1550887832), string.Empty, ap.kn(1550888360) },
            { ap.kn(1550887822), ap.kn(1550887924), ap.kn(1550888360) },
            { ap.kn(1550887911), ap.kn(1550887917), ap.kn(1550888635) },
            { ap.kn(1550887903), ap.kn(1550887877), ap.kn(1550888521) },
            { ap.kn(1550887476), ap.kn(1550887482), ap.kn(1550888521) },
            { ap.kn(1550887468), ap.kn(1550887442), ap.kn(1550887448) },
            { ap.kn(1550887437), ap.kn(1550887442), ap.kn(1550887448) },
            { ap.kn(1550887539), ap.kn(1550887545), ap.kn(1550887448) },
            { ap.kn(1550887529), ap.kn(1550887519), ap.kn(1550888534) },
            { ap.kn(1550887490), string.Empty, ap.kn(1550888534) },
            { ap.kn(1550887496), ap.kn(1550887614), ap.kn(1550888534) },
            { ap.kn(1550887585), ap.kn(1550887575), ap.kn(1550888568) },
            { ap.kn(1550887554), ap.kn(1550887560), ap.kn(1550888519) },
            { ap.kn(1550887672), ap.kn(1550887662), ap.kn(1550888519) },
            { ap.kn(1550887645), string.Empty, ap.kn(1550888948) },
            { ap.kn(1550887619), ap.kn(1550887625), ap.kn(1550888948) },
            { ap.kn(1550887230), ap.kn(1550887204), ap.kn(1550888953) },
            { ap.kn(1550887209), string.Empty, ap.kn(1550888953) },
            { ap.kn(1550887199), ap.kn(1550887173), ap.kn(1550888939) },
            { ap.kn(1550887286), string.Empty, ap.kn(1550888939) },
            { ap.kn(1550887292), string.Empty, ap.kn(1550888920) },
            { ap.kn(1550887266), ap.kn(1550887272), ap.kn(1550888920) },
            { ap.kn(1550887239), ap.kn(1550887245), ap.kn(1550888488) },
            { ap.kn(1550887344), ap.kn(1550887334), ap.kn(1550888488) },
            { ap.kn(1550887314), string.Empty, ap.kn(1550888506) },
            { ap.kn(1550887320), ap.kn(1550887310), ap.kn(1550888506) },
            { ap.kn(1550887412), ap.kn(1550887418), ap.kn(1550888506) },
            { ap.kn(1550887401), string.Empty, ap.kn(1550888907) },
            { ap.kn(1550887388), string.Empty, ap.kn(1550888907) },
            { ap.kn(1550887363), string.Empty, ap.kn(1550888907) },
            { ap.kn(1550886966), ap.kn(1550886973), ap.kn(1550888907) },
            { ap.kn(1550886953), ap.kn(1550886943), ap.kn(1550884947) },
            { ap.kn(1550886917), ap.kn(1550886923), ap.kn(1550884947) },
            { ap.kn(1550887036), string.Empty, ap.kn(1550884935) },
            { ap.kn(1550887011), ap.kn(1550886998), ap.kn(1550884935) },
            { ap.kn(1550886982), string.Empty, ap.kn(1550885048) },
            { ap.kn(1550886989), ap.kn(1550887088), ap.kn(1550885048) },
            { ap.kn(1550887074), string.Empty, ap.kn(1550884936) },
            { ap.kn(1550887080), ap.kn(1550887070), ap.kn(1550884936) },
            { ap.kn(1550887055), string.Empty, ap.kn(1550885037) },
            { ap.kn(1550887154), ap.kn(1550887161), ap.kn(1550885037) },
            { ap.kn(1550887124), string.Empty, ap.kn(1550885037) },
            { ap.kn(1550887131), string.Empty, ap.kn(1550885018) },
            { ap.kn(1550887118), string.Empty, ap.kn(1550885018) },
            { ap.kn(1550882613), string.Empty, ap.kn(1550885003) },
            { ap.kn(1550882616), ap.kn(1550882607), ap.kn(1550885003) },
            { ap.kn(1550882577), string.Empty, ap.kn(1550885116) },
            { ap.kn(1550882564), ap.kn(1550882571), ap.kn(1550885116) },
            { ap.kn(1550882685), string.Empty, ap.kn(1550885101) },
            { ap.kn(1550882656), ap.kn(1550882647), ap.kn(1550885101) },
            { ap.kn(1550882648), ap.kn(1550882639), ap.kn(1550885101) },
            { ap.kn(1550882736), string.Empty, ap.kn(1550885068) },
            { ap.kn(1550882727), string.Empty, ap.kn(1550885068) },
            { ap.kn(1550882730), string.Empty, ap.kn(1550885082) },
            { ap.kn(1550882705), ap.kn(1550882692), ap.kn(1550885082) },
            { ap.kn(1550882802), string.Empty, ap.kn(1550888764) },
            { ap.kn(1550882809), ap.kn(1550882796), ap.kn(1550888764) },
            { ap.kn(1550882781), string.Empty, ap.kn(1550888764) },
            { ap.kn(1550882752), ap.kn(1550882359), ap.kn(1550888764) },
            { ap.kn(1550882340), string.Empty, ap.kn(1550888737) },
            { ap.kn(1550882347), ap.kn(1550882334), ap.kn(1550888737) },
            { ap.kn(1550882422), string.Empty, ap.kn(1550888737) },
            { ap.kn(1550882429), ap.kn(1550882400), ap.kn(1550888737) },
            { ap.kn(1550882392), string.Empty, ap.kn(1550888737) },
            { ap.kn(1550882383), string.Empty, ap.kn(1550888737) },
            { ap.kn(1550882482), ap.kn(1550882489), ap.kn(1550888737) },
            { ap.kn(1550882455), string.Empty, ap.kn(1550888723) },
            { ap.kn(1550882458), ap.kn(1550882433), ap.kn(1550888709) },
            { ap.kn(1550882551), ap.kn(1550882554), ap.kn(1550888709) },
            { ap.kn(1550882536), string.Empty, ap.kn(1550888823) },
            { ap.kn(1550882527), ap.kn(1550882498), ap.kn(1550888823) },
            { ap.kn(1550882096), string.Empty, ap.kn(1550888806) },
            { ap.kn(1550882087), ap.kn(1550882090), ap.kn(1550888806) },
            { ap.kn(1550882053), string.Empty, ap.kn(1550888791) },
            { ap.kn(1550882056), ap.kn(1550882175), ap.kn(1550888791) },
            { ap.kn(1550882154), string.Empty, ap.kn(1550888773) },
            { ap.kn(1550882129), string.Empty, ap.kn(1550888773) },
            { ap.kn(1550882116), string.Empty, ap.kn(1550888883) },
            { ap.kn(1550882122), ap.kn(1550882224), ap.kn(1550888883) },
            { ap.kn(1550882209), ap.kn(1550882196), ap.kn(1550888871) },
            { ap.kn(1550882181), ap.kn(1550882184), ap.kn(1550888871) },
            { ap.kn(1550882296), ap.kn(1550882287), ap.kn(1550888871) },
            { ap.kn(1550882258), ap.kn(1550882184), ap.kn(1550888871) },
            { ap.kn(1550882265), string.Empty, ap.kn(1550888871) },
            { ap.kn(1550882252), string.Empty, ap.kn(1550888871) },
            { ap.kn(1550881843), string.Empty, ap.kn(1550888854) },
            { ap.kn(1550881830), string.Empty, ap.kn(1550888854) },
            { ap.kn(1550881837), string.Empty, ap.kn(1550888838) },
            { ap.kn(1550881808), ap.kn(1550881799), ap.kn(1550888838) },
            { ap.kn(1550881910), ap.kn(1550881917), ap.kn(1550888475) },
            { ap.kn(1550881891), ap.kn(1550881878), ap.kn(1550888475) },
            { ap.kn(1550881881), string.Empty, ap.kn(1550888459) },
            { ap.kn(1550881868), ap.kn(1550881971), ap.kn(1550888459) },
            { ap.kn(1550881964), string.Empty, ap.kn(1550888619) },
            { ap.kn(1550881939), string.Empty, ap.kn(1550888619) },
            { ap.kn(1550881926), ap.kn(1550881933), ap.kn(1550888607) },
            { ap.kn(1550882047), ap.kn(1550882018), ap.kn(1550888607) },
            { ap.kn(1550882014), string.Empty, ap.kn(1550888576) },
            { ap.kn(1550881989), string.Empty, ap.kn(1550888576) },
            { ap.kn(1550881992), string.Empty, ap.kn(1550888693) },
            { ap.kn(1550881599), ap.kn(1550881570), ap.kn(1550888693) },
            { ap.kn(1550881562), string.Empty, ap.kn(1550888678) },
            { ap.kn(1550881537), string.Empty, ap.kn(1550888678) },
            { ap.kn(1550881652), ap.kn(1550881659), ap.kn(1550888680) },
            { ap.kn(1550881628), ap.kn(1550881603), ap.kn(1550888680) },
            { ap.kn(1550881723), string.Empty, ap.kn(1550888664) },
            { ap.kn(1550881710), string.Empty, ap.kn(1550888664) },
            { ap.kn(1550881685), string.Empty, ap.kn(1550888655) },
            { ap.kn(1550881688), ap.kn(1550881679), ap.kn(1550888655) },
            { ap.kn(1550881789), string.Empty, ap.kn(1550888243) },
            { ap.kn(1550881760), string.Empty, ap.kn(1550888243) },
            { ap.kn(1550881751), string.Empty, ap.kn(1550888228) },
            { ap.kn(1550881754), string.Empty, ap.kn(1550888228) },
            { ap.kn(1550881729), string.Empty, ap.kn(1550888233) },
            { ap.kn(1550881332), string.Empty, ap.kn(1550888233) },
            { ap.kn(1550881339), string.Empty, ap.kn(1550888220) },
            { ap.kn(1550881326), string.Empty, ap.kn(1550888220) },
            { ap.kn(1550881301), string.Empty, ap.kn(1550888206) },
            { ap.kn(1550881304), ap.kn(1550881295), ap.kn(1550888206) },
            { ap.kn(1550881407), string.Empty, ap.kn(1550888308) },
            { ap.kn(1550881378), ap.kn(1550881385), ap.kn(1550888308) },
            { ap.kn(1550881344), string.Empty, ap.kn(1550888315) },
            { ap.kn(1550881463), string.Empty, ap.kn(1550888315) },
            { ap.kn(1550881466), string.Empty, ap.kn(1550881441) },
            { ap.kn(1550881426), string.Empty, ap.kn(1550881441) },
            { ap.kn(1550881433), ap.kn(1550881422), string.Empty },
            { ap.kn(1550881527), ap.kn(1550881533), string.Empty },
            { ap.kn(1550881506), ap.kn(1550881515), string.Empty },
            { ap.kn(1550881488), ap.kn(1550881478), string.Empty }
        };

        /// <summary>
        /// This initializer must stay below MaxPlusCodes, NoMopOnlyCodes and Known. Static fields
        /// initialize in textual order, so if it moved above them, BuildModels would read null
        /// tables and the type initializer would throw.
        /// </summary>
        private static readonly Dictionary<string, RoborockModel> Models = BuildModels();

        /// <summary>
        /// Returns the dictionary's live value collection, not a copy, so the entries are the same
        /// RoborockModel objects that find hands out. There is one entry per distinct name, case
        /// ignored, not one per Known row, and Dictionary defines no enumeration order.
        /// </summary>
        public static IEnumerable<RoborockModel> all
        {
            get { return Models.Values; }
        }

        /// <summary>
        /// Accepts either a bare model name or a dotted identifier and resolves only its last
        /// segment. Example: " x.y.ABC " trims to "x.y.ABC", the last dot is at index 3, and the
        /// key becomes "ABC", which matches a Known name "abc" because lookup ignores case. A known
        /// name returns the cached shared instance, so a setter called on it changes what later
        /// callers of find and all see. It never returns null.
        /// </summary>
        public static RoborockModel find(string model)
        {
            // Null becomes empty here, so Trim and LastIndexOf never see a null. Trimming comes
            // before the dot search so that trailing spaces don't end up inside the key.
            string key = (model ?? string.Empty).Trim();
            // LastIndexOf rather than IndexOf, so with several dots only the text after the final
            // one is kept. A string with no dot gives -1 and is used whole.
            int dot = key.LastIndexOf('.');
            if (dot >= 0)
            {
                // A trailing dot, as in "x.", makes dot + 1 equal to the length, so Substring
                // returns an empty key rather than throwing.
                key = key.Substring(dot + 1);
            }

            RoborockModel found;
            // TryGetValue avoids a KeyNotFoundException, and the comparer given in BuildModels
            // makes this match ignore case. An empty key, from null, blank or trailing-dot input,
            // finds nothing unless some Known name is itself empty, and so reaches the fallback
            // below.
            if (Models.TryGetValue(key, out found))
            {
                // Known names return the cached object here and allocate nothing.
                return found;
            }

            // An unknown model gets a fresh, uncached entry on every call, with hasMaxPlus and
            // hasMopOnly both on, so the driver still offers both fan choices. The name is the
            // stripped key, not the caller's original string.
            RoborockModel unknown = new RoborockModel();
            // Family and code are not set on the fallback, so they keep whatever starting values
            // RoborockModel gives them.
            unknown.setName(key);
            unknown.setMaxPlus(true);
            unknown.setMopOnly(true);
            return unknown;
        }

        /// <summary>
        /// Called only from the Models initializer, so it runs once per type initialization. It
        /// takes the row count from Known.GetLength(0). Because Known is a rectangular array, every
        /// row has exactly three columns, so indices 0, 1 and 2 are always in range.
        /// </summary>
        private static Dictionary<string, RoborockModel> BuildModels()
        {
            // OrdinalIgnoreCase compares characters without culture rules after ignoring case.
            // find relies on this comparer for its case-insensitive matches, so replacing it would
            // make lookups case-sensitive.
            var result = new Dictionary<string, RoborockModel>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < Known.GetLength(0); i++)
            {
                // The code must be non-null. code.Length below would throw on a null entry, and
                // inside the type initializer that surfaces as TypeInitializationException on
                // first use of the class.
                string code = Known[i, 2];
                // A row's model has hasMopOnly only when its code is non-empty and is absent from
                // NoMopOnlyCodes. hasMaxPlus is plain membership of the code in MaxPlusCodes. A
                // repeated name in Known overwrites the earlier row, so the last row wins.
                RoborockModel model = new RoborockModel();
                model.setName(Known[i, 0]);
                model.setFamily(Known[i, 1]);
                model.setCode(code);
                // The two flags are decided independently. A code found in both sets yields
                // hasMaxPlus on and hasMopOnly off, while a code found in neither yields
                // hasMaxPlus off and hasMopOnly on.
                model.setMaxPlus(MaxPlusCodes.Contains(code));
                // The && short-circuits, so NoMopOnlyCodes is never consulted for an empty code.
                model.setMopOnly(code.Length > 0 && !NoMopOnlyCodes.Contains(code));
                // This uses the indexer assignment, not Add, so a repeated name replaces the
                // earlier entry instead of throwing ArgumentException and aborting type
                // initialization.
                result[Known[i, 0]] = model;
            }
            return result;
        }
    }

    /// <summary>
    /// Holds sign-in and account state as flat strings plus two collections, mapped to JSON by
    /// Newtonsoft. Every key name is fixed by a JsonProperty attribute. Renaming a C# property
    /// therefore leaves the stored JSON format unchanged, but changing an attribute string would
    /// stop previously saved JSON from filling that property.
    /// </summary>
    public class RoborockSession
    {
        [JsonProperty("email")]
        public string email { get; set; }
        [JsonProperty("deviceId")]
        public string deviceId { get; set; }
        /// <summary>
        /// The C# name baseUrl differs from its JSON key "base". Code must use the property name,
        /// and stored data must use the key.
        /// </summary>
        [JsonProperty("base")]
        public string baseUrl { get; set; }
        [JsonProperty("token")]
        public string token { get; set; }
        [JsonProperty("u")]
        public string u { get; set; }
        [JsonProperty("s")]
        public string s { get; set; }
        [JsonProperty("h")]
        public string h { get; set; }
        [JsonProperty("k")]
        public string k { get; set; }
        [JsonProperty("api")]
        public string api { get; set; }
        [JsonProperty("mqtt")]
        public string mqtt { get; set; }
        [JsonProperty("homeId")]
        public long homeId { get; set; }
        /// <summary>
        /// Starts as an empty list, so callers can enumerate or add without a null check on a fresh
        /// session.
        /// </summary>
        [JsonProperty("devices")]
        public List<RoborockDeviceInfo> devices { get; set; }
        [JsonProperty("rooms")]
        public Dictionary<string, string> rooms { get; set; }
        [JsonProperty("lastCode")]
        public string lastCode { get; set; }

        /// <summary>
        /// Gives every string and collection a non-null starting value and homeId zero. When
        /// Newtonsoft deserializes, it calls this constructor first and then sets only the
        /// properties present in the JSON, so absent keys keep these values. An explicit JSON null
        /// for a property is still written through and replaces the value with null.
        /// </summary>
        public RoborockSession()
        {
            email = string.Empty;
            deviceId = string.Empty;
            baseUrl = string.Empty;
            token = string.Empty;
            u = string.Empty;
            s = string.Empty;
            h = string.Empty;
            k = string.Empty;
            api = string.Empty;
            mqtt = string.Empty;
            homeId = 0;
            devices = new List<RoborockDeviceInfo>();
            rooms = new Dictionary<string, string>();
            lastCode = string.Empty;
        }

        /// <summary>
        /// JsonIgnore keeps this computed value out of serialized output. It has no setter and is
        /// derived purely from token and u.
        /// </summary>
        [JsonIgnore]
        public bool isSignedIn
        {
            // Both token and u must be non-null, since Length is read on each. The && stops after
            // token when token is empty. True only when both are non-empty, so a fresh session,
            // where both are empty strings, reports false.
            get { return token.Length > 0 && u.Length > 0; }
        }
    }
}
