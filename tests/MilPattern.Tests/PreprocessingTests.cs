/*
 * Checks each preprocessing step of a Brightness pattern. Two patterns are taught and run that
 * differ only in whether preprocessing is enabled, and the plain pattern's figures are compared
 * with the preprocessed one's. FindBoth drives the example Program through teach and a cycle run
 * with a camera display, then returns the output lines, the parsed averages and the displayed
 * image. The other helpers build the JSON slot lists and the expected binary pixel arrays. One
 * test calls MaskRegionUtil directly and checks the mask and overlay buffers it paints.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Matrox.MatroxImagingLibrary;
using MilPattern.Example;
using MilPattern.Host;
using Xunit;

namespace MilPattern.Tests
{
    public class PreprocessingTests
    {
        // Two Brightness patterns on one ROI with the same preprocessing: 1 has it switched off
        // (IsEnabled false), 2 has it on.
        private const string Entry = "{'Agent':'AGENT','PatternId':ID,'Info':{'PatternType':'Brightness','IsActivated':true," +
            "'PreProcParam':{'IsEnabled':ON,PREPROC,'CommonParam':{'IsOverlayToCameraDisplay':OVERLAY}}},'FindRoi':ROI," +
            "'RunParam':{'BrightnessParamExt':{'AvgLow':LOW,'AvgHigh':HIGH}}}";

        /// <summary>
        /// Lines holds both patterns' status and result lines in order, with the plain pattern's
        /// first. Avg holds their parsed averages in the same order. Shown holds the display's
        /// image as row-major bytes.
        /// </summary>
        private class Run
        {
            public string[] Lines;
            public double[] Avg;
            public byte[] Shown;
        }

        private static Run FindBoth(MIL_ID image, string preProc, string roi, double low = 0, double high = 255, string agent = "Fov")
        {
            // Fills every placeholder of the template. OVERLAY is true only for the Fov agent.
            // Numbers use the invariant culture so the JSON always carries a decimal point.
            string Pattern(int id, bool on) => Entry.Replace("AGENT", agent).Replace("ID", id.ToString()).Replace("ON", on.ToString().ToLower())
                .Replace("PREPROC", preProc).Replace("OVERLAY", (agent == "Fov").ToString().ToLower()).Replace("ROI", roi)
                .Replace("LOW", low.ToString(CultureInfo.InvariantCulture)).Replace("HIGH", high.ToString(CultureInfo.InvariantCulture));
            var entries = TestHost.Entries($"[{Pattern(1, false)},{Pattern(2, true)}]");
            Program.Teach(entries, image);
            using (var display = new CameraDisplay(image))
            {
                var run = new Run { Lines = Program.Run(entries, image, display).ToArray() };
                // Only lines with an Avg= field contribute, in line order.
                run.Avg = run.Lines.Select(line => Regex.Match(line, "Avg=([0-9.]+)")).Where(m => m.Success)
                    .Select(m => double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture)).ToArray();
                // One byte per pixel of the source image; MbufGet fills it row by row from the
                // display's image.
                run.Shown = new byte[(int)MIL.MbufInquire(image, MIL.M_SIZE_X, MIL.M_NULL) * (int)MIL.MbufInquire(image, MIL.M_SIZE_Y, MIL.M_NULL)];
                MIL.MbufGet(display.GetImage(), run.Shown);
                return run;
            }
        }

        // The five slots of a filter or morphology param, the ones not given being None with count 0.
        private static string Slots(string param, string types, string counts)
        {
            // For example, types 'None','Erode' with counts 3,1 pad to
            // ['None','Erode','None','None','None'] and [3,1,0,0,0].
            int pad = 5 - types.Split(',').Length;
            return $"'{param}':{{'Enabled':true,'Types':[{types}{string.Concat(Enumerable.Repeat(",'None'", pad))}],'RepeatCounts':[{counts}{string.Concat(Enumerable.Repeat(",0", pad))}]}}";
        }

        private static byte[] Pixels(int width, int height, Func<int, int, bool> white)
        {
            // Index i is row-major, with x = i % width and y = i / width.
            return Enumerable.Range(0, width * height).Select(i => white(i % width, i / width) ? (byte)255 : (byte)0).ToArray();
        }

        // Ramp 2x over x = 14..113: White keeps 192..255 (x 96..113), Both keeps < 64 or > 192
        // (x 14..31 and 97..113). The Cam agent shows the preprocessed image without the overlay flag.
        [Theory]
        [InlineData("Fov", "White", 192, 255, 18)]
        [InlineData("Cam", "Both", 64, 192, 35)]
        public void BinarizingARampTurnsTheExpectedShareWhite(string agent, string foreground, int low, int high, int whiteColumns)
        {
            using (var host = new TestHost())
            {
                var ramp = host.Image(128, 40, (x, y) => 2 * x);
                string preProc = $"'BinParam':{{'Enabled':true,'ThresholdLow':{low},'ThresholdHigh':{high},'ForegroundColor':'{foreground}'}}";

                // The ROI spans x 14..113. The plain average is 2 × 63.5 = 127, inside the
                // 100..200 range, so pattern 1 is Found.
                var run = FindBoth(ramp, preProc, "{'CenterX':64,'CenterY':20,'Width':100,'Height':20}", 100, 200, agent);

                // The preprocessed average is the white share times 255: 18 columns give 45.9 and
                // 35 give 89.25. Both are under 100, so pattern 2 is NotFound.
                Assert.Equal(new[] { 127, Math.Round(255 * whiteColumns / 100.0, 2) }, run.Avg);
                Assert.Contains("Found Brightness", run.Lines[0]);
                Assert.Contains("NotFound Brightness", run.Lines[2]);
                bool inRange(int x) => 2 * x >= low && 2 * x <= high;
                // The whole displayed image is binarized, not only the ROI. inRange is inclusive,
                // so for Both the columns where 2x is exactly 64 or 192 stay black.
                Assert.Equal(Pixels(128, 40, (x, y) => inRange(x) == (foreground == "White")), run.Shown);
            }
        }

        [Fact]
        public void ACustomizeMaskBlacksOutHalfTheRoi()
        {
            using (var host = new TestHost())
            {
                var image = host.Image(60, 40, (x, y) => 200);
                // The mask is looked up by file name in the recipe folder's MaskingImages
                // directory, so it is saved there before teaching.
                Directory.CreateDirectory(Path.Combine(host.RecipeDir, "MaskingImages"));
                MIL.MbufSave(Path.Combine(host.RecipeDir, "MaskingImages", "half.png"), host.Image(60, 40, (x, y) => x < 30 ? 0 : 255));
                string preProc = "'CustomizeMaskParam':{'MaskingImageName':'half.png'}";

                // The ROI spans x 10..49. Masking x < 30 blacks out 20 of its 40 columns, which
                // halves the average from 200 to 100.
                var run = FindBoth(image, preProc, "{'CenterX':30,'CenterY':20,'Width':40,'Height':20}");

                Assert.Equal(new[] { 200.0, 100 }, run.Avg);
                // The display shows the masked image across its full width: 200 where the mask is
                // 255 and 0 where it is 0.
                Assert.Equal(Pixels(60, 40, (x, y) => x >= 30).Select(v => (byte)(v & 200)), run.Shown);

                // A mask whose file is missing makes the preprocessed find NotFound.
                Assert.Contains("NotFound Brightness", FindBoth(image, preProc.Replace("half", "missing"), "{'CenterX':30,'CenterY':20,'Width':40,'Height':20}").Lines[2]);
            }
        }

        [Fact]
        public void PaintingCell3OfA2x2LayoutFillsExactlyTheBottomRightQuarter()
        {
            using (var host = new TestHost())
            {
                var mask = host.Image(40, 30, (x, y) => 0);
                MIL_ID overlay = MIL.M_NULL, graphics = MIL.M_NULL;
                MIL.MbufAllocColor(MIL.M_NULL, 3, 40, 30, MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, ref overlay);
                MIL.MgraAlloc(MIL.M_NULL, ref graphics);

                // Cell 3 of the 2 x 2 layout is the bottom-right quarter of the 40 x 30 mask, x
                // 20..39 and y 15..29.
                MaskRegionUtil.SetMaskToImage(mask, MaskRegionUtil.GetMaskLayoutRowCount("2 x 2"), MaskRegionUtil.GetMaskLayoutColCount("2 x 2"), 3);
                MaskRegionUtil.SetMaskToOverlay(graphics, overlay, (MIL_ID)MIL.M_RGB888(0, 0, 255), 2, 2, 3);

                var pixels = new byte[40 * 30];
                MIL.MbufGet(mask, pixels);
                var quarter = Pixels(40, 30, (x, y) => x >= 20 && y >= 15);
                Assert.Equal(quarter, pixels);
                var bands = new byte[3 * 40 * 30];
                MIL.MbufGet(overlay, bands);
                // The colour buffer is read band after band, so the red and green bands stay zero
                // and only the blue band holds the painted quarter.
                Assert.Equal(new byte[2 * 40 * 30].Concat(quarter), bands);
                MIL.MgraFree(graphics);
                MIL.MbufFree(overlay);
            }
        }

        // A pixel of 190 and one of 10, three apart, on 100 in a 10 x 10 ROI (unfiltered: Min 10,
        // Max 190): blur and Gaussian spread both, sharpen clamps them and takes 90 from each
        // neighbour, median removes both, the greyscale open removes the bright one and the close
        // the dark one.
        [Theory]
        [InlineData("Blur", 90, 110)]
        [InlineData("Gaussian", 78, 122)]
        [InlineData("Sharpen", 0, 255)]
        [InlineData("Median", 100, 100)]
        [InlineData("Open", 10, 100)]
        [InlineData("Close", 100, 190)]
        public void EachFilterActsOnABrightAndADarkPixelAsItsKernelSays(string filter, double min, double max)
        {
            using (var host = new TestHost())
            {
                // The 10 x 10 ROI centred at (30, 20) spans x 25..34 and y 15..24, so it holds
                // both odd pixels.
                var image = host.Image(60, 40, (x, y) => x == 30 && y == 20 ? 190 : x == 33 && y == 23 ? 10 : 100);
                // The None slot is skipped despite its count of 3, so the filter in slot 2 runs
                // once.
                string preProc = Slots("FilParam", $"'None','{filter}'", "3,1");

                var run = FindBoth(image, preProc, "{'CenterX':30,'CenterY':20,'Width':10,'Height':10}");

                // Lines[1] and Lines[3] are the result lines of the plain and the preprocessed
                // pattern. For Blur, the 3 x 3 mean around the bright pixel is (190 + 8 × 100) / 9
                // = 110.
                Assert.Contains("Min=10.00 Max=190.00", run.Lines[1]);
                // The invariant culture keeps the decimal point whatever the machine's culture.
                Assert.Contains(FormattableString.Invariant($"Min={min:0.00} Max={max:0.00}"), run.Lines[3]);
            }
        }

        // A 10 x 10 square with a one-pixel hole and a lone pixel (100 white pixels); slots run in
        // order and a None slot is skipped whatever its count.
        [Theory]
        [InlineData("'Open'", "1", 99)]
        [InlineData("'Close'", "1", 101)]
        [InlineData("'None','Erode'", "3,1", 55)]
        [InlineData("'Dilate'", "1", 153)]
        [InlineData("'Dilate','Erode'", "1,1", 101)]
        public void MorphologySlotsRunInOrderWithTheirCounts(string types, string counts, int white)
        {
            using (var host = new TestHost())
            {
                var image = host.Image(60, 40, (x, y) => x >= 20 && x < 30 && y >= 15 && y < 25 && !(x == 24 && y == 19) || x == 45 && y == 30 ? 255 : 0);
                string preProc = Slots("MorphParam", types, counts);

                // The ROI covers the whole 60 x 40 image, 2400 pixels.
                var run = FindBoth(image, preProc, "{'CenterX':30,'CenterY':20,'Width':60,'Height':40}");

                // Avg × 2400 / 255 turns an average over 0/255 pixels back into a count of white
                // pixels. One erosion leaves the 8 x 8 core (64) less the 9 pixels around the
                // hole, which is 55. One dilation gives a 12 x 12 square (144) plus the lone
                // pixel's 3 x 3 (9), which is 153.
                Assert.Equal(new[] { 100, white }, run.Avg.Select(avg => (int)Math.Round(avg * 2400 / 255)));
            }
        }
    }
}
