/*
 * Drives SOLNOTECRoborock end to end against the standIn that Rig starts. It covers sign-in by
 * mailed code, reuse and expiry of the saved session, refused logins, and local reads and control
 * of both vacuum versions. It also covers falling back to the MQTT broker, single alerts, address
 * moves and going offline. standIn.command changes the standIn's behaviour mid-test, and
 * Rig.waitFor covers work the driver finishes on other threads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Newtonsoft.Json.Linq;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Devices;
using SOLNOTEC.Support;
using Xunit;

namespace RoborockTests
{
    /// <summary>The driver's jobs, through SOLNOTECRoborock as the host uses it, against the stand-in.</summary>
    public class DriverTests
    {
        [Fact]
        public void signsInByEmailedCode()
        {
            using (Rig rig = new Rig())
            {
                SOLNOTECRoborock driver = rig.connect();
                // Without a code, the first Link fails and has the standIn mail a code to the
                // address.
                Assert.False(driver.Link(Rig.email, string.Empty));
                Assert.True(driver.codeSent);
                Assert.Equal(new[] { Rig.email }, rig.codesSentTo);

                // The code is read back from the standIn's printed line. A true result fills
                // Devices keyed by duid, and onToken stores a session that holds a token.
                Assert.True(driver.Link(Rig.email, rig.code(), rig.saved));
                Assert.Equal(new[] { "dA01", "dL01" }, driver.Devices.Keys.OrderBy(k => k));
                Assert.NotEmpty((string)JObject.Parse(rig.saved)["token"]);
                // onAdd arrives from another thread, so the test waits for it instead of checking
                // at once.
                Rig.waitFor(() => rig.wasAdded("dL01"));
            }
        }

        [Fact]
        public void linksAgainFromTheSavedSessionUntilTheLoginExpires()
        {
            using (Rig rig = new Rig())
            {
                rig.signIn();
                SOLNOTECRoborock again = rig.connect();
                Assert.True(again.Link(Rig.email, string.Empty, rig.saved));
                // The saved session alone is enough, and no new code is requested.
                Assert.False(again.codeSent);

                rig.standIn.command("expire");
                SOLNOTECRoborock expired = rig.connect();
                // After "expire" the same saved session is rejected, so Link falls back to mailing
                // a code, the second one in this test.
                Assert.False(expired.Link(Rig.email, string.Empty, rig.saved));
                Assert.True(expired.codeSent);
                Assert.Equal(2, rig.codesSentTo.Count);
            }
        }

        [Fact]
        public void aRefusedSignInSaysWhy()
        {
            using (Rig rig = new Rig())
            {
                SOLNOTECRoborock stranger = rig.connect();
                Assert.False(stranger.Link("stranger@example.com", string.Empty));
                Assert.True(stranger.wasRefused);
                Assert.Equal(1, rig.invalidLogins);
                // The error ends with the wording RoborockCloud.words gives for 2018, and
                // onInvalidLogin has fired once.
                Assert.Contains(rig.errors, e => e.EndsWith(RoborockCloud.words(2018, string.Empty)));

                SOLNOTECRoborock wrong = rig.connect();
                wrong.Link(Rig.email, string.Empty);
                // The guess is picked to differ from the mailed code, so it is always wrong and
                // Devices stays empty.
                Assert.False(wrong.Link(Rig.email, rig.code() == "000000" ? "111111" : "000000", rig.saved));
                Assert.Empty(wrong.Devices);
            }
        }

        [Fact]
        public void readsEachVacuumOverItsLocalSession()
        {
            using (Rig rig = new Rig())
            {
                SOLNOTECRoborock driver = rig.signIn();
                Rig.waitFor(() => rig.wasAdded("dL01") && rig.wasAdded("dA01"), 20);
                // lastLocal records the address and frame version each vacuum was last reached by.
                Assert.Equal("127.0.0.1 L01", rig.vacuum("dL01").lastLocal);
                Assert.Equal("127.0.0.2 A01", rig.vacuum("dA01").lastLocal);

                RoborockVacuum down = driver.Devices["dL01"];
                Assert.Equal(ap.kn(1550880847), down.statusText);      // state 8
                Assert.Equal(100, down.battery);
                Assert.Equal(new[] { ap.kn(1550881029), "Kitchen", "Living room" }, down.programs);
                Assert.Equal(50, down.consumables[ap.kn(1550878335)]);
                Assert.Contains(string.Format(ap.kn(1550877974), 100), down.details);
                Assert.Equal("127.0.0.2", driver.Devices["dA01"].Address);
                Assert.Equal(100, driver.Devices["dA01"].battery);
                // Two further catalogue entries are reported through onError rather than appearing
                // in Devices.
                Assert.Contains(rig.errors, e => e.Contains("Wet dry") && e.Contains("roborock.wetdryvac.a56"));
                Assert.Contains(rig.errors, e => e.Contains("Newest") && e.Contains("B01"));
            }
        }

        [Fact]
        public void controlsAVacuumAndReadsItBack()
        {
            using (Rig rig = new Rig())
            {
                RoborockVacuum vacuum = rig.signIn().Devices["dL01"];
                Rig.waitFor(() => rig.wasAdded("dL01"));
                RoborockStandIn.Vacuum robot = rig.vacuum("dL01");

                vacuum.setProgram("Kitchen");
                vacuum.setStart();
                // Choosing Kitchen and then starting leaves the standIn's robot with the segment
                // list [16].
                Assert.Equal(new[] { 16 }, robot.segments);
                Assert.Equal(SOLNOTECApplianceStatus.running, vacuum.status);

                vacuum.setStop();
                Assert.Equal(3, robot.state);
                Assert.Equal(SOLNOTECApplianceStatus.finished, vacuum.status);

                vacuum.setCommand(vacuum.commands[2].id);       // dock
                Assert.Equal(6, robot.state);

                SOLNOTECApplianceMode suction = vacuum.modes[0];
                // The fourth suction choice reaches the robot as fan value 104 and is echoed back
                // into the mode's value.
                vacuum.setMode(suction.id, suction.choices[3]);
                Assert.Equal(104, robot.fan);
                Assert.Equal(suction.choices[3], suction.value);
            }
        }

        [Fact]
        public void usesTheCloudBrokerWithoutALocalSession()
        {
            using (Rig rig = new Rig())
            {
                // "local off" leaves no local session, and the one-second poll brings the battery
                // level quickly over the broker.
                rig.standIn.command("local off");
                RoborockVacuum vacuum = rig.signIn(1).Devices["dL01"];
                Rig.waitFor(() => vacuum.battery == 100);
                vacuum.setCommand(vacuum.commands[3].id);       // spot
                Assert.Equal(11, rig.vacuum("dL01").state);
                Assert.Equal(SOLNOTECApplianceStatus.running, vacuum.status);
                Assert.Contains(rig.printed.ToList(), line => line.EndsWith("via MQTT"));

                JObject otherKeys = JObject.Parse(rig.saved);
                otherKeys["k"] = "changed";
                SOLNOTECRoborock refused = rig.connect();
                // With "k" changed, Link still returns true. The refusal comes from the broker
                // afterwards, so the test waits for mqttWasRefused.
                Assert.True(refused.Link(Rig.email, string.Empty, otherKeys.ToString()));
                Rig.waitFor(() => refused.mqttWasRefused);

                // A broker that drops each link is tried again after a pause, not at once.
                int links = 0;
                using (TcpListener dropping = new TcpListener(IPAddress.Loopback, 0))
                {
                    dropping.Start();
                    // This listener accepts each connection, closes it at once and counts it.
                    new Thread(() => { try { while (true) { dropping.AcceptTcpClient().Dispose(); Interlocked.Increment(ref links); } } catch (Exception) { } }) { IsBackground = true }.Start();
                    Assert.True(rig.connect().Link(Rig.email, string.Empty, rig.savedWithBroker(dropping)));
                    Thread.Sleep(2000);
                    // Two seconds after the first drop only one link has been made, so no retry
                    // came within that time.
                    Assert.Equal(1, links);
                }

                // One that never answers the CONNECT is not taken for refused credentials.
                using (TcpListener silent = new TcpListener(IPAddress.Loopback, 0))
                {
                    // The listener is started but never accepts, so the connection opens while the
                    // CONNECT gets no reply.
                    silent.Start();
                    SOLNOTECRoborock waiting = rig.connect();
                    List<string> console = new List<string>();
                    waiting.setConsole(line => { lock (console) console.Add(line); });
                    Assert.True(waiting.Link(Rig.email, string.Empty, rig.savedWithBroker(silent)));
                    // The timeout appears as a console line joining mqttConnect and
                    // SOLNOTECMqtt.timeoutString. Unlike a refusal, it leaves mqttWasRefused
                    // false.
                    Rig.waitFor(() => { lock (console) return console.Contains("mqttConnect " + SOLNOTECMqtt.timeoutString); }, 15);
                    Assert.False(waiting.mqttWasRefused);
                }
            }
        }

        [Fact]
        public void anErrorRaisesOneAlert()
        {
            using (Rig rig = new Rig())
            {
                rig.signIn(1);
                Rig.waitFor(() => rig.wasAdded("dL01"));
                rig.standIn.command("error dL01 5");
                Rig.waitFor(() => rig.alerts.Count > 0);
                Thread.Sleep(1500);        // the MQTT push and the next poll bring the same code
                // There is exactly one entry, in Rig's "ID text" form, so a code that arrived
                // twice raised a single alert.
                Assert.Equal(new[] { "dL01 " + ap.kn(1550884122) }, rig.alerts);
            }
        }

        [Fact]
        public void aBroadcastMovesTheLocalSession()
        {
            using (Rig rig = new Rig())
            {
                RoborockVacuum vacuum = rig.signIn().Devices["dL01"];
                Rig.waitFor(() => rig.wasAdded("dL01"));
                // After "move", Address follows the new address and the next local session goes
                // there with version L01.
                rig.standIn.command("move dL01 127.0.0.5");
                Rig.waitFor(() => vacuum.Address == "127.0.0.5");
                Rig.waitFor(() => rig.vacuum("dL01").lastLocal == "127.0.0.5 L01");
            }
        }

        [Fact]
        public void aVacuumOutOfReachGoesOffline()
        {
            using (Rig rig = new Rig())
            {
                RoborockVacuum vacuum = rig.signIn(1).Devices["dL01"];
                Rig.waitFor(() => rig.wasAdded("dL01"));
                // Disposing the standIn leaves the vacuum with nothing to answer. With a
                // one-second poll, its status must turn offline within waitFor's ten seconds.
                rig.standIn.Dispose();
                Rig.waitFor(() => vacuum.status == SOLNOTECApplianceStatus.offline);
            }
        }
    }
}
