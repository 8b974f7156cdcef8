using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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

        private static List<TeachEntry> Brightness(string agent) => TestHost.Entries(BrightnessEntry.Replace("{0}", agent));

        [Fact]
        public void BrightnessSettingsSurviveARestart()
        {
            using (new TestHost())
            {
                var patternInfo = Program.GetPatternInfo(Brightness("Fov")[0]);
                var first = new Brightness(patternInfo);
                first.SetFindROI(new ROI(new ImagePoint(30, 25), 12, 8, Angle.CreateWithDegree(0)));
                var runParam = (BrightnessRunParam)first.GetRunParam();
                runParam.BrightnessParamExt.AvgLow = 90;
                runParam.BrightnessParamExt.AvgHigh = 180;
                first.SetRunParam(runParam);
                Assert.Equal(0, first.Save());

                var second = new Brightness(patternInfo);
                var roi = second.GetFindROI();
                var limits = ((BrightnessRunParam)second.GetRunParam()).BrightnessParamExt;
                Assert.Equal(new[] { 30.0, 25, 12, 8 }, new[] { roi.CenterX, roi.CenterY, roi.Width, roi.Height });
                Assert.Equal(new[] { 90.0, 180 }, new[] { limits.AvgLow, limits.AvgHigh });
            }
        }

        [Theory]
        [InlineData("Fov")]
        [InlineData("Cam")]
        public void BrightnessIsFoundOnlyWhenTheRoiAverageLiesInsideTheLimits(string agent)
        {
            using (var host = new TestHost())
            {
                var entries = Brightness(agent);
                var inside = host.Image(60, 40, (x, y) => 150);
                var outside = host.Image(60, 40, (x, y) => x < 30 ? 50 : 150);
                Program.Teach(entries, inside);

                using (var display = new CameraDisplay(inside))
                {
                    var lines = Program.Run(entries, inside, display);
                    Assert.Contains("Found Brightness", lines[0]);
                    Assert.Contains("Avg=150", lines[1]);
                    Assert.Equal(2, display.OverlayCount);
                }
                using (var display = new CameraDisplay(outside))
                {
                    Assert.Contains("NotFound Brightness", Program.Run(entries, outside, display)[0]);
                }
            }
        }

        [Fact]
        public void RegisterMakesAnAgentPerSubsystemAndCameraAndARecipeUpdateDropsALeavingCamera()
        {
            using (new TestHost())
            {
                Assert.NotNull(FovPatternAgentManager.GetAgent(Program.SubSys));
                Assert.NotNull(CamPatternAgentManager.GetAgent(eCamId.Cam1));

                VisionRecipeManager.SubSysRecipes[0].FovRecipes[0].CamRecipe.CamId = eCamId.Cam2;
                VisionEventId.RecipeUpdate.OnNext(null);

                Assert.True(CamPatternAgentManager.IsNewCamId(eCamId.Cam1));
                Assert.NotNull(CamPatternAgentManager.GetAgent(eCamId.Cam2));
                Assert.NotNull(FovPatternAgentManager.GetAgent(Program.SubSys));
            }
        }

        [Theory]
        [InlineData("Fov")]
        [InlineData("Cam")]
        public void LoadPatternsIsRefusedWithoutAMilLicenceAndKeepsThePatterns(string agent)
        {
            using (var host = new TestHost())
            {
                var entries = Brightness(agent);
                Program.Teach(entries, host.Image(60, 40, (x, y) => 150));
                var log = new StringWriter();
                var stderr = Console.Error;
                Console.SetError(log);
                try
                {
                    Assert.Equal(-1000000, Program.GetAgent(entries[0]).LoadPatterns());
                }
                finally
                {
                    Console.SetError(stderr);
                }
                Assert.Contains("No MIL license", log.ToString());
                Assert.Single(Program.GetAgent(entries[0]).GetPatterns());
            }
        }

        [Theory]
        [InlineData("Fov")]
        [InlineData("Cam")]
        public void CopyPatternBringsTheCopyIntoTheAgent(string agent)
        {
            using (var host = new TestHost())
            {
                var entries = Brightness(agent);
                Program.Teach(entries, host.Image(60, 40, (x, y) => 150));
                var agentBase = Program.GetAgent(entries[0]);
                var source = Program.GetPatternInfo(entries[0]).GetPatternIndex();
                var copy = source.Clone() as PatternIndex;
                copy.PatternId = 7;

                Assert.Equal(0, agentBase.CopyPattern(source, copy));

                Assert.Equal(copy, agentBase.GetPatternInfo(copy).GetPatternIndex());
                Assert.Equal(20, agentBase.GetFindROI(agentBase.GetPatternInfo(copy)).CenterX);
                Assert.Equal(2, agentBase.GetPatterns().Count);
                Assert.True(File.Exists(Path.Combine(PatternConstants.GetSubPatternDirPath(agentBase.GetPatternInfo(copy)), "PatternInfo.json")));
            }
        }

        [Fact]
        public void MainPatternsAreThoseOfTheAgentsFovOrCameraAndRemoveDropsFolderAndEntry()
        {
            using (var host = new TestHost())
            {
                var entries = Brightness("Fov").Concat(Brightness("Cam")).Concat(Brightness("Fov")).ToList();
                entries[2].PatternId = 2;
                Program.Teach(entries, host.Image(60, 40, (x, y) => 150));
                var fovAgent = Program.GetAgent(entries[0]);
                var fovInfo = new FovInfo { UnitId = Program.SubSys.UnitId, SubSysId = Program.SubSys.SubSysId, FovId = Program.Fov };

                Assert.Equal(new[] { 1, 2 }, fovAgent.GetMainPatterns(fovInfo).Select(info => info.GetPatternIndex().PatternId));
                Assert.Empty(fovAgent.GetMainPatterns(Program.SubSys, eFovId.Fov2));
                Assert.Single(Program.GetAgent(entries[1]).GetMainPatterns(fovInfo));

                var index = Program.GetPatternInfo(entries[2]).GetPatternIndex();
                string dirPath = PatternConstants.GetSubPatternDirPath(fovAgent.GetPatternInfo(index));
                Assert.Equal(0, fovAgent.Remove(index));
                Assert.Null(fovAgent.GetPatternInfo(index));
                Assert.False(Directory.Exists(dirPath));
                Assert.Equal(0, fovAgent.Remove(index));
            }
        }

        private const string FixtureEntries = "[{'PatternId':1,'Info':{'PatternType':'PatternMatching','IsActivated':true}," +
            "'TrainParam':{'TrainRoi':{'CenterX':60,'CenterY':60,'Width':70,'Height':70}},'RunParam':{'Acceptance':70,'AngleTolerance':{'Degree':30}}}," +
            "{'PatternId':2,'Info':{'PatternType':'Blob','IsActivated':true,'PreProcParam':{'IsEnabled':true,'BinParam':{'Enabled':true," +
            "'ThresholdLow':0,'ThresholdHigh':100,'ForegroundColor':'Black'}}},'FindRoi':{'CenterX':75,'CenterY':40,'Width':14,'Height':14}," +
            "'RunParam':{'BlobParamExt':{'AreaLow':20,'AreaHigh':100}},'Fixture':1}]";

        // An L-shaped part (200 on 30) centred at (cx, cy), turned counter-clockwise by degree, with a
        // 7 x 7 hole 15 right of and 20 above its centre.
        private static Func<int, int, int> LPart(double cx, double cy, double degree)
        {
            double c = Math.Cos(degree * Math.PI / 180), s = Math.Sin(degree * Math.PI / 180);
            return (x, y) =>
            {
                double px = (x - cx) * c - (y - cy) * s, py = (x - cx) * s + (y - cy) * c;
                bool hole = px >= 11.5 && px < 18.5 && py >= -23.5 && py < -16.5;
                return !hole && px >= -25 && py >= -30 && (px < 25 && py < -5 || px < -5 && py < 25) ? 200 : 30;
            };
        }

        [Fact]
        public void CycleFindFindsTheFixturedFeatureOfAPartThatMovedAndTurned()
        {
            using (var host = new TestHost())
            {
                var entries = TestHost.Entries(FixtureEntries);
                Program.Teach(entries, host.Image(200, 160, LPart(60, 60, 0)));
                var turned = host.Image(200, 160, LPart(110, 80, 25));

                using (var display = new CameraDisplay(turned))
                {
                    var lines = Program.Run(entries, turned, display);
                    Assert.Contains("Found Blob", lines[2]);
                    // The hole: (15, -20) turned by 25 degrees about (110, 80).
                    var hole = lines[3].Split(' ').Where(part => part.Contains("=")).Take(2).Select(part => double.Parse(part.Substring(2))).ToArray();
                    Assert.InRange(hole[0], 114.15, 116.15);
                    Assert.InRange(hole[1], 54.53, 56.53);
                }
            }
        }
    }
}
