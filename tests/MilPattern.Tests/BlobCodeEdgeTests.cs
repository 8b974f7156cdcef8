/*
 * Exercises the Blob, BarCodeReader and EdgeFinder pattern types end to end on synthetic images
 * that a TestHost draws pixel by pixel, so areas, centres, grey levels and contrasts are known
 * exactly. Each test parses teach entries with TestHost.Entries and teaches them on an image with
 * Program.Teach. It then runs a find either through Find, which goes through the agent and draws
 * into a CameraDisplay, or directly on a pattern finder with an explicit ROI. Every test teaches
 * its entries before finding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilPattern.Example;
using MilPattern.Host;
using VisionCommon;
using Xunit;
using ZXing;

namespace MilPattern.Tests
{
    public class BlobCodeEdgeTests
    {
        /// <summary>
        /// Two Blob entries that share a binarizing preprocess, which keeps grey 0..100 as black
        /// foreground, and differ only in their area range: 100..1000 for entry 1 and 2000..5000
        /// for entry 2.
        /// </summary>
        private const string BlobEntries = "[{'PatternId':1,'Info':{'PatternType':'Blob','IsActivated':true,'PreProcParam':{'IsEnabled':true," +
            "'BinParam':{'Enabled':true,'ThresholdLow':0,'ThresholdHigh':100,'ForegroundColor':'Black'}}},'RunParam':{'BlobParamExt':{'AreaLow':100,'AreaHigh':1000}}}," +
            "{'PatternId':2,'Info':{'PatternType':'Blob','IsActivated':true,'PreProcParam':{'IsEnabled':true," +
            "'BinParam':{'Enabled':true,'ThresholdLow':0,'ThresholdHigh':100,'ForegroundColor':'Black'}}},'RunParam':{'BlobParamExt':{'AreaLow':2000,'AreaHigh':5000}}}]";
        /// <summary>
        /// A BarCodeReader entry whose FindRoi, centred on (80, 60) and 150 x 110, covers nearly
        /// all of the 160 x 120 test images. Its {0} is replaced either by a bare code type or,
        /// with the quotes included, by a code type followed by more RunParam keys.
        /// </summary>
        private const string CodeEntry = "[{'PatternId':1,'Info':{'PatternType':'BarCodeReader','IsActivated':true}," +
            "'FindRoi':{'CenterX':80,'CenterY':60,'Width':150,'Height':110},'RunParam':{'CodeType':'{0}'}}]";
        /// <summary>
        /// The {0} is replaced by a whole RunParam object, and the replacement may also append a
        /// FindRoi key after it.
        /// </summary>
        private const string EdgeEntry = "[{'PatternId':1,'Info':{'PatternType':'EdgeFinder','IsActivated':true},'RunParam':{0}}]";

        /// <summary>
        /// Runs the agent path for one taught entry. The agent resolves its PatternInfo from the
        /// entry's pattern index, finds on the image with a display, and draws the result before
        /// the display is disposed.
        /// </summary>
        private static PatternResult Find(TeachEntry entry, MIL_ID image)
        {
            var agent = Program.GetAgent(entry);
            using (var display = new CameraDisplay(image))
            {
                var patternInfo = agent.GetPatternInfo(Program.GetPatternInfo(entry).GetPatternIndex());
                var result = agent.FindPattern(patternInfo, image, display, null);
                agent.Draw(patternInfo, result, display);
                return result;
            }
        }

        // Dark squares (value 40) of the given half sizes on grey 200.
        private static MIL_ID Spots(TestHost host, params (int X, int Y, int Half)[] spots)
        {
            // A square of half size h spans 2h + 1 pixels per side, so half sizes 3, 7 and 12 give
            // areas 49, 225 and 625.
            return host.Image(160, 120, (x, y) => spots.Any(s => Math.Abs(x - s.X) <= s.Half && Math.Abs(y - s.Y) <= s.Half) ? 40 : 200);
        }

        // The code drawn with 3-pixel modules (dark 30 on 210), its centre at (80, 60).
        private static MIL_ID Code(TestHost host, string type, string text)
        {
            // Zero width and height leave the matrix at the writer's own minimum size, so each
            // matrix cell is one module, which is then scaled to 3 pixels below.
            var matrix = type == "QRCode" ? new ZXing.QrCode.QRCodeWriter().encode(text, BarcodeFormat.QR_CODE, 0, 0)
                : new ZXing.Datamatrix.DataMatrixWriter().encode(text, BarcodeFormat.DATA_MATRIX, 0, 0);
            // Centres the matrix on (80, 60). For example, a 25-cell matrix is 75 pixels wide, so
            // left = 80 - 75 / 2 = 80 - 37 = 43.
            int left = 80 - matrix.Width * 3 / 2, top = 60 - matrix.Height * 3 / 2;
            return host.Image(160, 120, (x, y) =>
            {
                // Integer division truncates toward zero, so a pixel just left of or above the
                // code (x = left - 1) would still map to module 0. The x >= left and y >= top
                // checks below keep such pixels light.
                int mx = (x - left) / 3, my = (y - top) / 3;
                return x >= left && y >= top && mx < matrix.Width && my < matrix.Height && matrix[mx, my] ? 30 : 210;
            });
        }

        [Fact]
        public void BlobWithABinarizingPreprocessReportsTheSpotsWhoseAreaLiesInTheRange()
        {
            using (var host = new TestHost())
            {
                var entries = TestHost.Entries(BlobEntries);
                // Only the 40-grey spots pass the 0..100 threshold. Of their areas 49, 225 and
                // 625, entry 1's range of 100..1000 keeps 225 and 625, with centres (100, 30) and
                // (60, 80). No spot reaches entry 2's minimum of 2000.
                var image = Spots(host, (30, 30, 3), (100, 30, 7), (60, 80, 12));
                Program.Teach(entries, image);

                var inRange = Find(entries[0], image);
                Assert.Equal(eFoundStatus.Found, inRange.Status);
                var blobs = inRange.Results.Cast<BlobResult>().ToList();
                Assert.Equal(new[] { 225.0, 625.0 }, blobs.Select(b => b.Area));
                Assert.Equal(new[] { 100.0, 30.0, 60.0, 80.0 }, blobs.SelectMany(b => new[] { b.ImagePosition.X, b.ImagePosition.Y }));
                Assert.Equal(eFoundStatus.NotFound, Find(entries[1], image).Status);
            }
        }

        [Fact]
        public void BlobInAFindRoiReportsCentresInImageCoordinates()
        {
            using (var host = new TestHost())
            {
                // Disables only the PreProcParam. The BinParam key reads 'Enabled', so it does not
                // match, and the image below is already binary.
                var entries = TestHost.Entries(BlobEntries.Replace("'IsEnabled':true", "'IsEnabled':false"));
                entries[0].FindRoi = new ROI { CenterX = 100, CenterY = 60, Width = 80, Height = 100 };
                // Draws a 15 x 15 square at (100, 30) and a full-height stripe over x 23..37. The
                // ROI spans x 60..140 and y 10..110, so it holds only the square.
                var binary = host.Image(160, 120, (x, y) => Math.Abs(x - 100) <= 7 && Math.Abs(y - 30) <= 7 || Math.Abs(x - 30) <= 7 ? 255 : 0);
                Program.Teach(entries, binary);

                var blob = Assert.IsType<BlobResult>(Assert.Single(Find(entries[0], binary).Results));
                Assert.Equal(100.0, blob.ImagePosition.X, 6);
                Assert.Equal(30.0, blob.ImagePosition.Y, 6);

                // Without a ROI the whole image is searched; a ROI off the image finds nothing.
                var tool = Program.GetAgent(entries[0]).GetPattern(Program.GetPatternInfo(entries[0]).GetPatternIndex());
                // In the whole image the stripe is a blob too, but its area of 15 x 120 = 1800 is
                // above AreaHigh 1000. The square, with area 225, therefore stays the only result.
                Assert.Equal(100.0, Assert.Single(tool.Find(binary, null).Results).ImagePosition.X, 6);
                Assert.Equal(eFoundStatus.NotFound, tool.Find(binary, new ROI(new ImagePoint(300, 300), 20, 20)).Status);
            }
        }

        [Fact]
        public void BarCodeReaderReadsItsCodeTypeOnlyAndReportsTheCentre()
        {
            using (var host = new TestHost())
            {
                // A bare 'QRCode' fills the quoted placeholder.
                var entries = TestHost.Entries(CodeEntry.Replace("{0}", "QRCode"));
                var code = Code(host, "QRCode", "LOT-0042");
                Program.Teach(entries, code);

                var result = Find(entries[0], code);
                Assert.Equal(eFoundStatus.Found, result.Status);
                var read = Assert.IsType<CodeResult>(Assert.Single(result.Results));
                Assert.Equal("LOT-0042", read.Code);
                // The code is drawn centred on (80, 60), so the reported centre is checked within
                // two pixels of it.
                Assert.InRange(read.ImagePosition.X, 78, 82);
                Assert.InRange(read.ImagePosition.Y, 58, 62);
                // A uniform 210 image holds no code. A DataMatrix with the same text is not read
                // either, because the entry's CodeType is QRCode.
                Assert.Equal(eFoundStatus.NotFound, Find(entries[0], host.Image(160, 120, (x, y) => 210)).Status);
                Assert.Equal(eFoundStatus.NotFound, Find(entries[0], Code(host, "DataMatrix", "LOT-0042")).Status);
                // Nine characters repeated 8 times give a 72-character text, which needs a larger
                // QR matrix than the short text.
                string longText = string.Concat(Enumerable.Repeat("LOT-0042/", 8));
                Assert.Equal(longText, ((CodeResult)Assert.Single(Find(entries[0], Code(host, "QRCode", longText)).Results)).Code);
            }
        }

        /// <summary>
        /// With auto threshold the reader picks the split itself. A fixed threshold of 220 lies
        /// above both the dark modules (30) and the light background (210), so every pixel falls on
        /// one side and nothing is read.
        /// </summary>
        [Theory]
        [InlineData(true, 0, true)]
        [InlineData(false, 220, false)]
        public void BarCodeReaderWithGlobalSegmentationReadsOnlyWhenTheThresholdSplitsDarkFromLight(bool auto, int threshold, bool read)
        {
            using (var host = new TestHost())
            {
                // Replaces the placeholder together with its quotes, so CodeType becomes 'QRCode'
                // and the segmentation keys follow it inside RunParam.
                var entries = TestHost.Entries(CodeEntry.Replace("'{0}'", $"'QRCode','ThresholdMode':'GlobalSeg','AutoThreshold':{auto.ToString().ToLower()},'Threshold':{threshold}"));
                var code = Code(host, "QRCode", "LOT-0042");
                Program.Teach(entries, code);

                Assert.Equal(read ? eFoundStatus.Found : eFoundStatus.NotFound, Find(entries[0], code).Status);
            }
        }

        [Fact]
        public void EdgeFinderWithAFindRoiReportsEdgesOnShapesAndNoneOnAFlatImageInTheCycleFind()
        {
            using (var host = new TestHost())
            {
                // The FindRoi is appended after the RunParam object, so it becomes an entry-level
                // key beside RunParam.
                var entries = TestHost.Entries(EdgeEntry.Replace("{0}", "{'ThresholdMode':'Medium'},'FindRoi':{'CenterX':80,'CenterY':60,'Width':150,'Height':110}"));
                // Draws a bright rectangle over x 21..69 and y 26..89, and a disc of radius 25
                // (625 = 25²) around (115, 60), both at 190 on a background of 60. Both shapes lie
                // inside the FindRoi, which spans x 5..155 and y 5..115.
                var shapes = host.Image(160, 120, (x, y) => x > 20 && x < 70 && y > 25 && y < 90 || Math.Pow(x - 115, 2) + Math.Pow(y - 60, 2) < 625 ? 190 : 60);
                Program.Teach(entries, shapes);

                var result = Find(entries[0], shapes);
                Assert.Equal(eFoundStatus.Found, result.Status);
                // Although both shapes lie inside the ROI, the find yields a single result.
                Assert.Single(result.Results);
                // A flat image at 60 has no edges at all.
                Assert.Equal(eFoundStatus.NotFound, Find(entries[0], host.Image(160, 120, (x, y) => 60)).Status);
            }
        }

        // A faint step of 20 that the Medium threshold of the find above misses.
        [Fact]
        public void EdgeFinderFindsAFaintStepUnderAUserDefinedThreshold()
        {
            using (var host = new TestHost())
            {
                // The user thresholds of 5 and 10 both lie below the step of 20 between the two
                // halves of the image.
                var entries = TestHost.Entries(EdgeEntry.Replace("{0}", "{'ThresholdMode':'UserDefined','ThresholdLow':5,'ThresholdHigh':10}"));
                // The left half is 100 and the right half 120, giving one vertical step at x = 40.
                var step = host.Image(80, 60, (x, y) => x < 40 ? 100 : 120);
                Program.Teach(entries, step);

                Assert.Equal(eFoundStatus.Found, Find(entries[0], step).Status);
            }
        }

        /// <summary>
        /// Flattens each run param type into a space-separated string so that whole parameter sets
        /// compare as strings. Any other type gives null.
        /// </summary>
        private static string Describe(IRunParam p)
        {
            return p is BlobRunParam b ? $"{b.BlobParamExt.AreaLow} {b.BlobParamExt.AreaHigh} {b.BlobParamExt.FindROI.Width}"
                : p is CodeRunParam c ? $"{c.CodeType} {c.Speed} {c.ThresholdMode} {c.AutoThreshold} {c.Threshold} {c.BarCodeParamExt.FindROI.Width}"
                : p is EdgeFinderRunParam e ? $"{e.FilterSmoothness} {e.ThresholdMode} {e.ThresholdLow} {e.ThresholdHigh}" : null;
        }

        [Fact]
        public void RunParamsComeBackFromGetRunParamAndFromASavedAndReloadedPattern()
        {
            using (var host = new TestHost())
            {
                // Three entries of different types. The Blob and BarCodeReader entries have a
                // FindRoi whose width (60 and 150) must reappear in their run params; the
                // EdgeFinder entry has none.
                var entries = TestHost.Entries("[{'PatternId':1,'Info':{'PatternType':'Blob','IsActivated':true}," +
                    "'FindRoi':{'CenterX':50,'CenterY':40,'Width':60,'Height':50},'RunParam':{'BlobParamExt':{'AreaLow':10,'AreaHigh':90}}}," +
                    "{'PatternId':2,'Info':{'PatternType':'BarCodeReader','IsActivated':true},'FindRoi':{'CenterX':80,'CenterY':60,'Width':150,'Height':110}," +
                    "'RunParam':{'CodeType':'QRCode','Speed':'High','ThresholdMode':'GlobalWithLocalReSeg','AutoThreshold':false,'Threshold':120}}," +
                    "{'PatternId':3,'Info':{'PatternType':'EdgeFinder','IsActivated':true}," +
                    "'RunParam':{'FilterSmoothness':25,'ThresholdMode':'UserDefined','ThresholdLow':6,'ThresholdHigh':12}}]");
                var code = Code(host, "QRCode", "LOT-0042");
                Program.Teach(entries, code);

                var expected = new[] { "10 90 60", "QRCode High GlobalWithLocalReSeg False 120 150", "25 UserDefined 6 12" };
                // First read: the run params come from the patterns the agents hold after Teach.
                Assert.Equal(expected, entries.Select(e => Describe(Program.GetAgent(e).GetPattern(Program.GetPatternInfo(e)).GetRunParam())));
                // Second read: fresh finders built only from each PatternInfo. Matching strings
                // show that the run params come back without going through the agents.
                var reloaded = new List<IPatternFinder>
                {
                    new Blob(Program.GetPatternInfo(entries[0])),
                    new BarCodeReader(Program.GetPatternInfo(entries[1])),
                    new EdgeFinder(Program.GetPatternInfo(entries[2]))
                };
                Assert.Equal(expected, reloaded.Select(p => Describe(p.GetRunParam())));
                // A 7 x 7 square (area 49, inside 10..90) centred on the Blob's ROI centre (50,
                // 40), white on black.
                var square = host.Image(160, 120, (x, y) => Math.Abs(x - 50) <= 3 && Math.Abs(y - 40) <= 3 ? 255 : 0);
                Assert.Equal(50.0, ((BlobResult)reloaded[0].Find(square).Results.Single()).ImagePosition.X, 6);
                Assert.Equal("LOT-0042", ((CodeResult)reloaded[1].Find(code).Results.Single()).Code);
                Assert.Equal(eFoundStatus.Found, reloaded[2].Find(code).Status);
                // The reloaded finders are not in using blocks, so they are disposed here.
                reloaded.ForEach(p => p.Dispose());
            }
        }
    }
}
