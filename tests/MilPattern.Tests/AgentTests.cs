using System.IO;
using System.Linq;
using MilCommon;
using MilPattern.Example;
using MilPattern.Host;
using VisionCommon;
using Xunit;

namespace MilPattern.Tests
{
    public class AgentTests
    {
        private const string BrightnessEntry = "[{'Agent':'{0}','PatternId':1,'Info':{'PatternType':'Brightness','IsActivated':true}," +
            "'FindRoi':{'CenterX':20,'CenterY':20,'Width':10,'Height':10},'RunParam':{'BrightnessParamExt':{'AvgLow':100,'AvgHigh':200}}}]";

        [Theory]
        [InlineData("Fov")]
        [InlineData("Cam")]
        public void BrightnessIsFoundOnlyWhenTheRoiAverageLiesInsideTheLimits(string agent)
        {
            using (var host = new TestHost())
            {
                var entries = TestHost.Entries(BrightnessEntry.Replace("{0}", agent));
                var inside = host.Image(60, 40, (x, y) => 150);
                var outside = host.Image(60, 40, (x, y) => x < 30 ? 50 : 150);
                Program.Teach(entries, inside);

                using (var display = new CameraDisplay(inside))
                {
                    var lines = Program.Run(entries, inside, display);
                    Assert.Contains("Found Brightness", lines[0]);
                    Assert.Contains("Avg=150", lines[1]);
                    Assert.True(display.OverlayCount >= 2);
                }
                using (var display = new CameraDisplay(outside))
                {
                    Assert.Contains("NotFound Brightness", Program.Run(entries, outside, display)[0]);
                }
            }
        }
    }
}
