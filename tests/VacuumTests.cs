/*
 * Unit tests that drive a RoborockVacuum built with a stub sender and check its state, alerts and
 * outgoing commands. Status, room and consumable replies are built as JSON and fed through apply,
 * applyRooms and applyConsumables. Each outgoing command lands in the shared sent list as one
 * string. The tests then compare that list, or properties such as status, battery, modes and
 * programs, with exact expected values.
 */
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using Xunit;

namespace RoborockTests
{
    /// <summary>The rules RoborockVacuum reads replies and sends commands by.</summary>
    public class VacuumTests
    {
        static readonly string kState = ap.kn(1550878511), kStateAlt = ap.kn(1550878483), kBattery = ap.kn(1550878489), kWater = ap.kn(1550878551),
            kCleaning = ap.kn(1550878649), kError = ap.kn(1550878709);
        /// <summary>
        /// Each outgoing command is recorded as the method, a space, and its parameters serialized
        /// to JSON, so a null parameter shows as "null". Tests clear it between phases.
        /// </summary>
        readonly List<string> sent = new List<string>();

        RoborockVacuum vacuum()
        {
            RoborockVacuum v = new RoborockVacuum(new RoborockDeviceInfo { duid = "d1", name = "Hall", online = true });
            // The stub returns null for every call, so the device never sees a reply to its own
            // commands.
            v.send = (method, parameters) => { sent.Add(method + " " + JsonConvert.SerializeObject(parameters)); return null; };
            return v;
        }

        /// <summary>
        /// Takes alternating key and value arguments. An odd count throws when pairs[i + 1] runs
        /// past the end.
        /// </summary>
        static JObject status(params object[] pairs)
        {
            JObject o = new JObject();
            for (int i = 0; i < pairs.Length; i += 2) o[(string)pairs[i]] = JToken.FromObject(pairs[i + 1]);
            return o;
        }

        [Fact]
        public void aStatusReplyChangesOnlyWhatItCarries()
        {
            RoborockVacuum v = vacuum();
            // A reply wrapped in an array is accepted like a bare object. The battery value 77.6
            // is expected to come back as 78.
            Assert.True(v.apply(new JArray(status(kState, 8, kBattery, 77.6))));
            Assert.Equal(78, v.battery);
            // This reply carries no battery key, so the earlier 78 must survive.
            Assert.True(v.apply(status(kStateAlt, 5, kState, 10)));
            Assert.Equal(SOLNOTECApplianceStatus.paused, v.status);
            Assert.Equal(78, v.battery);
            // An empty array and a plain string are both rejected with false.
            Assert.False(v.apply(new JArray()));
            Assert.False(v.apply(new JValue("busy")));
            v.apply(status(kState, 101));
            Assert.Equal(SOLNOTECApplianceStatus.offline, v.status);
        }

        [Fact]
        public void alertsComeOnlyWhenTheErrorTurnsToAnotherNonZeroCode()
        {
            RoborockVacuum v = vacuum();
            List<string> alerts = new List<string>();
            v.onAlert = (who, text) => alerts.Add(text);
            // The first non-zero error gives one alert. Repeating 5 gives none, clearing to 0
            // gives none, and 99 gives a second alert with the code formatted in.
            v.apply(status(kState, 12, kError, 5));
            v.apply(status(kError, 5));
            v.apply(status(kError, 0));
            v.apply(status(kError, 99));
            Assert.Equal(new[] { ap.kn(1550884122), string.Format(ap.kn(1550878696), 99) }, alerts);
        }

        [Fact]
        public void startCleansTheChosenRoomResumesOrCleansTheWholeHome()
        {
            RoborockVacuum v = vacuum();
            v.applyRooms(new JArray(new JArray(16, "11"), new JArray(17, "99")), new Dictionary<string, string> { { "11", "Kitchen" } });
            // Room 17 has no entry in the name map, so it gets a formatted fallback name.
            Assert.Equal(new[] { ap.kn(1550881029), string.Format(ap.kn(1550878231), 17), "Kitchen" }, v.programs);
            v.setProgram("Kitchen");
            // "Cellar" is not among the programs, and the sent list that follows still cleans only
            // segment 16.
            v.setProgram("Cellar");
            v.setStart();
            Assert.Equal(new[] { ap.kn(1550878199) + " [{\"segments\":[16],\"repeat\":1}]", ap.kn(1550892373) + " null" }, sent);

            // With a non-zero cleaning count in this state, start must send a different command
            // from a fresh clean.
            v.apply(status(kState, 10, kCleaning, 3));
            sent.Clear();
            v.setStart();
            Assert.Equal(ap.kn(1550878096) + " null", sent[0]);

            v.apply(status(kState, 8, kCleaning, 0));
            // With no rooms left and nothing in progress, start falls back to the plain whole-home
            // command.
            v.applyRooms(new JArray(), new Dictionary<string, string>());
            sent.Clear();
            v.setStart();
            Assert.Equal(ap.kn(1550878112) + " null", sent[0]);
        }

        [Fact]
        public void finishedNeedsACleanSinceTheLastStart()
        {
            RoborockVacuum v = vacuum();
            v.apply(status(kState, 5, kCleaning, 1));
            Assert.Equal(SOLNOTECApplianceStatus.running, v.status);
            Assert.True(v.commands[0].enabled);
            v.apply(status(kState, 8, kCleaning, 0));
            Assert.Equal(SOLNOTECApplianceStatus.finished, v.status);
            Assert.False(v.commands[0].enabled);
            // After a new start, the same state 8 without a clean since that start reads as idle
            // rather than finished.
            v.setStart();
            v.apply(status(kState, 8));
            Assert.Equal(SOLNOTECApplianceStatus.idle, v.status);
        }

        [Fact]
        public void modesAppearWithTheirKeysAndSendOnlyWhatTheyKnow()
        {
            RoborockVacuum v = vacuum();
            // Only one mode exists until a reply carries the water key.
            Assert.Single(v.modes);
            v.apply(status(kWater, 230));
            SOLNOTECApplianceMode water = v.modes[1];
            Assert.Equal(ap.kn(1550883041), water.value);
            Assert.Contains(ap.kn(1550883033), water.choices);      // the fine scale offers 250
            v.setMode(water.id, ap.kn(1550883067));
            v.setMode(water.id, "nonsense");
            v.setMode(v.modes[0].id, "nonsense");
            // Together the three setMode calls give exactly these four sends, so the unknown
            // choices add nothing of their own.
            Assert.Equal(new[] { ap.kn(1550877706) + " [225]", ap.kn(1550892373) + " null", ap.kn(1550877706) + " [200]", ap.kn(1550892373) + " null" }, sent);
        }

        [Fact]
        public void consumablesCountDownToZero()
        {
            RoborockVacuum v = vacuum();
            v.applyConsumables(new JArray(status(ap.kn(1550878316), 540000, ap.kn(1550878384), 999999999)));
            // 540000 is expected to give 50, and the oversized value stops at 0 rather than going
            // negative.
            Assert.Equal(new Dictionary<string, int> { { ap.kn(1550878335), 50 }, { ap.kn(1550878275), 0 } }, v.consumables);
        }
    }
}
