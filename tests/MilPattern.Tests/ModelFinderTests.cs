/*
 * Tests the ImageModel and ShapeModel finders directly and through the agent: training, finding
 * shifted, turned and scaled occurrences, ROIs, masks, train origins, saving and reloading,
 * thumbnails and drawing. Images are made from analytic shapes (a T with a hole in its bar, discs
 * and boxes), so centres, sizes, shifts and turns are known exactly. Info builds the PatternInfo
 * each finder is created from, so finders of the same type share a pattern identity and a save
 * directory. Run params are changed through Set, which reads the current set, edits it and writes
 * it back, asserting a zero return.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using MilPattern.Example;
using MilPattern.Host;
using VisionCommon;
using Xunit;

namespace MilPattern.Tests
{
    public class ModelFinderTests
    {
        /// <summary>
        /// Only the type and quick-find flag vary, with PatternId fixed at 1, so each call for a
        /// type gives the same pattern identity.
        /// </summary>
        private static PatternInfo Info(string type, bool quickFind = false) =>
            Program.GetPatternInfo(TestHost.Entries($"[{{'PatternId':1,'Info':{{'PatternType':'{type}','IsQuickFind':{quickFind.ToString().ToLower()}}}}}]")[0]);

        // A bright T with a hole in its bar, centred on (cx, cy) and turned counter-clockwise by angle.
        private static int T(int x, int y, double cx, double cy, double angle = 0, bool hole = true)
        {
            // Rotates the offset from the centre into the T's own frame (u across, v down) by the
            // given angle.
            double a = angle * Math.PI / 180, dx = x - cx, dy = y - cy;
            double u = dx * Math.Cos(a) - dy * Math.Sin(a), v = dx * Math.Sin(a) + dy * Math.Cos(a);
            // The top bar is 41 wide over v -18..-6 and the stem 13 wide over v -6..18, so the T
            // spans 41 x 37 pixels around its centre.
            bool inT = Math.Abs(u) <= 20 && v >= -18 && v <= -6 || Math.Abs(u) <= 6 && v >= -6 && v <= 18;
            // The hole is a radius-3 disc at (12, -12) in the bar, which is (72, 43) for a T
            // centred on (60, 55).
            return inT && !(hole && (u - 12) * (u - 12) + (v + 12) * (v + 12) <= 9) ? 210 : 60;
        }

        private static bool Disc(int x, int y, double cx, double cy, double r) => (x - cx) * (x - cx) + (y - cy) * (y - cy) <= r * r;

        /// <summary>
        /// Round-trips through the finder, so only the fields that the action changes differ from
        /// the current values.
        /// </summary>
        private static void Set(IPatternFinder finder, Action<ModelFinderRunParam> change)
        {
            var runParam = (ModelFinderRunParam)finder.GetRunParam();
            change(runParam);
            Assert.Equal(0, finder.SetRunParam(runParam));
        }

        /// <summary>
        /// The train ROI, centred on (60, 55) and 60 x 50, encloses the T at (60, 55) with a
        /// margin. Acceptance 70 and a 30-degree angle tolerance are set after training.
        /// </summary>
        private static ImageModelFinder TrainT(TestHost host, double roiAngle = 0, bool quickFind = false)
        {
            var finder = new ImageModelFinder(Info("ImageModel", quickFind));
            var roi = new ROI(60, 55, 60, 50, Angle.CreateWithDegree(roiAngle));
            Assert.Equal(0, finder.Train(new ImageModelFinderTrainParam { TrainImage = host.Image(160, 120, (x, y) => T(x, y, 60, 55)), TrainRoi = roi }));
            Set(finder, p => { p.Acceptance = 70; p.AngleTolerance = Angle.CreateWithDegree(30); });
            return finder;
        }

        private static ShapeModelFinder TrainShape(eModelType type, eMilForegroundColor foreground, double radius = 0, double width = 0, double height = 0)
        {
            var finder = new ShapeModelFinder(Info("ShapeModel"));
            Assert.Equal(0, finder.Train(new ShapeModelFinderTrainParam { ModelType = type, ForegroundColor = foreground, Radius = radius, Width = width, Height = height }));
            // FindNumber 2 and a scale tolerance of 0.3 are the base for the shape tests. The disc
            // of radius 19 and the 50 x 30 box below differ from their trained sizes by factors of
            // 1.19 and 1.25.
            Set(finder, p => { p.Acceptance = 70; p.FindNumber = 2; p.ScaleTolerance = 0.3; });
            return finder;
        }

        private static IPatternFinder Train(TestHost host, string type) =>
            type == "ImageModel" ? (IPatternFinder)TrainT(host) : TrainShape(eModelType.Circle, eMilForegroundColor.White, radius: 16);

        [Theory]
        [InlineData(0, 0, false)]
        [InlineData(0, 0, true)]
        [InlineData(20, 15, false)]
        public void ImageModelIsFoundWhereItMovedWithItsShiftAndAngleAndNotWhereItIsAbsent(double roiAngle, double turn, bool quickFind)
        {
            using (var host = new TestHost())
            {
                var finder = TrainT(host, roiAngle, quickFind);
                var origin = ((ImageModelFinderTrainParam)finder.GetTrainParam()).TrainOrigin.Origin;
                // Moves the T from (60, 55) to (85, 67), a shift of (25, 12), and turns it by turn
                // degrees.
                var result = finder.Find(host.Image(160, 120, (x, y) => T(x, y, 85, 67, turn)));
                var fixture = (FixtureResult)result.MoreInfo;
                // The model origin moves with the T: shifted by (25, 12), turned about the T's centre
                // (Rotate turns clockwise, MIL angles counter-clockwise).
                var expected = MathUtil.Rotate(new ImagePoint(origin.X + 25, origin.Y + 12), Angle.CreateWithDegree(-turn), new ImagePoint(85, 67));

                Assert.Equal(eFoundStatus.Found, result.Status);
                // The origin is the ROI's centre, turned or not, and the position is where it went.
                Assert.Equal(new[] { 60.0, 55 }, new[] { origin.X, origin.Y });
                Assert.Equal(expected.X, result.Results.First().ImagePosition.X, 0.5);
                // With origin (60, 55) and no turn, expected is (85, 67), so the offset is (25,
                // 12).
                Assert.Equal(expected.X - origin.X, fixture.Offset.X, 0.5);
                Assert.Equal(expected.Y - origin.Y, fixture.Offset.Y, 0.5);
                Assert.Equal(turn, fixture.Rotation.Degree, 0.5);
                // A plain disc of radius 18 has no T shape to match.
                Assert.Equal(eFoundStatus.NotFound, finder.Find(host.Image(160, 120, (x, y) => Disc(x, y, 80, 60, 18) ? 210 : 60)).Status);
            }
        }

        [Fact]
        public void ImageModelTurnedBeyondTheAngleToleranceIsNotFound()
        {
            using (var host = new TestHost())
            {
                var finder = TrainT(host);
                // The 25-degree turn below exceeds this 10-degree tolerance.
                Set(finder, p => p.AngleTolerance = Angle.CreateWithDegree(10));
                Assert.Equal(eFoundStatus.NotFound, finder.Find(host.Image(160, 120, (x, y) => T(x, y, 85, 67, 25))).Status);
            }
        }

        [Fact]
        public void CircleShapeFindsADiscWithItsCentreAndRadius()
        {
            using (var host = new TestHost())
            {
                var finder = TrainShape(eModelType.Circle, eMilForegroundColor.White, radius: 16);
                // The model was trained with radius 16, yet the disc of radius 19 is found at its
                // own size.
                var found = (ShapeModelFinderResult)finder.Find(host.Image(120, 90, (x, y) => Disc(x, y, 50, 40, 19) ? 220 : 60)).Results.Single();
                Assert.Equal(50, found.ImagePosition.X, 0.3);
                Assert.Equal(40, found.ImagePosition.Y, 0.3);
                Assert.Equal(19, found.Radius, 0.5);
                // A circle result leaves Width at 0.
                Assert.Equal(0, found.Width);
            }
        }

        [Fact]
        public void BoxShapeFindsARectangleWithItsWidthAndHeight()
        {
            using (var host = new TestHost())
            {
                var finder = TrainShape(eModelType.Box, eMilForegroundColor.Black, width: 40, height: 24);
                // The dark box covers x 30..79 and y 20..49, which is 50 x 30 pixels with centre
                // (54.5, 34.5). It is drawn dark to match the Black foreground.
                var found = (ShapeModelFinderResult)finder.Find(host.Image(120, 90, (x, y) => x >= 30 && x < 80 && y >= 20 && y < 50 ? 30 : 200)).Results.Single();
                Assert.Equal(54.5, found.ImagePosition.X, 0.3);
                Assert.Equal(34.5, found.ImagePosition.Y, 0.3);
                Assert.Equal(50, found.Width, 0.6);
                Assert.Equal(30, found.Height, 0.6);
            }
        }

        [Fact]
        public void AKeptBoxReportsItsOwnSizesWhenAnotherOccurrenceIsDroppedByTheAngleTolerance()
        {
            using (var host = new TestHost())
            {
                var finder = TrainShape(eModelType.Box, eMilForegroundColor.White, width: 50, height: 30);
                // Overrides TrainShape's acceptance and scale tolerance and adds a 20-degree angle
                // tolerance.
                Set(finder, p => { p.Acceptance = 60; p.AngleTolerance = Angle.CreateWithDegree(20); p.ScaleTolerance = 0.1; });
                // A 46 x 28 box turned 20 degrees, and an upright 55 x 33 box whose dark speck puts it second.
                double c = Math.Cos(Math.PI / 9), s = Math.Sin(Math.PI / 9);
                // The speck is a 7 x 7 patch of 100 inside the upright box, the same grey as the
                // background.
                var image = host.Image(240, 160, (x, y) => Math.Abs(x - 170) < 4 && Math.Abs(y - 105) < 4 ? 100
                    : Math.Abs((x - 60) * c - (y - 50) * s) < 23 && Math.Abs((x - 60) * s + (y - 50) * c) < 14 || Math.Abs(x - 180) < 27.5 && Math.Abs(y - 110) < 16.5 ? 220 : 100);

                // The single kept result is the upright box at (180, 110), with its own 55 x 33
                // size, a factor of 1.1 over the trained 50 x 30.
                var kept = (ShapeModelFinderResult)finder.Find(image).Results.Single();
                Assert.Equal(180, kept.ImagePosition.X, 0.6);
                Assert.Equal(55, kept.Width, 0.6);
                Assert.Equal(33, kept.Height, 0.6);
            }
        }

        [Fact]
        public void FindNumberAndFindRoiLimitTheOccurrencesWhichKeepTheirImagePositions()
        {
            using (var host = new TestHost())
            {
                var finder = TrainShape(eModelType.Circle, eMilForegroundColor.White, radius: 10);
                // Three discs of radius 10 at x 25, 75 and 125, all on one row.
                var image = host.Image(150, 50, (x, y) => Disc(x, y, 25, 25, 10) || Disc(x, y, 75, 25, 10) || Disc(x, y, 125, 25, 10) ? 220 : 50);
                // FindNumber 2 caps the three discs at two results.
                Assert.Equal(2, finder.Find(image).Results.Count());
                // The 40 x 40 ROI around (120, 25) spans x 100..140 and holds only the disc at
                // 125, which is reported in image coordinates.
                var inRoi = finder.Find(image, new ROI(new ImagePoint(120, 25), 40, 40)).Results.Single();
                Assert.Equal(125, inRoi.ImagePosition.X, 0.3);
                Assert.Equal(25, inRoi.ImagePosition.Y, 0.3);

                // Without a ROI the whole image is searched; a ROI off the image finds nothing.
                Assert.Equal(2, finder.Find(image, null).Results.Count());
                Assert.Equal(eFoundStatus.NotFound, finder.Find(image, new ROI(new ImagePoint(300, 300), 20, 20)).Status);
            }
        }

        [Fact]
        public void RunDrawsTheFoundModelEdgesAndCrossInThePng()
        {
            using (var host = new TestHost())
            {
                // Taught and run through Program rather than a finder: TrainParam gives the circle
                // model and RunParam the acceptance.
                var entries = TestHost.Entries("[{'PatternId':1,'Info':{'PatternType':'ShapeModel','IsActivated':true}," +
                    "'TrainParam':{'ModelType':'Circle','ForegroundColor':'White','Radius':16},'RunParam':{'Acceptance':70}}]");
                var image = host.Image(120, 90, (x, y) => Disc(x, y, 50, 40, 16) ? 220 : 60);
                Program.Teach(entries, image);
                string png = Path.Combine(host.RecipeDir, "result.png");
                using (var display = new CameraDisplay(image))
                {
                    Assert.Contains("Found ShapeModel", Program.Run(entries, image, display)[0]);
                    display.Save(png);
                }
                using (var bitmap = new Bitmap(png))
                {
                    // On the disc's centre row, the edge at x = 50 - 16 = 34 is drawn in lime and
                    // a pixel 4 left of the centre in magenta; a far corner pixel is not lime.
                    Assert.Equal(Color.Lime.ToArgb(), bitmap.GetPixel(34, 40).ToArgb());
                    Assert.Equal(Color.FromArgb(255, 0, 255).ToArgb(), bitmap.GetPixel(46, 40).ToArgb());
                    Assert.NotEqual(Color.Lime.ToArgb(), bitmap.GetPixel(10, 80).ToArgb());
                }
            }
        }

        [Theory]
        [InlineData("ImageModel")]
        [InlineData("ShapeModel")]
        public void SavedModelAndFindRoiComeBackInANewFinder(string type)
        {
            using (var host = new TestHost())
            {
                IPatternFinder first = Train(host, type);
                // A disc of radius 16 at (115, 90) beside the T at (60, 55). The find ROI at (90,
                // 70), 110 x 90, spans x 35..145 and y 25..115 and holds both.
                var image = host.Image(160, 120, (x, y) => Disc(x, y, 115, 90, 16) ? 210 : T(x, y, 60, 55));
                first.SetFindROI(new ROI(new ImagePoint(90, 70), 110, 90));
                Set(first, p =>
                {
                    p.Certainty = 80;
                    p.ScaleTolerance = 0.1;
                    p.Accuracy = eMilAccuracy.eMilHigh;
                    p.DetailLevel = eMilDetailLevel.VeryHigh;
                    p.Speed = eMilSpeed.Low;
                    p.Smoothness = 70;
                });
                // Save writes the model as Pattern.mmf and its extra params as MmfParamExt.json in
                // the sub-pattern directory.
                Assert.Equal(0, first.Save());
                string dir = PatternConstants.GetSubPatternDirPath(Info(type));
                Assert.True(File.Exists(Path.Combine(dir, "Pattern.mmf")) && File.Exists(Path.Combine(dir, "MmfParamExt.json")));

                // A second finder with the same Info reads back the saved model, ROI and run
                // params. Its acceptance of 70 comes from the training helpers.
                IPatternFinder second = type == "ImageModel" ? (IPatternFinder)new ImageModelFinder(Info(type)) : new ShapeModelFinder(Info(type));
                Assert.Equal(110, second.GetFindROI().Width);
                var back = (ModelFinderRunParam)second.GetRunParam();
                Assert.Equal(new object[] { 70.0, 80.0, eMilAccuracy.eMilHigh, eMilDetailLevel.VeryHigh, eMilSpeed.Low, 70.0, eMilPolarity.Any },
                    new object[] { back.Acceptance, back.Certainty, back.Accuracy, back.DetailLevel, back.Speed, back.Smoothness, back.Polarity });
                Assert.Equal(0.1, back.ScaleTolerance, 1e-9);
                // Both finders report the same single occurrence, compared through the result
                // strings.
                Assert.Equal(first.Find(image).Results.Single().ToString(), second.Find(image).Results.Single().ToString());
            }
        }

        [Fact]
        public void DefaultMaskKeepsTheModelEdgesAndSetMaskImageChangesWhatIsCompared()
        {
            using (var host = new TestHost())
            {
                var finder = TrainT(host);
                var roi = ((ImageModelFinderTrainParam)finder.GetTrainParam()).TrainRoi;
                // The mask covers the train ROI, so image points are shifted by the ROI's left and
                // top before indexing it row by row.
                MIL_ID mask = finder.GetMaskImage();
                var size = MilEnvironment.GetImageSize(mask);
                int width = size.Width;
                var pixels = new byte[width * size.Height];
                MIL.MbufGet(mask, pixels);
                // The T's top edge (60, 37) is compared, its bar's middle (48, 43) is not.
                Assert.Equal(0, pixels[(37 - (int)roi.Top) * width + 60 - (int)roi.Left]);
                Assert.Equal(255, pixels[(43 - (int)roi.Top) * width + 48 - (int)roi.Left]);

                // The same T without its hole, moved to (85, 67); against a model that has the
                // hole, it scores lower.
                var noHole = host.Image(160, 120, (x, y) => T(x, y, 85, 67, hole: false));
                double before = ((ModelFinderResult)finder.Find(noHole).Results.Single()).Score;
                for (int i = 0; i < pixels.Length; i++)
                {
                    // New mask: 255 only in a radius-6 disc around the hole's train position (72,
                    // 43), and 0 elsewhere. Every other pixel is compared and the hole region is
                    // not.
                    pixels[i] = (byte)(Disc(i % width, i / width, 72 - roi.Left, 43 - roi.Top, 6) ? 255 : 0);
                }
                MIL.MbufPut(mask, pixels);
                Assert.Equal(0, finder.SetMaskImage(mask));
                // The test frees the mask buffer it got from GetMaskImage once the finder has
                // taken the new mask.
                MilEnvironment.FreeImage(mask);
                double after = ((ModelFinderResult)finder.Find(noHole).Results.Single()).Score;
                // Ignoring the hole region removes the one difference, so the score must rise by
                // more than 5 and exceed 99.
                Assert.True(after > before + 5 && after > 99, $"{before} -> {after}");
            }
        }

        [Fact]
        public void SetTrainOriginMovesTheReportedPosition()
        {
            using (var host = new TestHost())
            {
                var finder = TrainT(host);
                // The origin (0, 0) is given in model coordinates and lands on the train ROI's
                // top-left corner.
                Assert.Equal(0, finder.SetTrainOrigin(new Cross(new ImagePoint(0, 0))));
                var param = (ImageModelFinderTrainParam)finder.GetTrainParam();
                Assert.Equal(0, param.TrainOriginInModel.Origin.X);
                Assert.Equal(param.TrainRoi.Left, param.TrainOrigin.Origin.X);
                // The T moves by (25, 12), so the found position is the ROI's top-left corner
                // moved by the same amount.
                var found = finder.Find(host.Image(160, 120, (x, y) => T(x, y, 85, 67))).Results.Single();
                Assert.Equal(param.TrainRoi.Left + 25, found.ImagePosition.X, 0.3);
                Assert.Equal(param.TrainRoi.Top + 12, found.ImagePosition.Y, 0.3);
            }
        }

        [Theory]
        [InlineData("ImageModel", 61)]
        [InlineData("ShapeModel", 47)]
        public void ThumbnailIsTheModelImage(string type, int width)
        {
            using (var host = new TestHost())
            {
                IPatternFinder finder = Train(host, type);
                using (var thumbnail = finder.GetThumbnail())
                {
                    // The image model's thumbnail is 61 pixels wide and the radius-16 circle's is
                    // 47. Neither may be a single colour.
                    Assert.Equal(width, thumbnail.Width);
                    Assert.True(Enumerable.Range(0, width * thumbnail.Height).Select(i => thumbnail.GetPixel(i % width, i / width)).Distinct().Count() > 1);
                }
            }
        }

        [Theory]
        [InlineData("ImageModel", "{'TrainRoi':{'CenterX':60,'CenterY':55,'Width':60,'Height':50}}")]
        [InlineData("ShapeModel", "{'ModelType':'Circle','ForegroundColor':'White','Radius':10}")]
        public void AgentReportsTheSavedFindNumber(string type, string trainParam)
        {
            using (var host = new TestHost())
            {
                // FindNumber 3 is set in the entry's RunParam and must be reported by the agent
                // after teaching.
                var entries = TestHost.Entries($"[{{'PatternId':1,'Info':{{'PatternType':'{type}','IsActivated':true}},'TrainParam':{trainParam},'RunParam':{{'FindNumber':3}}}}]");
                Program.Teach(entries, host.Image(160, 120, (x, y) => T(x, y, 60, 55)));
                Assert.Equal(3, Program.GetAgent(entries[0]).GetFindNumber(Program.GetPatternInfo(entries[0])));
            }
        }
    }
}
