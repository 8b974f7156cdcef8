/*
 * Runs the pattern-matching tool end to end on synthetic 160 x 120 grey images. Each test teaches
 * a pattern drawn at (50, 50) through the example Program. It then either runs the agent's cycle
 * find and parses the text lines it prints, or takes the PatternMatching instance and calls Find,
 * SetMaskImage, SetTrainOrigin, GetThumbnail or Train on it directly. Teach must run before Tool
 * or Run, because both read the trained entries. Images come from a TestHost, which frees them on
 * Dispose, so every test works inside a using block on the host.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using MilPattern.Example;
using MilPattern.Host;
using VisionCommon;
using Xunit;

namespace MilPattern.Tests
{
    public class PatternMatchingTests
    {
        // Trained on the pattern at (50, 50) of a 160 x 120 image: the model is the 44 x 44 box around it.
        private const string Entry = "[{'PatternId':1,'Info':{'PatternType':'PatternMatching','IsActivated':true}," +
            "'TrainParam':{'TrainRoi':{'CenterX':50,'CenterY':50,'Width':44,'Height':44}},'RunParam':RUN}]";

        // A bar, a disc and a triangle on grey 50, centred on (cx, cy) and turned by angle degrees
        // (counter-clockwise on the image); without the triangle when noTriangle.
        private static int Shape(double x, double y, double cx, double cy, double angle, bool noTriangle)
        {
            // Rotating (dx, dy) by the angle maps an image offset into the shape's own frame (u,
            // v), so one drawing serves for any turn; at angle 0, u = dx and v = dy.
            double a = angle * Math.PI / 180, dx = x - cx, dy = y - cy;
            double u = dx * Math.Cos(a) - dy * Math.Sin(a), v = dx * Math.Sin(a) + dy * Math.Cos(a);
            if (u >= -16 && u <= -3 && v >= -14 && v <= 14)
            {
                return 200;
            }
            // A disc of radius 6 whose centre sits 9 right of and 7 above the shape centre.
            if ((u - 9) * (u - 9) + (v + 7) * (v + 7) <= 36)
            {
                return 140;
            }
            // The triangle's slanted edge starts at v = 4 for u = 1 and reaches v = 16 for u = 16,
            // where the triangle narrows to a single row.
            return !noTriangle && u >= 1 && u <= 16 && v <= 16 && v - 4 >= (u - 1) * 12 / 15 ? 230 : 50;
        }

        // The shape sampled four times per pixel, so its edges are soft as a camera sees them.
        private static int Pattern(int x, int y, double cx, double cy, double angle = 0, bool noTriangle = false)
        {
            // The integer sum of the four samples is divided by 4, which truncates; a pixel half
            // on the bar (2 × 200 + 2 × 50) gives 125.
            return new[] { -0.25, 0.25 }.SelectMany(i => new[] { -0.25, 0.25 }.Select(j => Shape(x + i, y + j, cx, cy, angle, noTriangle))).Sum() / 4;
        }

        private static List<TeachEntry> Teach(TestHost host, string runParam, ROI findRoi = null)
        {
            // The RUN placeholder takes the test's run parameters as JSON.
            var entries = TestHost.Entries(Entry.Replace("RUN", runParam));
            entries[0].FindRoi = findRoi;
            // Teaching always uses the pattern at (50, 50), so the 44 x 44 model box covers image
            // x and y 28..71, and a model pixel is its image pixel minus 28.
            Program.Teach(entries, host.Image(160, 120, (x, y) => Pattern(x, y, 50, 50)));
            return entries;
        }

        private static PatternMatching Tool(List<TeachEntry> entries)
        {
            var info = Program.GetPatternInfo(entries[0]);
            // Reaches the trained PatternMatching through the agent, so tests can call the tool
            // without a cycle find or a display.
            return (PatternMatching)Program.GetAgent(entries[0]).GetPattern(info.GetPatternIndex());
        }

        // The agent's cycle find, drawn: the status line and per result (X, Y, angle, score).
        private static (string, List<double[]>) Run(List<TeachEntry> entries, MIL_ID image)
        {
            using (var display = new CameraDisplay(image))
            {
                var lines = Program.Run(entries, image, display);
                // Every cycle find, NotFound ones included, must leave at least one overlay on the
                // display.
                Assert.True(display.OverlayCount > 0);
                // Each line after the status is one result whose name=value tokens are parsed in
                // the order they appear.
                var results = lines.Skip(1).Select(l => l.Split(' ').Where(s => s.Contains('=')).Select(s => double.Parse(s.Split('=')[1])).ToArray());
                return (lines[0], results.ToList());
            }
        }

        [Fact]
        public void TheTaughtPatternIsFoundWhereItIsShifted()
        {
            using (var host = new TestHost())
            {
                var entries = Teach(host, "{'Acceptance':80}");
                var (status, results) = Run(entries, host.Image(160, 120, (x, y) => Pattern(x, y, 95, 70)));
                Assert.Contains("Found PatternMatching", status);
                // Taught at (50, 50) and drawn at (95, 70), the pattern must come back at exactly
                // the drawn centre with no turn.
                Assert.Equal(new[] { 95.0, 70.0, 0.0 }, results.Single().Take(3));
                Assert.True(results[0][3] > 99.9);
            }
        }

        [Theory]
        [InlineData(10, 6)]
        [InlineData(0, 0)]
        public void AngleSearchWithinTheToleranceReportsTheTurn(double tolerance, double expectedAngle)
        {
            using (var host = new TestHost())
            {
                var entries = Teach(host, "{'Acceptance':50,'AngleTolerance':{'Degree':" + tolerance + "}}");
                var (_, results) = Run(entries, host.Image(160, 120, (x, y) => Pattern(x, y, 80, 60, 6)));
                Assert.InRange(results.Single()[0], 79, 81);
                Assert.InRange(results[0][1], 59, 61);
                // With tolerance 0 the 6° shape is matched unturned, so the angle stays near 0 and
                // the score drops below 80 while staying above the acceptance of 50.
                Assert.InRange(results[0][2], expectedAngle - 0.6, expectedAngle + 0.6);
                Assert.True(tolerance > 0 ? results[0][3] > 95 : results[0][3] < 80);
            }
        }

        [Fact]
        public void AnImageWithoutThePatternIsNotFound()
        {
            using (var host = new TestHost())
            {
                var entries = Teach(host, "{'Acceptance':80,'AngleTolerance':{'Degree':10}}");
                // A disc of radius 15 at (60, 50) and a bar right of x 100, neither arranged as in
                // the pattern.
                var other = host.Image(160, 120, (x, y) => (x - 60) * (x - 60) + (y - 50) * (y - 50) < 225 ? 200 : x > 100 && y > 30 && y < 45 ? 170 : 50);
                var (status, results) = Run(entries, other);
                Assert.Contains("NotFound PatternMatching", status);
                Assert.Empty(results);
            }
        }

        [Fact]
        public void ASavedPatternIsReadBackByANewInstance()
        {
            using (var host = new TestHost())
            {
                var entries = Teach(host, "{'FindNumber':2,'Acceptance':75,'Certainty':85,'AngleTolerance':{'Degree':8},'Accuracy':'eMilMedium','Speed':'VeryHigh'}",
                    new ROI(new ImagePoint(100, 70), 100, 90));
                // A second instance built from the same pattern info must read what teaching
                // saved, without training again.
                using (var restored = new PatternMatching(Program.GetPatternInfo(entries[0])))
                {
                    Assert.True(restored.IsTrained());
                    var runParam = (PatternMatchingRunParam)restored.GetRunParam();
                    Assert.Equal((2, 75.0, 85.0, 8.0, eMilAccuracy.eMilMedium, eMilPatSpeed.VeryHigh),
                        (runParam.FindNumber, runParam.Acceptance, runParam.Certainty, runParam.AngleTolerance.Degree, runParam.Accuracy, runParam.Speed));
                    Assert.Equal((100.0, 70.0, 100.0), (runParam.PmParamExt.FindROI.CenterX, runParam.PmParamExt.FindROI.CenterY, runParam.PmParamExt.FindROI.Width));
                    // The saved FindRoi spans x 50..150 and y 25..115, so only the copy at (115,
                    // 78) lies in it and a single result comes back, though FindNumber allows two.
                    var result = restored.Find(host.Image(160, 120, (x, y) => Math.Max(Pattern(x, y, 40, 40), Pattern(x, y, 115, 78))));
                    Assert.Equal(115, result.Results.Single().ImagePosition.X);
                }
            }
        }

        [Fact]
        public void DontCarePixelsOfTheMaskAreLeftOutOfTheMatch()
        {
            using (var host = new TestHost())
            {
                var tool = Tool(Teach(host, "{'Acceptance':95}"));
                var withoutTriangle = host.Image(160, 120, (x, y) => Pattern(x, y, 95, 70, 0, true));
                // At acceptance 95, the missing triangle alone keeps the score below acceptance.
                Assert.Equal(eFoundStatus.NotFound, tool.Find(withoutTriangle).Status);

                // The triangle lies at x 23..38, y 26..38 of the model.
                Assert.Equal(0, tool.SetMaskImage(host.Image(44, 44, (x, y) => x >= 22 && y >= 25 ? 255 : 0)));
                // Once the region with x ≥ 22 and y ≥ 25 of the model is masked, the shape without
                // its triangle scores as a full match.
                var result = tool.Find(withoutTriangle);
                Assert.Equal(95, result.Results.Single().ImagePosition.X);
                Assert.True(((PatternMatchingResult)result.Results.Single()).Score > 99.9);
            }
        }

        [Fact]
        public void TheTrainOriginIsTheFixtureOrigin()
        {
            using (var host = new TestHost())
            {
                var tool = Tool(Teach(host, "{}"));
                var image = host.Image(160, 120, (x, y) => Pattern(x, y, 95, 70));
                var before = (FixtureResult)tool.Find(image).MoreInfo;
                Assert.Equal(0, tool.SetTrainOrigin(new Cross(new ImagePoint(0, 0))));
                var after = (FixtureResult)tool.Find(image).MoreInfo;
                // Setting the train origin to model pixel (0, 0) moves the fixture origin from the
                // found centre to the model's corner: 95 − 22 = 73 and 70 − 22 = 48. The offset,
                // 45 and 20, is the shift from the taught centre (50, 50) to (95, 70).
                Assert.Equal((95.0, 70.0, 73.0, 48.0), (before.Origin.X, before.Origin.Y, after.Origin.X, after.Origin.Y));
                Assert.Equal((45.0, 20.0), (after.Offset.X, after.Offset.Y));
                // The train origin is reported in train-image coordinates: model (0, 0) is image
                // (28, 28).
                Assert.Equal((28.0, 28.0), (tool.GetTrainOrigin().Origin.X, tool.GetTrainOrigin().Origin.Y));
            }
        }

        [Fact]
        public void TheThumbnailIsTheModelWithItsMaskDrawn()
        {
            using (var host = new TestHost())
            {
                var tool = Tool(Teach(host, "{}"));
                tool.SetMaskImage(host.Image(44, 44, (x, y) => x >= 22 && y >= 25 ? 255 : 0));
                using (Bitmap thumbnail = tool.GetThumbnail())
                {
                    Assert.Equal(new Size(44, 44), thumbnail.Size);
                    // Model pixel (10, 22) is image (38, 50), inside the bar (u = −12, v = 0), so
                    // it keeps grey 200. (2, 2) is background 50. (30, 30) lies in the masked
                    // region and is drawn purple.
                    Assert.Equal(Color.FromArgb(200, 200, 200), thumbnail.GetPixel(10, 22));
                    Assert.Equal(Color.FromArgb(50, 50, 50), thumbnail.GetPixel(2, 2));
                    Assert.Equal(Color.FromArgb(128, 0, 128), thumbnail.GetPixel(30, 30));
                }
            }
        }

        [Fact]
        public void AFindRoiLimitsTheSearchAndResultsStayInImageCoordinates()
        {
            using (var host = new TestHost())
            {
                var tool = Tool(Teach(host, "{'FindNumber':2,'Acceptance':80}"));
                var image = host.Image(160, 120, (x, y) => Math.Max(Pattern(x, y, 40, 40), Pattern(x, y, 115, 78)));
                // Reaches past the image's right and bottom edges, so it is fitted to the image.
                var result = tool.Find(image, new ROI(new ImagePoint(130, 90), 110, 80));
                // The ROI spans x 75..185 and y 50..130. Fitted to the image, it still holds the
                // copy at (115, 78) but not the one at (40, 40).
                Assert.Equal((115.0, 78.0), (result.Results.Single().ImagePosition.X, result.Results.Single().ImagePosition.Y));

                // Without a ROI the whole image is searched; a ROI off the image finds nothing.
                Assert.Equal(new[] { 40.0, 115.0 }, tool.Find(image, null).Results.Select(r => r.ImagePosition.X).OrderBy(x => x));
                // A ROI wholly off the image still yields a result, with status NotFound.
                Assert.Equal(eFoundStatus.NotFound, tool.Find(image, new ROI(new ImagePoint(300, 300), 20, 20)).Status);
            }
        }

        [Fact]
        public void ATrainRoiOutsideTheImageLeavesThePatternUntrained()
        {
            using (var host = new TestHost())
            {
                var tool = Tool(Teach(host, "{}"));
                var image = host.Image(160, 120, (x, y) => Pattern(x, y, 50, 50));
                // A 44-wide ROI centred at x 150 spans x 128..172, past the right edge at 160.
                var trainParam = new PatternMatchingTrainParam { TrainImage = image, TrainRoi = new ROI(new ImagePoint(150, 50), 44, 44) };
                // The failed train also drops the model taught before it: the tool is untrained,
                // finds nothing, and its thumbnail falls back to the default thumbnail width.
                Assert.Equal(-1000000, tool.Train(trainParam));
                Assert.False(tool.IsTrained());
                Assert.Equal(eFoundStatus.NotFound, tool.Find(image).Status);
                Assert.Equal(ThumbnailUtil.GetImageSize().Width, tool.GetThumbnail().Width);
            }
        }
    }
}
