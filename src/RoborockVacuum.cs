/*
 * Presents one robot vacuum as a generic appliance device. It builds the device's identity,
 * programs, commands and modes from a RoborockDeviceInfo, then keeps them current from status,
 * room-mapping and consumable replies passed to apply, applyRooms and applyConsumables. Each of
 * those parses its reply into private fields under the sync lock and then calls updateState, which
 * rebuilds the base-class status, flags, cycle, mode values and detail lines from those fields.
 * The start, stop, command and mode overrides become execute calls: execute sends an RPC through
 * the send delegate, then asks for status, feeds that reply back through apply and raises
 * onChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Devices
{
    public class RoborockVacuum : SOLNOTECApplianceDevice
    {
        public const string cWholeHome = "Whole Home";
        public const string cSuction = "suction";
        public const string cWater = "water";
        public const string cRoute = "route";
        public const string cPause = "pause";
        public const string cResume = "resume";
        public const string cDock = "dock";
        public const string cSpot = "spot";
        public const string cLocate = "locate";

        /// <summary>
        /// Last error code taken from a status reply; 0 means no error. applyStatus raises an alert
        /// only when this value changes to something other than 0.
        /// </summary>
        private int errorCode;
        /// <summary>
        /// Cleaning indicator from the status reply. Its values 2 and 3 choose the cycle text, and
        /// 3 makes a resume use the continue RPC instead of start.
        /// </summary>
        private int inCleaning;
        private int fanPower;
        private int waterMode;
        private int mopRoute;
        /// <summary>
        /// Set the first time updateState sees a cleaning code. It lets a later stop with
        /// inCleaning at 0 be reported as finished rather than idle. execute clears it before each
        /// start or segment RPC.
        /// </summary>
        private bool cleaningStarted;

        /// <summary>
        /// Transport used by execute: it receives an RPC method name and its parameters and returns
        /// the reply token. While it is null, commands are only logged.
        /// </summary>
        public Func<string, object, JToken> send;
        public Action<RoborockVacuum, string> onAlert;
        public Action<RoborockVacuum> onChanged;

        /// <summary>
        /// Maps room names to segment ids for room programs; lookups ignore case, so names that
        /// differ only in case share one entry. It is filled by applyRooms and read by setStart
        /// under sync.
        /// </summary>
        private readonly Dictionary<string, int> rooms = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Guards rooms, consumables and the status fields across apply, applyRooms,
        /// applyConsumables, setInfo, setOffline and setProgram.
        /// </summary>
        private readonly object sync = new object();

        /// <summary>
        /// Log fragments are joined as prefix, device Name, fragment and an optional argument
        /// before they are handed to onConsole.
        /// </summary>
        private static readonly string sLogPrefix = ap.kn(1550882978);
        private static readonly string sLogInfo = ap.kn(1550882972);
        private static readonly string sLogOffline = ap.kn(1550882956);
        private static readonly string sLogStatus = ap.kn(1550883019);
        private static readonly string sLogRooms = ap.kn(1550878264);
        private static readonly string sLogConsumables = ap.kn(1550878214);
        private static readonly string sLogStart = ap.kn(1550878130);
        private static readonly string sLogStop = ap.kn(1550890817);
        private static readonly string sLogProgram = ap.kn(1550890948);
        private static readonly string sLogCommand = ap.kn(1550890544);
        private static readonly string sLogMode = ap.kn(1550890540);
        private static readonly string sLogModeChoice = ap.kn(1550890525);
        private static readonly string sLogSend = ap.kn(1550877785);

        /// <summary>
        /// Label parts used by productName and by the Model and details text. The open and close
        /// parts wrap the raw model id.
        /// </summary>
        private static readonly string sProductPrefix = ap.kn(1550892158);
        private static readonly string sManufacturer = ap.kn(1550881063);
        private static readonly string sModelOpen = ap.kn(1550889005);
        private static readonly string sModelClose = ap.kn(1550884971);
        private static readonly string sApplianceType = ap.kn(1550881046);
        private static readonly string sWholeHome = ap.kn(1550881029);

        /// <summary>
        /// Command ids are matched in setCommand, and updateState uses them to decide which
        /// commands are enabled.
        /// </summary>
        private static readonly string sCmdPauseId = ap.kn(1550881138);
        private static readonly string sCmdPauseName = ap.kn(1550881126);
        private static readonly string sCmdResumeId = ap.kn(1550881130);
        private static readonly string sCmdResumeName = ap.kn(1550881119);
        private static readonly string sCmdDockId = ap.kn(1550881088);
        private static readonly string sCmdDockName = ap.kn(1550881207);
        private static readonly string sCmdSpotId = ap.kn(1550881184);
        private static readonly string sCmdSpotName = ap.kn(1550881175);
        private static readonly string sCmdLocateId = ap.kn(1550881156);
        private static readonly string sCmdLocateName = ap.kn(1550881161);

        /// <summary>
        /// Mode ids. Only suction is created in the constructor; water and route modes are added by
        /// applyStatus once their keys show up in a status reply.
        /// </summary>
        private static readonly string sSuctionModeId = ap.kn(1550881274);
        private static readonly string sSuctionModeName = ap.kn(1550881260);
        private static readonly string sWaterModeId = ap.kn(1550881487);
        private static readonly string sWaterModeName = ap.kn(1550878680);
        private static readonly string sRouteModeId = ap.kn(1550881075);
        private static readonly string sRouteModeName = ap.kn(1550878664);

        /// <summary>
        /// Fan speed labels. The number in each field name is the power value it maps to in
        /// fanSpeeds, and both 105 labels map to 105.
        /// </summary>
        private static readonly string sSpeed101 = ap.kn(1550883305);
        private static readonly string sSpeed102 = ap.kn(1550883293);
        private static readonly string sSpeed103 = ap.kn(1550883276);
        private static readonly string sSpeed104 = ap.kn(1550882864);
        private static readonly string sSpeed105 = ap.kn(1550882854);
        private static readonly string sSpeed105MopOnly = ap.kn(1550882859);
        private static readonly string sSpeed106 = ap.kn(1550882833);
        private static readonly string sSpeed108 = ap.kn(1550882818);
        private static readonly string sSpeed109 = ap.kn(1550882825);
        private static readonly string sSpeed110 = ap.kn(1550882913);

        private static readonly string sRoute300 = ap.kn(1550882901);
        private static readonly string sRoute301 = ap.kn(1550882884);
        private static readonly string sRoute302 = ap.kn(1550882833);
        private static readonly string sRoute303 = ap.kn(1550882891);
        private static readonly string sRoute304 = ap.kn(1550883007);
        private static readonly string sRoute306 = ap.kn(1550882913);

        private static readonly string sWater200 = ap.kn(1550882859);
        private static readonly string sWater201 = ap.kn(1550883067);
        private static readonly string sWater202 = ap.kn(1550883041);
        private static readonly string sWater203 = ap.kn(1550883026);
        private static readonly string sWater209 = ap.kn(1550882913);
        private static readonly string sWater250 = ap.kn(1550883033);

        /// <summary>
        /// Status reply keys. Where an alternate key exists, readInt uses it only when the primary
        /// key is absent.
        /// </summary>
        private static readonly string sKeyState = ap.kn(1550878511);
        private static readonly string sKeyStateAlt = ap.kn(1550878483);
        private static readonly string sKeyBattery = ap.kn(1550878489);
        private static readonly string sKeyBatteryAlt = ap.kn(1550878475);
        private static readonly string sKeyFan = ap.kn(1550878577);
        private static readonly string sKeyFanAlt = ap.kn(1550878561);
        private static readonly string sKeyWater = ap.kn(1550878551);
        private static readonly string sKeyWaterAlt = ap.kn(1550878528);
        private static readonly string sKeyRoute = ap.kn(1550878646);
        private static readonly string sKeyCleaning = ap.kn(1550878649);
        private static readonly string sKeyArea = ap.kn(1550878615);
        private static readonly string sKeySeconds = ap.kn(1550878596);
        private static readonly string sKeyError = ap.kn(1550878709);
        private static readonly string sKeyErrorAlt = ap.kn(1550878690);

        /// <summary>
        /// Format strings for string.Format. The snapshot format receives ToString() and
        /// isAvailable, so applyStatus can tell whether anything visible changed.
        /// </summary>
        private static readonly string sSnapshotFormat = ap.kn(1550878525);
        private static readonly string sAlertFormat = ap.kn(1550878696);
        private static readonly string sRoomFormat = ap.kn(1550878231);
        private static readonly string sStateFormat = ap.kn(1550878429);
        private static readonly string sErrorPrefix = ap.kn(1550878413);
        private static readonly string sCyclePhase3 = ap.kn(1550877986);
        private static readonly string sCyclePhase2 = ap.kn(1550878015);
        private static readonly string sBatteryFormat = ap.kn(1550877974);
        private static readonly string sCleanedFormat = ap.kn(1550877954);
        private static readonly string sConsumableFormat = ap.kn(1550878039);
        private static readonly string sDetailsPrefix = ap.kn(1550878016);
        private static readonly string sStatusFormat = ap.kn(1550877770);

        /// <summary>
        /// RPC method names passed to send; sRpcStatus is requested after every command so that the
        /// state refreshes.
        /// </summary>
        private static readonly string sRpcContinue = ap.kn(1550878096);
        private static readonly string sRpcStart = ap.kn(1550878112);
        private static readonly string sRpcSegment = ap.kn(1550878199);
        private static readonly string sRpcStop = ap.kn(1550878191);
        private static readonly string sRpcPause = ap.kn(1550878174);
        private static readonly string sRpcDock = ap.kn(1550878158);
        private static readonly string sRpcSpot = ap.kn(1550877759);
        private static readonly string sRpcLocate = ap.kn(1550877742);
        private static readonly string sRpcFan = ap.kn(1550877712);
        private static readonly string sRpcWater = ap.kn(1550877706);
        private static readonly string sRpcRoute = ap.kn(1550877802);
        private static readonly string sRpcStatus = ap.kn(1550892373);

        /// <summary>
        /// Names for state codes. A code not listed here shows as sStateFormat filled with the
        /// number, and -1 (no status yet) shows as empty text.
        /// </summary>
        private static readonly Dictionary<int, string> stateNames = new Dictionary<int, string>
        {
            { 0, ap.kn(1550881246) }, { 1, ap.kn(1550881216) }, { 2, ap.kn(1550880819) }, { 3, ap.kn(1550880790) }, { 4, ap.kn(1550880797) },
            { 5, ap.kn(1550880886) }, { 6, ap.kn(1550880889) }, { 7, ap.kn(1550880849) }, { 8, ap.kn(1550880847) }, { 9, ap.kn(1550880958) },
            { 10, ap.kn(1550880937) }, { 11, ap.kn(1550880922) }, { 12, ap.kn(1550881014) }, { 13, ap.kn(1550881018) }, { 14, ap.kn(1550880982) },
            { 15, ap.kn(1550880985) }, { 16, ap.kn(1550880971) }, { 17, ap.kn(1550884645) }, { 18, ap.kn(1550884638) }, { 22, ap.kn(1550884618) },
            { 23, ap.kn(1550884709) }, { 25, ap.kn(1550884709) }, { 26, ap.kn(1550884703) }, { 28, ap.kn(1550884787) }, { 29, ap.kn(1550884771) },
            { 32, ap.kn(1550884757) }, { 33, ap.kn(1550884742) }, { 34, ap.kn(1550884862) }, { 100, ap.kn(1550884822) },
            { 101, ap.kn(1550884814) }, { 103, ap.kn(1550884400) }, { 202, ap.kn(1550884389) }, { 6301, ap.kn(1550884370) },
            { 6302, ap.kn(1550884356) }, { 6303, ap.kn(1550884370) }, { 6304, ap.kn(1550884475) }, { 6305, ap.kn(1550884438) },
            { 6306, ap.kn(1550884475) }, { 6307, ap.kn(1550884534) }, { 6308, ap.kn(1550884514) }, { 6309, ap.kn(1550884534) },
            { 6310, ap.kn(1550884483) }
        };

        /// <summary>
        /// Names for error codes. They feed both the alert text and the alerts list; the
        /// constructor passes that list through Distinct because some codes share a name.
        /// </summary>
        private static readonly Dictionary<int, string> errorNames = new Dictionary<int, string>
        {
            { 1, ap.kn(1550884579) }, { 2, ap.kn(1550884575) }, { 3, ap.kn(1550884554) }, { 4, ap.kn(1550884133) }, { 5, ap.kn(1550884122) },
            { 6, ap.kn(1550884210) }, { 7, ap.kn(1550884202) }, { 8, ap.kn(1550884166) }, { 9, ap.kn(1550884274) }, { 10, ap.kn(1550884259) },
            { 11, ap.kn(1550884231) }, { 12, ap.kn(1550884347) }, { 13, ap.kn(1550884329) }, { 14, ap.kn(1550884290) }, { 15, ap.kn(1550883902) },
            { 16, ap.kn(1550883862) }, { 17, ap.kn(1550883845) }, { 18, ap.kn(1550883964) }, { 19, ap.kn(1550883948) }, { 20, ap.kn(1550883911) },
            { 21, ap.kn(1550884007) }, { 22, ap.kn(1550883993) }, { 23, ap.kn(1550884094) }, { 24, ap.kn(1550884049) }, { 25, ap.kn(1550883639) },
            { 26, ap.kn(1550883618) }, { 27, ap.kn(1550883610) }, { 28, ap.kn(1550883701) }, { 29, ap.kn(1550883695) }, { 30, ap.kn(1550883672) },
            { 31, ap.kn(1550883770) }, { 32, ap.kn(1550883728) }, { 34, ap.kn(1550883725) }, { 35, ap.kn(1550883821) }, { 36, ap.kn(1550883785) },
            { 37, ap.kn(1550883374) }, { 38, ap.kn(1550883328) }, { 39, ap.kn(1550883425) }, { 40, ap.kn(1550883406) }, { 41, ap.kn(1550883503) },
            { 42, ap.kn(1550883456) }, { 43, ap.kn(1550883557) }, { 44, ap.kn(1550883524) }, { 45, ap.kn(1550883785) }, { 48, ap.kn(1550883106) },
            { 49, ap.kn(1550883099) }, { 51, ap.kn(1550883081) }, { 52, ap.kn(1550883178) }, { 53, ap.kn(1550883139) }, { 54, ap.kn(1550883237) },
            { 55, ap.kn(1550883206) }, { 56, ap.kn(1550883323) }
        };

        /// <summary>
        /// Label to power lookup used by setMode. fanName searches it in reverse, and it handles
        /// 105 before the search because two labels share that value.
        /// </summary>
        private static readonly Dictionary<string, int> fanSpeeds = new Dictionary<string, int>
        {
            { sSpeed101, 101 }, { sSpeed102, 102 }, { sSpeed103, 103 }, { sSpeed104, 104 },
            { sSpeed105, 105 }, { sSpeed105MopOnly, 105 }, { sSpeed106, 106 }, { sSpeed108, 108 },
            { sSpeed109, 109 }, { sSpeed110, 110 }
        };

        /// <summary>
        /// Route label to value lookup. setMode uses it to send a route, and updateState finds the
        /// label whose value equals the current mopRoute.
        /// </summary>
        private static readonly Dictionary<string, int> mopRoutes = new Dictionary<string, int>
        {
            { sRoute300, 300 }, { sRoute301, 301 }, { sRoute302, 302 }, { sRoute303, 303 },
            { sRoute304, 304 }, { sRoute306, 306 }
        };

        public RoborockDeviceInfo info { get; private set; }
        private void assignInfo(RoborockDeviceInfo value) { info = value; }
        
        public RoborockModel model { get; private set; }
        private void assignModel(RoborockModel value) { model = value; }
        
        /// <summary>
        /// -1 means no status has been applied yet. applyStatus keeps the previous value whenever
        /// the state key is missing or not numeric.
        /// </summary>
        private int stateCode = -1;
        public string duid { get { return info.duid; } }
        /// <summary>
        /// Uses the product name reported by the device when it is non-empty. Otherwise it builds
        /// one from the prefix and the model table's name, and trims it in case either part is
        /// blank.
        /// </summary>
        public string productName { get { return info.productName.Length > 0 ? info.productName : (sProductPrefix + model.name).Trim(); } }
        public int battery { get; private set; }
        private void assignBattery(int value) { battery = value; }

        public int state { get { return stateCode; } }
        public int error { get { return errorCode; } }
        public double areaCleaned { get; private set; }
        private void assignArea(double value) { areaCleaned = value; }
        public int secondsCleaned { get; private set; }
        private void assignSeconds(int value) { secondsCleaned = value; }
        
        /// <summary>
        /// Remaining life per consumable, as a percentage from 0 to 100, keyed by the first name in
        /// each applyConsumables entry.
        /// </summary>
        public Dictionary<string, int> consumables { get; private set; } = new Dictionary<string, int>();

        public RoborockVacuum(RoborockDeviceInfo info)
        {
            // info and model must be set before Name and Model are built, because productName
            // reads both. fanChoices also reads model through the mode list below.
            assignInfo(info); assignModel(RoborockModels.find(info.model)); ID = info.duid;
            Name = info.name.Length > 0 ? info.name : productName;
            Manufacturer = sManufacturer; Model = productName + sModelOpen + info.model + sModelClose;
            SerialNumber = info.serialNumber; FirmwareVersion = info.firmware;
            Address = info.ip; applianceType = sApplianceType; isAvailable = info.online;
            hasStart = true; hasStop = true;
            programs = new List<string> { sWholeHome }; program = sWholeHome;
            // Every distinct error name is offered as a possible alert.
            alerts = errorNames.Values.Distinct().ToList();
            commands = new List<SOLNOTECApplianceCommand> { new SOLNOTECApplianceCommand { id = sCmdPauseId, name = sCmdPauseName }, new SOLNOTECApplianceCommand { id = sCmdResumeId, name = sCmdResumeName }, new SOLNOTECApplianceCommand { id = sCmdDockId, name = sCmdDockName }, new SOLNOTECApplianceCommand { id = sCmdSpotId, name = sCmdSpotName }, new SOLNOTECApplianceCommand { id = sCmdLocateId, name = sCmdLocateName } };
            modes = new List<SOLNOTECApplianceMode> { new SOLNOTECApplianceMode { id = sSuctionModeId, name = sSuctionModeName, choices = fanChoices() } };
            // Computes the initial status from stateCode -1: offline if info reports the device as
            // not online, otherwise unknown.
            updateState();
        }

        public void setInfo(RoborockDeviceInfo fresh)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogInfo);
            lock (sync)
            {
                // An empty address in the fresh info keeps the known address, so an update without
                // an address does not erase it.
                if (fresh.ip.Length == 0) { fresh.ip = info.ip; }
                assignInfo(fresh); assignModel(RoborockModels.find(fresh.model));
                Name = fresh.name.Length > 0 ? fresh.name : productName;
                FirmwareVersion = fresh.firmware;
            }
        }

        public void setOffline()
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogOffline);
            // Marking the device unavailable and recomputing at once reports it as offline and
            // disables start, stop, control and every command.
            lock (sync) { isAvailable = false; updateState(); }
        }

        /// <summary>
        /// Builds the suction choices for the current model. Max-plus models get the 108 label, and
        /// the 105 slot uses the mop-only label when the model supports it.
        /// </summary>
        private List<string> fanChoices()
        {
            var choices = new List<string> { sSpeed101, sSpeed102, sSpeed103, sSpeed104 };
            if (model.hasMaxPlus) { choices.Add(sSpeed108); }
            choices.Add(model.hasMopOnly ? sSpeed105MopOnly : sSpeed105); return choices;
        }

        /// <summary>
        /// Turns a reported power into a label. Listed values match exactly, and other values fall
        /// into ranges: 50 is at most 60 and gives sSpeed102, while 90 is above 77 and gives
        /// sSpeed104.
        /// </summary>
        private string fanName(int power)
        {
            if (power == 105) { return model.hasMopOnly ? sSpeed105MopOnly : sSpeed105; }
            string name = fanSpeeds.FirstOrDefault(entry => entry.Value == power).Key;
            if (name != null) { return name; }
            if (power <= 40) { return sSpeed101; }
            if (power <= 60) { return sSpeed102; }
            if (power <= 77) { return sSpeed103; }
            return sSpeed104;
        }

        /// <summary>
        /// A reported water mode above 220 is taken as the finer water scale. This switches both
        /// the values sent and the labels shown.
        /// </summary>
        private bool hasFineWater() { return waterMode > 220; }

        private List<string> waterChoices()
        {
            if (!hasFineWater()) { return new List<string> { sWater200, sWater201, sWater202, sWater203 }; }
            return new List<string> { sWater200, sWater201, sWater202, sWater203, sWater250 };
        }

        private int waterValue(string choice)
        {
            // The same label sends a different value on each scale. For example, sWater202 sends
            // 235 when the last reported mode is above 220, and 202 otherwise.
            if (choice == sWater201) { return hasFineWater() ? 225 : 201; }
            if (choice == sWater202) { return hasFineWater() ? 235 : 202; }
            if (choice == sWater203) { return hasFineWater() ? 245 : 203; }
            if (choice == sWater250) { return 250; }
            // Any unmatched choice, null included, sends 200.
            return 200;
        }

        private string waterName(int mode)
        {
            // Maps a reported mode to a label across both scales. For example, 205 falls in the
            // below-220 range with no matching case and gives sWater203, 208 gives sWater250, and
            // 230 is at most 237 and gives sWater202.
            if (mode <= 200) { return sWater200; }
            if (mode < 220)
            {
                switch (mode)
                {
                    case 201: return sWater201;
                    case 202: return sWater202;
                    case 208: return sWater250;
                    case 209: return sWater209;
                    default: return sWater203;
                }
            }
            if (mode <= 227) { return sWater201; }
            if (mode <= 237) { return sWater202; }
            if (mode <= 247) { return sWater203; }
            return sWater250;
        }

        public bool apply(JToken status)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogStatus);
            // A reply may be an array that wraps the status object, so its first element is used.
            // Anything that is not an object is rejected with false.
            JToken fields = status is JArray arr && arr.Count > 0 ? arr[0] : status;
            if (fields?.Type != JTokenType.Object) { return false; }
            lock (sync) { return applyStatus((JObject)fields); }
        }

        private bool applyStatus(JObject values)
        {
            // Snapshot of the visible state before the update. The method returns true only if the
            // snapshot after the update differs from it.
            var before = string.Format(sSnapshotFormat, ToString(), isAvailable);
            // Each field keeps its previous value when its key is missing or not numeric, so
            // partial replies do not reset state.
            stateCode = readInt(values, sKeyState, sKeyStateAlt) ?? stateCode;
            assignBattery(readInt(values, sKeyBattery, sKeyBatteryAlt) ?? battery);
            fanPower = readInt(values, sKeyFan, sKeyFanAlt) ?? fanPower; waterMode = readInt(values, sKeyWater, sKeyWaterAlt) ?? waterMode;
            mopRoute = readInt(values, sKeyRoute, null) ?? mopRoute; inCleaning = readInt(values, sKeyCleaning, null) ?? inCleaning;
            var area = readInt(values, sKeyArea, null); var seconds = readInt(values, sKeySeconds, null);
            // The raw area is divided by one million and rounded to one decimal: 12,345,678
            // becomes 12.3.
            if (area.HasValue) { assignArea(Math.Round(area.Value / 1000000.0, 1)); }
            if (seconds.HasValue) { assignSeconds(seconds.Value); }
            var err = readInt(values, sKeyError, sKeyErrorAlt);
            // The alert fires only on a change to a non-zero code, so a repeated error does not
            // fire it again. A change back to 0 clears the code without an alert.
            if (err.HasValue && err.Value != errorCode)
            {
                errorCode = err.Value;
                if (errorCode != 0)
                {
                    string alert;
                    // An error code with no known name gets a formatted text that carries the
                    // number.
                    lastAlert = errorNames.TryGetValue(errorCode, out alert) ? alert : string.Format(sAlertFormat, errorCode);
                    lastAlertTime = DateTime.Now;
                    onAlert?.Invoke(this, lastAlert);
                }
            }
            if (values[sKeyWater] != null)
            {
                // The water mode is added the first time a status reply carries the water key, and
                // only once.
                if (!modes.Any(m => m.id == sWaterModeId)) { modes.Add(new SOLNOTECApplianceMode { id = sWaterModeId, name = sWaterModeName, choices = waterChoices() }); }
            }
            if (values[sKeyRoute] != null)
            {
                // The route mode offers four choices, while mopRoutes also knows 302 and 306 so
                // that those can still be shown as the current value.
                if (!modes.Any(m => m.id == sRouteModeId)) { modes.Add(new SOLNOTECApplianceMode { id = sRouteModeId, name = sRouteModeName, choices = new List<string> { sRoute300, sRoute301, sRoute303, sRoute304 } }); }
            }
            lastSeen = DateTime.Now;
            // State 101 marks the device unavailable, and any other state marks it available
            // again.
            isAvailable = (stateCode != 101);
            updateState(); return string.Format(sSnapshotFormat, ToString(), isAvailable) != before;
        }

        public void applyRooms(JToken mapping,  Dictionary<string, string> names)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogRooms);
            // The mapping must be an array of [id, key] pairs. Anything else leaves the rooms and
            // programs unchanged.
            JArray ary = mapping as JArray;
            if (ary == null) { return; }
            lock (sync)
            {
                rooms.Clear();
                foreach (JArray room in ary.OfType<JArray>())
                {
                    // Pairs with fewer than two items are skipped. A null id becomes 0.
                    if (room.Count < 2) { continue; }
                    int roomId = ((int?)room[0]).GetValueOrDefault();
                    // The room key is looked up in names. A missing or empty name falls back to
                    // sRoomFormat with the id, and a later room with the same name replaces the
                    // earlier one.
                    if (!names.TryGetValue(RoborockCodec.text(room[1]) ?? string.Empty, out var roomName) || string.IsNullOrEmpty(roomName)) { roomName = string.Format(sRoomFormat, roomId); }
                    rooms[roomName] = roomId;
                }
                // Programs are Whole Home followed by room names in sorted order. A selected
                // program that no longer exists falls back to Whole Home.
                var prgs = new List<string> { sWholeHome };
                prgs.AddRange(rooms.Keys.OrderBy(key => key));
                programs = prgs;
                if (!programs.Contains(program)) { program = sWholeHome; }
            }
        }

        public void applyConsumables(JToken reply)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogConsumables);
            JArray ary = reply as JArray;
            // Accepts either the object itself or an array whose first element is the object.
            JObject o = ary != null && ary.Count > 0 ? ary[0] as JObject : reply as JObject;
            if (o == null) { return; }
            // Each entry holds a display name, a reply key and a full lifetime in the same units
            // as the reply value.
            var map = new[] { Tuple.Create(ap.kn(1550878335), ap.kn(1550878316), 1080000), Tuple.Create(ap.kn(1550878275), ap.kn(1550878384), 720000), Tuple.Create(ap.kn(1550878359), ap.kn(1550878360), 540000), Tuple.Create(ap.kn(1550878451), ap.kn(1550878437), 108000) };
            lock (sync)
            {
                foreach (var m in map)
                {
                    int? total = (int?)o[m.Item2];
                    // Remaining percentage is 100 minus the used share, floored at 0. For example,
                    // 540000 used of 1080000 gives 50, and 1200000 gives -11, which is clamped to
                    // 0.
                    if (total.HasValue) { consumables[m.Item1] = Math.Max(0, 100 - (int)Math.Round(total.Value * 100.0 / m.Item3)); }
                }
                updateState();
            }
        }

        private void updateState()
        {
            string name;
            // A known state code shows its name, -1 shows empty text, and any other code shows as
            // a formatted number.
            string stateText = stateNames.TryGetValue(stateCode, out name) ? name : stateCode < 0 ? string.Empty : string.Format(sStateFormat, stateCode);
            // Running includes the cleaning codes, codes 6, 15, 26 and 6310, and codes 22, 23 and
            // 25 only while inCleaning is non-zero.
            var running = isCleaning(stateCode) || stateCode == 6 || stateCode == 15 || stateCode == 26 || stateCode == 6310 || inCleaning != 0 && (stateCode == 22 || stateCode == 23 || stateCode == 25);
            // Order matters: offline wins over paused (code 10), paused over running, and finished
            // needs an earlier cleaning code plus inCleaning at 0 before unknown or idle is
            // chosen.
            if (!isAvailable) { status = SOLNOTECApplianceStatus.offline; }
            else if (stateCode == 10) { status = SOLNOTECApplianceStatus.paused; }
            else if (running) { status = SOLNOTECApplianceStatus.running; cleaningStarted = cleaningStarted || isCleaning(stateCode); }
            else if (cleaningStarted && inCleaning == 0) { status = SOLNOTECApplianceStatus.finished; }
            else if (stateCode < 0) { status = SOLNOTECApplianceStatus.unknown; }
            else { status = SOLNOTECApplianceStatus.idle; }
            // The error name replaces the state text only when the state is 12 and the error code
            // has a known name.
            statusText = errorCode != 0 && stateCode == 12 && errorNames.TryGetValue(errorCode, out name) ? sErrorPrefix + name : stateText;
            hasCycle = true;
            // The cycle shows a phase label when inCleaning is 3 or the state is 18, then the
            // other label for inCleaning 2 or state 17, and otherwise the selected program.
            cycle = inCleaning == 3 || stateCode == 18 ? sCyclePhase3 : inCleaning == 2 || stateCode == 17 ? sCyclePhase2 : program;
            canStart = isAvailable && status != SOLNOTECApplianceStatus.running;
            canStop = isAvailable && (status == SOLNOTECApplianceStatus.running || status == SOLNOTECApplianceStatus.paused);
            canControl = isAvailable;
            // Pause is enabled only while running and resume only while paused. Every other
            // command follows availability.
            foreach (var c in commands) { if (c.id == sCmdPauseId) { c.enabled = status == SOLNOTECApplianceStatus.running; } else if (c.id == sCmdResumeId) { c.enabled = status == SOLNOTECApplianceStatus.paused; } else { c.enabled = isAvailable; } }
            foreach (var m in modes)
            {
                if (m.id == sSuctionModeId) { m.value = fanPower > 0 ? fanName(fanPower) : string.Empty; }
                else if (m.id == sWaterModeId) { m.choices = waterChoices(); m.value = waterName(waterMode); }
                else if (m.id == sRouteModeId) { m.value = mopRoutes.FirstOrDefault(isCurrentRoute).Key ?? string.Empty; }
            }
            var parts = new List<string>();
            if (battery > 0) { parts.Add(string.Format(sBatteryFormat, battery)); }
            // The second figure is the area times 10.7639, rounded to a whole number, and the
            // minutes are whole: 12.3 and 125 seconds give 132 and 2.
            if (secondsCleaned > 0) { parts.Add(string.Format(sCleanedFormat, areaCleaned, Math.Round(areaCleaned * 10.7639), secondsCleaned / 60)); }
            foreach (var c in consumables) { parts.Add(string.Format(sConsumableFormat, c.Key, c.Value)); }
            parts.Add(sDetailsPrefix + productName + sModelOpen + info.model + sModelClose); details = parts;
        }

        private static bool isCleaning(int code)
        {
            switch (code)
            {
                case 5: case 7: case 11: case 16: case 17: case 18: return true;
                // Codes 6301 through 6309 also count as cleaning, while 6310 does not and is
                // treated as running in updateState instead.
                default: return code >= 6301 && !(code > 6309);
            }
        }

        private static int? readInt(JObject values, string key, string altKey)
        {
            var token = values[key] ?? (altKey == null ? null : values[altKey]);
            // Only numeric tokens are read, and floats are rounded: 12.6 becomes 13. Strings,
            // nulls and missing keys give null.
            return (token?.Type == JTokenType.Integer || token?.Type == JTokenType.Float) ? (int)Math.Round(token.Value<double>()) : default(int?);
        }

        public override void setStart()
        {
            // While paused, a start resumes: it uses the continue RPC when inCleaning is 3 and the
            // plain start RPC otherwise.
            onConsole?.Invoke(sLogPrefix + Name + sLogStart + program); if (status == SOLNOTECApplianceStatus.paused) { execute(inCleaning == 3 ? sRpcContinue : sRpcStart, null); return; }
            // A selected room program sends a segment clean for that room's id, run once. Whole
            // Home, or any name not in rooms, falls through to a plain start.
            int i; bool room; lock (sync) { room = rooms.TryGetValue(program, out i); } if (room) { execute(sRpcSegment, new object[] { new { segments = new[] { i }, repeat = 1 } }); return; }
            execute(sRpcStart, null);
        }
        public override void setStop()
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogStop); execute(sRpcStop, null);
        }
        public override void setProgram(string name)
        {
            // Unknown program names are ignored, but the state is still recomputed.
            onConsole?.Invoke(sLogPrefix + Name + sLogProgram + name); lock (sync) { if (programs.Contains(name)) { program = name; } updateState(); }
        }
        public override void setCommand(string id)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogCommand + id);
            if (id == sCmdPauseId) { execute(sRpcPause, null); }
            else if (id == sCmdResumeId) { execute(inCleaning == 3 ? sRpcContinue : sRpcStart, null); }
            else if (id == sCmdDockId) { execute(sRpcDock, null); }
            else if (id == sCmdSpotId) { execute(sRpcSpot, null); }
            else if (id == sCmdLocateId) { execute(sRpcLocate, null); }
        }
        public override void setMode(string id, string choice)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogMode + id + sLogModeChoice + choice); int value;
            // Suction and route choices that are not in their tables send nothing. Water choices
            // always send a value, with 200 as the fallback.
            if (id == sSuctionModeId) { if (fanSpeeds.TryGetValue(choice ?? string.Empty, out value)) { execute(sRpcFan, new[] { value }); } }
            else if (id == sWaterModeId) { execute(sRpcWater, new[] { waterValue(choice) }); }
            else if (id == sRouteModeId) { if (mopRoutes.TryGetValue(choice ?? string.Empty, out value)) { execute(sRpcRoute, new[] { value }); } }
        }
        private void execute(string method, object parameters)
        {
            onConsole?.Invoke(sLogPrefix + Name + sLogSend + method); if (send == null) { return; }
            // Clearing the flag before a new start means finished is reported only after this run
            // is seen cleaning.
            if (method == sRpcStart || method == sRpcSegment) { cleaningStarted = false; }
            // The command's own reply is discarded. The follow-up status reply goes through apply,
            // which takes the lock, and onChanged fires whether or not anything changed.
            send(method, parameters); apply(send(sRpcStatus, null)); onChanged?.Invoke(this);
        }

        public override string ToString() { return string.Format(sStatusFormat, Name, statusText, battery, errorCode, fanPower, waterMode, mopRoute, areaCleaned, secondsCleaned, program); }
        private bool isCurrentRoute(KeyValuePair<string, int> route) { return route.Value == mopRoute; }
    }
}
