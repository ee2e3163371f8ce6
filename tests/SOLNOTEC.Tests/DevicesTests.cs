using System.Collections.Generic;
using Newtonsoft.Json.Linq;
using SOLNOTEC.Devices;
using Xunit;

namespace SOLNOTEC.Tests
{
    public class DevicesTests
    {
        [Fact]
        public void StillClampsAndIsStill()
        {
            JObject look = JellyFishLook.still(300, -5, 10, 0);

            Assert.Equal(new[] { 255, 0, 10 }, JellyFishLook.firstColor(look));
            Assert.Equal(1, JellyFishLook.brightness(look));
            Assert.True(JellyFishLook.isStill(look));
        }

        [Fact]
        public void WithBrightnessLeavesTheCallersLookAndAddsAMissingScene()
        {
            JObject look = JellyFishLook.still(1, 2, 3, 50);
            JObject bare = JObject.Parse("{\"colors\":[1,2,3]}");

            Assert.Equal(80, JellyFishLook.brightness(JellyFishLook.withBrightness(look, 80)));
            Assert.Equal(50, JellyFishLook.brightness(look));
            Assert.Equal(30, JellyFishLook.brightness(JellyFishLook.withBrightness(bare, 30)));
            Assert.Null(bare["scene"]);
        }

        [Fact]
        public void MissingOrBadInputGivesZeroOrNull()
        {
            Assert.Equal(0, JellyFishLook.brightness(null));
            Assert.Equal(0, JellyFishLook.brightness(JObject.Parse("{\"scene\":{\"brightness\":\"x\"}}")));
            Assert.Null(JellyFishLook.firstColor(JObject.Parse("{\"colors\":[1,2]}")));
            Assert.Null(JellyFishLook.firstColor(JObject.Parse("{\"colors\":[1,\"x\",3]}")));
            Assert.Null(JellyFishLook.parse("[1]"));
            Assert.Null(JellyFishLook.parse("{bad"));
        }

        [Fact]
        public void ZoneTakesTheControllersStateAndKeepsItsColourWhenOff()
        {
            JellyFishZone zone = new JellyFishZone(new SOLNOTECJellyFish(), "Front");

            zone.withSOLNOTECName(true, string.Empty, JellyFishLook.still(0, 0, 255, 40));
            Assert.True(zone.isOn);
            Assert.Equal(0.4, zone.I, 3);
            Assert.Equal(255, zone.B);
            Assert.Equal(2 / 3.0, zone.H, 3);
            Assert.Equal(1, zone.S, 3);

            zone.withSOLNOTECName(false, string.Empty, JellyFishLook.still(255, 0, 0, 90));
            Assert.False(zone.isOn);
            Assert.Equal(0, zone.I);
            Assert.Equal(255, zone.B);
            Assert.Equal(0, zone.R);
        }

        [Fact]
        public void ZoneWithNoSocketRefusesOnAndOff()
        {
            JellyFishZone zone = new JellyFishZone(new SOLNOTECJellyFish(), "Front");

            zone.setOn();
            Assert.False(zone.isOn);
            Assert.Equal(0, zone.I);

            zone.withSOLNOTECName(true, string.Empty, JellyFishLook.still(0, 255, 0, 60));
            zone.setOff();
            Assert.True(zone.isOn);
            Assert.Equal(0.6, zone.I, 3);
        }

        [Fact]
        public void LinkRefusesATextThatIsNoAddress()
        {
            List<string> events = new List<string>();
            using (SOLNOTECJellyFish driver = new SOLNOTECJellyFish
            {
                onBegin = () => events.Add("begin"),
                onInvalidIP = () => events.Add("invalid"),
                onEnd = () => events.Add("end")
            })
            {
                driver.Link("controller.local");

                Assert.Equal(new[] { "begin", "invalid", "end" }, events);
                Assert.False(driver.isLinked);
                Assert.False(driver.isListening);
                Assert.Equal(string.Empty, driver.Address);
            }
        }
    }
}
