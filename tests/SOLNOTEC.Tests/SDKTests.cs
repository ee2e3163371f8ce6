using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK;
using SOLNOTEC.SDK.Device;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class SDKTests
    {
        class Owner : ICPLLCOwner
        {
        }

        [Fact]
        public void InterlockKeepsTheLastMode()
        {
            CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(new Owner(), new SOLNOTECListButtonsDevice { Name = "Modes" }, "Mode");

            Assert.Equal(string.Empty, list.Current);
            list.setMode("Day");
            list.setMode("Night");
            Assert.Equal("Night", list.Current);
        }
    }
}
