/*
 * Measures brightness for the brightness finder and judges it against the average limits. Find
 * works on a temporary gray copy when the image is in color. FindInternal measures either around
 * the image center or inside the ROI, times the run and hands the measurement to ExtractResults,
 * which wraps it in a result with one entry. Draw labels each entry, red when the check failed and
 * blue when it passed.
 */
namespace MilPattern
{
    using Aurora.Api;
    using Aurora.Api.DataType;
    using Matrox.MatroxImagingLibrary;
    using MilCommon;
    using System;
    using System.Collections.Generic;
    using VisionCommon;

    internal static class MilBrightness
    {
        private static Logger _Logger = new Logger(typeof(MilBrightness).Name);



        public static PatternResult Find(MIL_ID image, ROI findRoi, BrightnessParamExt paramExt)
        {
            if (MilEnvironment.IsColorImage(image) == false)
            {
                return FindInternal(image, findRoi, paramExt);
            }

            // The gray copy is freed in the finally block whether the measurement returns or
            // throws.
            MIL_ID grayImage = MilEnvironment.ConvertToGray(image);
            try
            {
                return FindInternal(grayImage, findRoi, paramExt);
            }
            finally
            {
                MilEnvironment.FreeImage(grayImage);
            }
        }

        private static PatternResult FindInternal(MIL_ID image, ROI findRoi, BrightnessParamExt paramExt)
        {
            //To start recording runtime.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET, MIL.M_NULL);

            PatternResult patternResult;
            BrightnessResult bResult;
            // Without an ROI the measurement is taken at the image center; otherwise it is taken
            // within the ROI.
            if (ROI.IsNullOrEmpty(findRoi))
            {
                ImagePoint imageCenter = MilEnvironment.GetImageCenter(image);
                bResult = MilEnvironment.GetBrightness(image, imageCenter);
                patternResult = ExtractResults(bResult, paramExt);
            }
            else
            {
                bResult = MilEnvironment.GetBrightnessWithCropRoi(image, findRoi);
                patternResult = ExtractResults(bResult, paramExt);
            }

            double time = 0.00;
            //To stop recording runtime.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ, ref time);
            patternResult.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(time);

            return patternResult;
        }

        private static PatternResult ExtractResults(BrightnessResult brightness, BrightnessParamExt paramExt)
        {
            var results = new List<BrightnessResult>();

            // A copy is stored, so the result list does not share the measurement object.
            results.Add(brightness.Clone());
            // Both limits are exclusive: with AvgLow 50 and AvgHigh 200, an average of 120 is
            // Found, while 50 or 200 is NotFound.
            return new PatternResult
            {
                Status = (brightness.Avg > paramExt.AvgLow && brightness.Avg < paramExt.AvgHigh) ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = results
            };
        }

        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult
            {
                Status = eFoundStatus.NotFound,
                Results = new List<BrightnessResult>()
            };
        }

        public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MIL_INT color = MIL.M_NULL;
            // Unlike blob drawing, the text is drawn for failed checks too, only in a different
            // color.
            if (patternResult.Status != eFoundStatus.Found)
            {
                color = ColorConverter.ConvertColor(eColor.Red);  //Fail
            }
            else
            {
                color = ColorConverter.ConvertColor(eColor.Blue);  //Good
            }

            var results = patternResult.Results as List<BrightnessResult>;
            // A result from GetNotFoundPatternResult has an empty list, so nothing is drawn for
            // it.
            foreach (var result in results)
            {
                var textList = new List<string>();
                textList.Add(string.Format("Min : {0}", result.Min));
                textList.Add(string.Format("Max : {0}", result.Max));
                textList.Add(string.Format("Avg : {0}", result.Avg));
                textList.Add($"TactTime : {Math.Round(patternResult.TactTimeInMilliSec)} ms");
                textList.Add($"ID : {patternResult.PatternIndex.PatternId}_{patternResult.PatternIndex.PatternSubId}");
                milCameraDisplay.AddTextList(color, new ImagePoint(result.ImagePosition.X, result.ImagePosition.Y), textList);
            }

        }
    }
}
