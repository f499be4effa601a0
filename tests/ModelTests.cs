/*
 * Checks how a reported model string is matched to RoborockModels' catalogue and which fan choices
 * follow. Catalogued models take their two flags, and unknown ones get both extra choices.
 */
using System.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace RoborockTests
{
    public class ModelTests
    {
        /// <summary>
        /// These are the names of fan choices that appear or not depending on the model.
        /// </summary>
        static readonly string maxPlus = ap.kn(1550882818), mopOnly = ap.kn(1550882859), plain105 = ap.kn(1550882854);

        [Fact]
        public void aReportedModelGivesItsCatalogueFanChoices()
        {
            // code in MaxPlusCodes and not in NoMopOnlyCodes: Max+ and the mop-only name
            RoborockVacuum vacuum = new RoborockVacuum(new RoborockDeviceInfo { model = RoborockInfo.modelStart + ap.kn(1550886953) });
            Assert.Equal(ap.kn(1550886943), vacuum.model.family);
            // After the first four choices come the Max+ name and then the mop-only name.
            Assert.Equal(new[] { maxPlus, mopOnly }, vacuum.modes[0].choices.Skip(4));
        }

        [Theory]
        [InlineData(1550888403, false, false)]     // code in NoMopOnlyCodes only
        [InlineData(1550887199, true, false)]      // code in both
        [InlineData(1550887999, false, false)]     // empty code
        public void cataloguedFlagsFollowMaxPlusAndNoMopOnlyCodes(int name, bool hasMaxPlus, bool hasMopOnly)
        {
            // A leading space and upper case are given on purpose, and find still returns the
            // entry with its catalogue name.
            RoborockModel model = RoborockModels.find(" " + RoborockInfo.modelStart + ap.kn(name).ToUpperInvariant());
            Assert.Equal(ap.kn(name), model.name);
            Assert.Equal(new[] { hasMaxPlus, hasMopOnly }, new[] { model.hasMaxPlus, model.hasMopOnly });
        }

        [Fact]
        public void anUnknownModelGetsEveryFanChoice()
        {
            RoborockVacuum vacuum = new RoborockVacuum(new RoborockDeviceInfo { model = "roborock.vacuum.zz9" });
            Assert.Equal("zz9", vacuum.model.name);
            // An unknown model keeps zz9 as its name and gets both extra choices, but not
            // plain105.
            Assert.Equal(new[] { maxPlus, mopOnly }, vacuum.modes[0].choices.Skip(4));
            Assert.DoesNotContain(plain105, vacuum.modes[0].choices);
        }
    }
}
