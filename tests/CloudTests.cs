/*
 * Checks RoborockCloud's session rules. A saved session loads only for the e-mail it was saved
 * under, and a driver that asks twice for a sign-in code sees the standIn mail only one.
 */
using System;
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace RoborockTests
{
    /// <summary>The rules of the cloud session: whose it is, and how often a code is mailed.</summary>
    public class CloudTests
    {
        const string saved = "{\"email\":\"owner@example.com\",\"token\":\"t1\",\"u\":\"u1\",\"deviceId\":\"dev\"}";

        [Fact]
        public void aSavedSessionServesOnlyItsOwnAccount()
        {
            RoborockCloud cloud = new RoborockCloud();
            // This address differs from the saved one only in letter case, and the session still
            // loads, so the match ignores case.
            cloud.load(saved, "Owner@Example.com");
            Assert.False(cloud.needsCode);
            Assert.Equal("dev", cloud.session.deviceId);
            cloud.load(saved, "other@example.com");
            Assert.True(cloud.needsCode);
            Exception bad = null;
            cloud.onException = (what, ex) => bad = ex;
            // Broken JSON goes to onException and still asks for a code. The deviceId left
            // afterwards is 22 characters long, so it is not the three-letter saved one.
            cloud.load("{not json", "owner@example.com");
            Assert.True(cloud.needsCode);
            Assert.NotNull(bad);
            Assert.Equal(22, cloud.session.deviceId.Length);
        }

        [Fact]
        public void aSecondAskWithinTwoMinutesMailsNoNewCode()
        {
            using (Rig rig = new Rig())
            {
                SOLNOTECRoborock driver = rig.connect();
                driver.Link(Rig.email, string.Empty);
                driver.Link(Rig.email, string.Empty);
                Assert.True(driver.codeSent);
                // onCodeSent fires for both Links, yet the standIn prints only one code line.
                Assert.Equal(2, rig.codesSentTo.Count);
                Assert.Single(rig.printed, line => line.StartsWith("Code for "));
            }
        }
    }
}
