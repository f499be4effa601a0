using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace RoborockTests
{
    public class InterlockTests
    {
        [Fact]
        public void anInterlockListKeepsOneModeOn()
        {
            // Current starts empty, and each setMode replaces it, so only the last mode chosen is
            // held.
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(null, new SOLNOTECListButtonsDevice { Name = "Fan" }, "speed", 4);
            Assert.Equal(string.Empty, list.Current);
            list.setMode("quiet");
            Assert.Equal("quiet", list.Current);
            list.setMode("max");
            Assert.Equal("max", list.Current);
        }
    }
}
