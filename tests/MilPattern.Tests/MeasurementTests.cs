/*
 * Checks the edge-measurement pattern types (LineFinder, MultiLineFinder, Caliper and the
 * LineIntersection and LineWidth blocks) on images with anti-aliased edges whose positions, angles
 * and widths are known to a fraction of a pixel. Cover turns a line into a per-pixel grey share,
 * and the image functions build tilted edges and bars from it. TeachAndFind parses the entries,
 * teaches all of them, then finds only the last. A block, which names patterns 1 and 2 in its
 * RunParam, goes through FindPatternBlock; other types go through FindPattern with a display.
 * Later tests use LineFinder and Caliper directly to check run params, saved marker files, ROIs
 * and thumbnails.
 */
using System;
using System.IO;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilPattern.Example;
using MilPattern.Host;
using VisionCommon;
using Xunit;

namespace MilPattern.Tests
{
    public class MeasurementTests
    {
        // Share of the pixel (x, y) on the side the normal (nx, ny) points to of the line through (x0, y0).
        private static double Cover(int x, int y, double x0, double y0, double nx, double ny)
        {
            // Signed distance from the line in pixels, normalised by the normal's length. For
            // example, with normal (1, -0.05) through (80, 60), the pixel (81, 60) lies 1 /
            // sqrt(1.0025) ≈ 0.999 along the normal.
            double d = ((x - x0) * nx + (y - y0) * ny) / Math.Sqrt(nx * nx + ny * ny);
            // Treats the pixel as one unit wide across the line. A distance of 0 gives 0.5 and 0.3
            // gives 0.8; anything 0.5 or more away is fully on one side (1) or the other (0).
            return Math.Max(0, Math.Min(1, d + 0.5));
        }

        // A dark-to-light edge along x = 80 + 0.05 (y - 60), and a bright bar over x 60..100 (edges at 59.5, 100.5).
        private static int TiltedEdge(int x, int y) => (int)Math.Round(40 + 160 * Cover(x, y, 80, 60, 1, -0.05));
        /// <summary>
        /// For x = 60 the cover at 59.5 is 1 and at 100.5 is 0, giving grey 200. For x = 59 both
        /// covers are 0, giving grey 40. The bar is therefore exactly columns 60..100 at 200, 41
        /// pixels wide.
        /// </summary>
        private static int Bar(int x, int y) => (int)Math.Round(40 + 160 * (Cover(x, y, 59.5, 0, 1, 0) - Cover(x, y, 100.5, 0, 1, 0)));

        private static string Entry(int id, string type, int cx, int cy, int w, int h, int angle, string runParam)
        {
            // Doubled braces are literal braces in the interpolated string. The ROI angle is
            // written as a nested Angle object, and runParam fills the RunParam braces as given.
            return $"{{'PatternId':{id},'Info':{{'PatternType':'{type}','IsActivated':true}}," +
                $"'FindRoi':{{'CenterX':{cx},'CenterY':{cy},'Width':{w},'Height':{h},'Angle':{{'Degree':{angle}}}}},'RunParam':{{{runParam}}}}}";
        }

        /// <summary>
        /// A block entry whose RunParam refers to the patterns with ids 1 and 2, so it is passed
        /// last, after those two entries.
        /// </summary>
        private static string Block(int id, string type) => $"{{'PatternId':{id},'Info':{{'PatternType':'{type}','IsActivated':true}},'RunParam':{{'PatternId1':1,'PatternId2':2}}}}";

        // Teaches the entries, then finds and draws the last one as the example does.
        private static PatternResult TeachAndFind(TestHost host, MIL_ID image, CameraDisplay display, params string[] entries)
        {
            var teach = TestHost.Entries("[" + string.Join(",", entries) + "]");
            Program.Teach(teach, image);
            var agent = Program.GetAgent(teach.Last());
            var info = agent.GetPatternInfo(Program.GetPatternInfo(teach.Last()).GetPatternIndex());
            // Block types combine the results of other patterns and are found without a display;
            // every type is drawn afterwards.
            var result = PatternConstants.IsPatternBlock(info.PatternType) ? agent.FindPatternBlock(info, image) : agent.FindPattern(info, image, display, null);
            agent.Draw(info, result, display);
            return result;
        }

        /// <summary>
        /// Overload for tests that do not inspect the overlays; the display lives only for the
        /// find.
        /// </summary>
        private static PatternResult TeachAndFind(TestHost host, MIL_ID image, params string[] entries)
        {
            using (var display = new CameraDisplay(image))
            {
                return TeachAndFind(host, image, display, entries);
            }
        }

        [Fact]
        public void LineFinderReportsTheTiltedEdgeItsAngleAndALineOnIt()
        {
            using (var host = new TestHost())
            {
                var image = host.Image(160, 120, TiltedEdge);
                using (var display = new CameraDisplay(image))
                {
                    // The 60 x 60 ROI centred at (75, 40) holds the edge x = 80 + 0.05 (y - 60),
                    // which passes x = 79 at y = 40.
                    var result = TeachAndFind(host, image, display, Entry(1, "LineFinder", 75, 40, 60, 60, 0, "'Polarity':'Positive'"));

                    Assert.Equal(eFoundStatus.Found, result.Status);
                    var line = Assert.IsType<LineFinderResult>(Assert.Single(result.Results));
                    // The line moves 0.05 pixels in x per pixel in y, so its angle is 90 +
                    // atan(0.05) = 90 + 2.86 degrees.
                    Assert.Equal(92.86, line.Angle.Degree, 0.02);
                    // The agent moved the position to the point of the line nearest the ROI centre.
                    Assert.Equal(78.99, line.ImagePosition.X, 0.02);
                    Assert.Equal(39.80, line.ImagePosition.Y, 0.02);
                    // The contrast is the full step from 40 to 200.
                    Assert.Equal(160, line.Contrast, 1.0);
                    var eq = line.LineEquation;
                    foreach (int y in new[] { 0, 119 })
                    {
                        // Each test point lies on the exactly drawn line at rows 0 and 119. Its
                        // normalised distance to A x + B y + C = 0 must stay under 0.02 pixel.
                        Assert.True(Math.Abs(eq.A * (80 + 0.05 * (y - 60)) + eq.B * y + eq.C) / Math.Sqrt(eq.A * eq.A + eq.B * eq.B) < 0.02);
                    }
                    // ROI, 8 sub-edges with their points on the line, the line, the texts and the position.
                    Assert.True(display.OverlayCount >= 20, $"{display.OverlayCount} overlays");
                }
            }
        }

        [Theory]
        [InlineData("Negative", 0)]
        [InlineData("Positive", 20)]
        public void LineFinderIsNotFoundForTheOppositePolarityOrAnAngleOutsideTheTolerance(string polarity, int roiAngle)
        {
            using (var host = new TestHost())
            {
                // The edge rises from dark to light along +x, so Negative polarity misses it. In
                // the Positive case the ROI is turned 20 degrees against an edge that is only 2.86
                // degrees off vertical.
                var result = TeachAndFind(host, host.Image(160, 120, TiltedEdge), Entry(1, "LineFinder", 80, 60, 60, 60, roiAngle, $"'Polarity':'{polarity}'"));
                Assert.Equal(eFoundStatus.NotFound, result.Status);
                Assert.Empty(result.Results);
            }
        }

        [Fact]
        public void MultiLineFinderGivesLineResultsWithTheirOwnRoi()
        {
            using (var host = new TestHost())
            {
                var image = host.Image(160, 120, Bar);
                using (var display = new CameraDisplay(image))
                {
                    // The 30 x 40 ROI at (100, 60) spans x 85..115 and holds only the bar's right
                    // edge at 100.5.
                    var result = TeachAndFind(host, image, display, Entry(1, "MultiLineFinder", 100, 60, 30, 40, 0, ""));

                    var line = Assert.IsType<LineFinderResult>(Assert.Single(result.Results));
                    // The line result carries its own status of OK and its own ROI, besides the
                    // position.
                    Assert.Equal(eFoundStatus.OK, line.Status);
                    Assert.Equal(100.5, line.ImagePosition.X, 0.05);
                    Assert.Equal(100, line.FindRoi.CenterX);
                    Assert.True(display.OverlayCount >= 10);
                }
            }
        }

        /// <summary>
        /// With Any polarities the pair is the rising edge at 59.5 and the falling edge at 100.5,
        /// which are 41 pixels apart. With Positive for both there is only one rising edge, so no
        /// pair forms.
        /// </summary>
        [Theory]
        [InlineData("Any", "Any", 41.0)]
        [InlineData("Positive", "Positive", 0.0)]
        public void CaliperPairsTheBarsEdgesByPolarity(string first, string second, double width)
        {
            using (var host = new TestHost())
            {
                // The 80 x 40 ROI at (80, 60) spans x 40..120 and holds both bar edges.
                var result = TeachAndFind(host, host.Image(160, 120, Bar),
                    Entry(1, "Caliper", 80, 60, 80, 40, 0, $"'PolarityFirst':'{first}','PolaritySecond':'{second}'"));

                Assert.Equal(width > 0 ? eFoundStatus.Found : eFoundStatus.NotFound, result.Status);
                if (width > 0)
                {
                    var caliper = Assert.IsType<CaliperResult>(Assert.Single(result.Results));
                    Assert.Equal(width, caliper.WidthPx, 0.01);
                    Assert.Equal(59.5, caliper.ImagePosition.X, 0.01);
                    Assert.Equal(100.5, caliper.ImagePositionSecond.X, 0.01);
                    // The first edge is vertical, so its equation has B = 0, and A x + C = 0 gives
                    // x = -C / A = 59.5.
                    Assert.Equal(-59.5, caliper.LineEquationFirst.C / caliper.LineEquationFirst.A, 0.01);
                }
            }
        }

        [Fact]
        public void LineIntersectionReportsWhereTheTwoEdgesCross()
        {
            using (var host = new TestHost())
            {
                // Bright only where both covers reach: right of x = 60 + 0.05 (y - 60) and below y
                // = 40 + 0.08 (x - 60). Solving the two gives x = 60 - 1 / 0.996 ≈ 59.0 and y = 40
                // + 0.08 x (-1.004) ≈ 39.92.
                var image = host.Image(160, 120, (x, y) => (int)Math.Round(40 + 160 * Math.Min(Cover(x, y, 60, 60, 1, -0.05), Cover(x, y, 60, 40, -0.08, 1))));
                // The first LineFinder sits on the near-vertical edge below the crossing. The
                // second, turned -90 degrees, sits on the near-horizontal edge to the right of it.
                var result = TeachAndFind(host, image,
                    Entry(1, "LineFinder", 62, 85, 30, 40, 0, "'Polarity':'Positive'"),
                    Entry(2, "LineFinder", 110, 44, 30, 40, -90, "'Polarity':'Positive'"),
                    Block(3, "LineIntersection"));

                // Blocks report PatternFound rather than the Found used by single patterns.
                Assert.Equal(eFoundStatus.PatternFound, result.Status);
                var point = Assert.IsType<LineIntersectionResult>(Assert.Single(result.Results)).ImagePosition;
                Assert.Equal(59.0, point.X, 0.02);
                Assert.Equal(39.92, point.Y, 0.02);
            }
        }

        [Theory]
        [InlineData("Negative", 39.95)]
        [InlineData("Positive", 0.0)]
        public void LineWidthReportsTheDistanceBetweenTwoParallelEdges(string secondPolarity, double width)
        {
            using (var host = new TestHost())
            {
                // A band between two parallel edges with normal (1, -0.05), through (60, 60) and
                // (100, 60). Their distance is 40 / sqrt(1.0025) ≈ 39.95.
                var image = host.Image(160, 120, (x, y) => (int)Math.Round(40 + 160 * (Cover(x, y, 60, 60, 1, -0.05) - Cover(x, y, 100, 60, 1, -0.05))));
                var result = TeachAndFind(host, image,
                    Entry(1, "LineFinder", 60, 40, 30, 30, 0, "'Polarity':'Positive'"),
                    Entry(2, "LineFinder", 100, 40, 30, 30, 0, $"'Polarity':'{secondPolarity}'"),
                    Block(3, "LineWidth"));

                // The far edge falls from light to dark, so only a Negative second finder sees it.
                // Otherwise the block is PatternNotFound but still returns one CaliperResult, with
                // width 0.
                Assert.Equal(width > 0 ? eFoundStatus.PatternFound : eFoundStatus.PatternNotFound, result.Status);
                Assert.Equal(width, Assert.IsType<CaliperResult>(Assert.Single(result.Results)).WidthPx, 0.02);
            }
        }

        [Fact]
        public void LineFinderSavesAndReloadsItsMarkerAndParamExt()
        {
            using (var host = new TestHost())
            {
                var image = host.Image(160, 120, TiltedEdge);
                // Marker parameters: five sub-regions and a contrast minimum of 200, which is
                // above the image's step of 160.
                var entry = Entry(1, "LineFinder", 80, 60, 60, 80, 0, "'SubRegionNumber':5,'Polarity':'Positive','MrkParamExt':{'ContrastParam':{'ContrastEnable':true,'Min':200}}");
                TeachAndFind(host, image, entry);
                // A fresh PatternInfo from the same entry text points to the same sub-pattern
                // directory that the teach wrote its files to.
                var info = Program.GetPatternInfo(TestHost.Entries("[" + entry + "]")[0]);
                string dir = PatternConstants.GetSubPatternDirPath(info);
                Assert.True(File.Exists(Path.Combine(dir, "Pattern.mrk")) && File.Exists(Path.Combine(dir, "MrkParamExt.json")));

                // Built from the PatternInfo alone, the finder reads back what was saved,
                // including the entry's ROI width of 60.
                using (var reloaded = new LineFinder(info))
                {
                    var runParam = (LineFinderRunParam)reloaded.GetRunParam();
                    Assert.Equal(5, runParam.SubRegionNumber);
                    Assert.Equal(ePolarity.Positive, runParam.Polarity);
                    Assert.Equal(60, runParam.FindROI.Width);
                    Assert.Equal(200, runParam.MrkParamExt.ContrastParam.Min);
                    // The contrast score was saved with the marker: the 160 grey step stays too weak.
                    Assert.Equal(eFoundStatus.NotFound, reloaded.Find(image).Status);
                }
            }
        }

        [Fact]
        public void RunParamsRoundTripThroughTheMarkers()
        {
            using (var host = new TestHost())
            {
                // The entry's zero ROI plays no part; the info only gives the finders their
                // identity, and both finders below share it.
                var info = Program.GetPatternInfo(TestHost.Entries("[" + Entry(1, "LineFinder", 0, 0, 0, 0, 0, "") + "]")[0]);
                var roi = new ROI(50, 40, 30, 20, Angle.CreateWithDegree(15));
                using (var lineFinder = new LineFinder(info))
                using (var caliper = new Caliper(info))
                {
                    // AngleTolerance is a zero Angle here; the read-back below expects 0.1 degrees
                    // for it.
                    var set = new LineFinderRunParam { Polarity = ePolarity.Negative, SubRegionNumber = 5, MinEdgeValue = 7, AngleTolerance = new Angle(), FindROI = roi };
                    Assert.Equal(0, lineFinder.SetRunParam(set));
                    var got = (LineFinderRunParam)lineFinder.GetRunParam();
                    Assert.Equal((ePolarity.Negative, 5, 7.0, 0.1), (got.Polarity, got.SubRegionNumber, got.MinEdgeValue, got.AngleTolerance.Degree));
                    Assert.Equal(roi.ToString(), got.FindROI.ToString());

                    // Opposite as the second polarity reads back as Any.
                    Assert.Equal(0, caliper.SetRunParam(new CaliperRunParam { PolarityFirst = ePolarity.Positive, PolaritySecond = ePolarity.Opposite, SubRegionNumber = 4, FindROI = roi }));
                    var cal = (CaliperRunParam)caliper.GetRunParam();
                    Assert.Equal((ePolarity.Positive, ePolarity.Any, 4), (cal.PolarityFirst, cal.PolaritySecond, cal.SubRegionNumber));
                    Assert.Equal(roi.ToString(), cal.FindROI.ToString());
                    // A LineFinderRunParam handed to the Caliper is refused with -1000000.
                    Assert.Equal(-1000000, caliper.SetRunParam(set));
                }
            }
        }

        [Fact]
        public void FindInAnotherRoiPutsTheMarkersOwnRoiBack()
        {
            using (var host = new TestHost())
            {
                var image = host.Image(160, 120, Bar);
                // Taught with the ROI on the bar's left edge at 59.5.
                var entry = TestHost.Entries("[" + Entry(1, "LineFinder", 60, 60, 30, 40, 0, "") + "]")[0];
                Program.Teach(new[] { entry }.ToList(), image);
                using (var lineFinder = new LineFinder(Program.GetPatternInfo(entry)))
                {
                    // Finding in a ROI over the right edge reports 100.5 there, and the taught ROI
                    // centre of 60 is still in place afterwards.
                    var result = lineFinder.Find(image, new ROI(100, 60, 30, 40, new Angle()));
                    var position = Assert.Single(result.Results).ImagePosition;
                    Assert.Equal((100.5, 60.0), (Math.Round(position.X, 1), Math.Round(position.Y, 1)));
                    Assert.Equal(60, lineFinder.GetFindROI().CenterX);
                }
            }
        }

        [Fact]
        public void ThumbnailsShowTheRoiDirections()
        {
            using (var host = new TestHost())
            {
                var info = Program.GetPatternInfo(TestHost.Entries("[" + Entry(1, "LineFinder", 0, 0, 0, 0, 0, "") + "]")[0]);
                using (var lineFinder = new LineFinder(info))
                using (var caliper = new Caliper(info))
                {
                    // The line ROI is turned 90 degrees while the caliper ROI stays upright. The
                    // pixel checks below read the red channel, which is 255 on the drawn bars.
                    lineFinder.SetFindROI(new ROI(80, 60, 20, 20, Angle.CreateWithDegree(90)));
                    caliper.SetFindROI(new ROI(80, 60, 20, 20, new Angle()));
                    using (var line = lineFinder.GetThumbnail())
                    using (var pair = caliper.GetThumbnail())
                    {
                        // The line's bar turned a quarter lies along the middle row; the caliper's two bars stand at 75 and 85.
                        Assert.Equal(255, line.GetPixel(20, 60).R);
                        Assert.Equal(0, line.GetPixel(80, 20).R);
                        Assert.Equal(new[] { 0, 255, 0, 255, 0 }, new[] { 70, 75, 80, 85, 90 }.Select(x => (int)pair.GetPixel(x, 30).R));
                    }
                }
            }
        }
    }
}
