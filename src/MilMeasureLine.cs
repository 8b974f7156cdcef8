/*
 * Wraps a MIL line-measurement context. It creates the context, moves LineFinderRunParam values
 * into and out of it, runs the search through MilMeasureCommon.Find and draws the outcome. A
 * search goes SetRunParam, then MilMeasureCommon.Find, then ExtractResults, which reads the valid
 * result back from the same context, checks its angle against the ROI's direction and builds a
 * PatternResult. All state lives in the MIL context passed to each call, so the context must be
 * configured before Find. The Draw methods read that context's last results, so they belong after
 * a Find on it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using Aurora;
using Aurora.Api;
using VisionCommon;
using MilCommon;

namespace MilPattern
{
    internal static class MilMeasureLine
    {
        #region CreateContext
        /// <summary>
        /// Creates a MIL.M_LINE measurement context through the shared helper and returns the ID
        /// that every other method here takes as contextId.
        /// </summary>
        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            return MilMeasureCommon.CreateContext(milSystem, MIL.M_LINE);
        }
        #endregion

        #region GetRunParam SetRunParam
        /// <summary>
        /// Rebuilds a LineFinderRunParam from the context's current marker settings. ExtractResults
        /// also calls it, to recover the tolerance and find ROI that were in effect for the last
        /// run.
        /// </summary>
        public static IRunParam GetRunParam(MIL_ID contextId)
        {
            double angle = 0.0;
            // The tolerance is held in degrees, the unit SetRunParam writes, so it is wrapped with
            // Angle.CreateWithDegree.
            MIL.MmeasInquire(contextId, MIL.M_TOLERANCE_ANGLE, ref angle);

            // Contrast and strength score settings are not read back from the context.
            LineFinderRunParam runParam = new LineFinderRunParam()
            {
                SubRegionNumber = (int)MIL.MmeasInquire(contextId, MIL.M_SUB_REGIONS_NB, MIL.M_NULL, MIL.M_NULL),
                Polarity = (ePolarity)MIL.MmeasInquire(contextId, MIL.M_POLARITY, MIL.M_NULL, MIL.M_NULL),
                MinEdgeValue = (int)MIL.MmeasInquire(contextId, MIL.M_MIN_EDGE_VALUE, MIL.M_NULL, MIL.M_NULL),
                AngleTolerance = Angle.CreateWithDegree(angle),
                FindROI = MilMeasureCommon.GetFindROI(contextId),
            };

            return runParam;
        }

        /// <summary>
        /// Writes a LineFinderRunParam into the context and returns 0. Any other IRunParam type
        /// changes nothing and returns -1000000.
        /// </summary>
        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            if (runParam is LineFinderRunParam)
            {
                LineFinderRunParam lineFinderRunParam = runParam as LineFinderRunParam;
                // A zero tolerance is replaced by 0.1 degrees before it is written. The caller's
                // object keeps the replaced value, and GetRunParam later reports 0.1.
                if (lineFinderRunParam.AngleTolerance.Degree == 0.0)
                {
                    lineFinderRunParam.AngleTolerance = Angle.CreateWithDegree(0.1);
                }

                MIL.MmeasSetMarker(contextId, MIL.M_POLARITY, (int)lineFinderRunParam.Polarity, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_SUB_REGIONS_NB, lineFinderRunParam.SubRegionNumber, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_MIN_EDGE_VALUE, lineFinderRunParam.MinEdgeValue, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_TOLERANCE_ANGLE, lineFinderRunParam.AngleTolerance.Degree, MIL.M_NULL);

                // The find ROI stored here is the one GetFindROI later reads back for results,
                // logs and the angle check.
                MilMeasureCommon.SetFindROI(contextId, lineFinderRunParam.FindROI);

                // These three settings do not come from runParam and are written on every call.
                // Results are reported in pixel coordinates, matching the image-size-based drawing
                // below.
                MIL.MmeasSetMarker(contextId, MIL.M_RESULT_VALID_MODE, MIL.M_SET, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_RESULT_OUTPUT_UNITS, MIL.M_PIXEL_COORDINATE_SYSTEM, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_MEASUREMENT_MODE, MIL.M_ORIENTED_LINE + MIL.M_PAIR_LEFT_EDGE, MIL.M_NULL);


                // A score is written only when its setting is enabled. A disabled one leaves
                // whatever score the context already holds, since nothing here resets it.
                if (lineFinderRunParam.MrkParamExt.ContrastParam.ContrastEnable)
                {
                    MIL.MmeasSetScore(contextId, (long)eMilMeasureType.Contrast, lineFinderRunParam.MrkParamExt.ContrastParam.Min, lineFinderRunParam.MrkParamExt.ContrastParam.Low, lineFinderRunParam.MrkParamExt.ContrastParam.High, lineFinderRunParam.MrkParamExt.ContrastParam.Max, lineFinderRunParam.MrkParamExt.ContrastParam.ScoreOffset, MIL.M_SET, MIL.M_SET);
                }

                if (lineFinderRunParam.MrkParamExt.StrengthParam.StrengthEnable)
                {
                    MIL.MmeasSetScore(contextId, (long)eMilMeasureType.Strength, lineFinderRunParam.MrkParamExt.StrengthParam.Min, lineFinderRunParam.MrkParamExt.StrengthParam.Low, lineFinderRunParam.MrkParamExt.StrengthParam.High, lineFinderRunParam.MrkParamExt.StrengthParam.Max, lineFinderRunParam.MrkParamExt.StrengthParam.ScoreOffset, MIL.M_SET, MIL.M_SET);
                }

                return 0;
            }

            return -1000000;

        }
        #endregion

        #region Find
        /// <summary>
        /// Applies runParam to the context, then searches. If the parameter object is of another
        /// type, the context's earlier settings stay in effect for the search.
        /// </summary>
        public static PatternResult Find(MIL_ID contextId, MIL_ID image, IRunParam runParam)
        {
            SetRunParam(contextId, runParam);
            return Find(contextId, image);
        }

        /// <summary>
        /// Hands findRoi to MilMeasureCommon.Find along with ExtractResults as the reader of the
        /// results.
        /// </summary>
        public static PatternResult Find(MIL_ID contextId, MIL_ID image, ROI findRoi)
        {
            return MilMeasureCommon.Find(contextId, image, ExtractResults, findRoi);
        }

        /// <summary>
        /// Searches with the ROI and settings already stored in the context.
        /// </summary>
        public static PatternResult Find(MIL_ID contextId, MIL_ID image)
        {
            return MilMeasureCommon.Find(contextId, image, ExtractResults);
        }

        /// <summary>
        /// Result callback for MilMeasureCommon.Find. It yields at most one LineFinderResult, taken
        /// from the context's valid result and kept only if its angle passes the tolerance check;
        /// otherwise the PatternResult is NotFound with an empty list.
        /// </summary>
        private static PatternResult ExtractResults(MIL_ID contextId, double tactTime)
        {
            List<LineFinderResult> lineFinderResult = new List<LineFinderResult>();

            MIL_INT nbResults = 0;
            MIL.MmeasGetResult(contextId, MIL.M_RESULT_VALID + MIL.M_TYPE_MIL_INT, ref nbResults);
            if (nbResults > 0)
            {
                double x = 0.0;
                double y = 0.0;
                MIL.MmeasGetResult(contextId, MIL.M_POSITION + MIL.M_TYPE_DOUBLE, ref x, ref y);

                double angle = 0.0;
                MIL.MmeasGetResult(contextId, MIL.M_ANGLE + MIL.M_TYPE_DOUBLE, ref angle);

                // Reads the tolerance and ROI angle back from the context, so the check uses the
                // values actually set, including the 0.1 degree substitute.
                LineFinderRunParam runParam = GetRunParam(contextId) as LineFinderRunParam;
                double tolAngle = runParam.AngleTolerance.Degree;
                double findAngle = runParam.FindROI.Angle.Degree;

                // The line is compared with the find ROI's angle plus 90, that is, perpendicular
                // to the ROI. Both angles are reduced modulo 180 because a line at 10 and at 190
                // degrees is the same line.
                double roiAngle = (findAngle + 90.0) % 180;
                double lineAngle = angle % 180.0;

                // find angle と line angle の差が、角度tol. を満たしていなければ、不良品扱いにする
                double angleDiff = roiAngle - lineAngle;
                // Differences beyond plus or minus 90 wrap around the 180 degree period. Example:
                // ROI 80 gives roiAngle 170; a line at 2 gives 168, which is over 90, so the
                // difference becomes |2+180-170| = 12.
                if (angleDiff > 90)
                {
                    angleDiff = Math.Abs(lineAngle + 180.0 - roiAngle);
                }
                else if (angleDiff < -90)
                {
                    // Example: ROI 90 gives roiAngle (90+90)%180 = 0; a line at 179 gives -179, so
                    // the difference becomes |0+180-179| = 1.
                    angleDiff = Math.Abs(roiAngle + 180.0 - lineAngle);
                }
                else
                {
                    angleDiff = Math.Abs(angleDiff);
                }

                // With a tolerance of 5, the 12 degree case is dropped and the 1 degree case kept.
                // A difference equal to the tolerance passes.
                if (angleDiff <= tolAngle)
                {
                    // Slow runs are logged but still accepted. The threshold is compared with the
                    // raw tact time, while the log prints that value times 1000 along with the
                    // input image size, type, band count, find ROI and pattern ID.
                    if (tactTime > MatroxConfigReader.Instance.ResultTimming.ExecutionTatTimeThresholdDetect)
                    {
                        _Logger.Info(
                            string.Format(
                                "Measure Detect Over Time={0}, Image=({1}, {2}, {3}, {4}), ROI={5},ID={6}",
                                tactTime * 1000.0,
                                MIL.MbufInquire((MIL_ID)MIL.MmeasInquire(contextId, MIL.M_INPUT_IMAGE, MIL.M_NULL, MIL.M_NULL), MIL.M_SIZE_X, MIL.M_NULL),
                                MIL.MbufInquire((MIL_ID)MIL.MmeasInquire(contextId, MIL.M_INPUT_IMAGE, MIL.M_NULL, MIL.M_NULL), MIL.M_SIZE_Y, MIL.M_NULL),
                                MIL.MbufInquire((MIL_ID)MIL.MmeasInquire(contextId, MIL.M_INPUT_IMAGE, MIL.M_NULL, MIL.M_NULL), MIL.M_TYPE, MIL.M_NULL),
                                MIL.MbufInquire((MIL_ID)MIL.MmeasInquire(contextId, MIL.M_INPUT_IMAGE, MIL.M_NULL, MIL.M_NULL), MIL.M_NUMBER_OF_BAND, MIL.M_NULL),
                                string.Format("{0},{1},{2},{3},{4}", MilMeasureCommon.GetFindROI(contextId).PositionX, MilMeasureCommon.GetFindROI(contextId).PositionY, MilMeasureCommon.GetFindROI(contextId).SizeX, MilMeasureCommon.GetFindROI(contextId).SizeY, MilMeasureCommon.GetFindROI(contextId).Angle.Degree),
                                string.Format("{0}_{1}",
                                    runParam.PatternIndex?.PatternId, runParam.PatternIndex?.PatternSubId)
                                )
                            );
                    }

                    // Contrast and strength are read only for an accepted line and stored on the
                    // result for the full text display.
                    double contrast = 0.0;
                    double strength = 0.0;
                    MIL.MmeasGetResult(contextId, MIL.M_CONTRAST + MIL.M_TYPE_DOUBLE, ref contrast);
                    MIL.MmeasGetResult(contextId, MIL.M_STRENGTH + MIL.M_TYPE_DOUBLE, ref strength);

                    // The stored angle is reduced modulo 180 as in the check. The line equation
                    // and the find ROI come from the same context.
                    LineFinderResult foundItem = new LineFinderResult(
    new ImagePoint(x, y),
    Angle.CreateWithDegree(angle % 180.0),
    GetLineEquation(contextId),
    MilMeasureCommon.GetFindROI(contextId),
    contrast,
    strength,
    contextId);
                    foundItem.AddFoundStatus(eFoundStatus.Found);
                    lineFinderResult.Add(foundItem);
                }
            }

            // Status follows the list: Found when a line survived the check, NotFound otherwise.
            // The find ROI and the tact time in milliseconds are attached either way.
            return new PatternResult()
            {
                PatternType = ePatternType.Line,
                Status = lineFinderResult.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = lineFinderResult,
                FindRoi = MilMeasureCommon.GetFindROI(contextId),
                TactTimeInMilliSec = tactTime.ConvertUnitSecToMilli()
            };


        }

        /// <summary>
        /// Reads the A, B and C coefficients of the found line's equation from the context's last
        /// result.
        /// </summary>
        private static LineEquation GetLineEquation(MIL_ID contextId)
        {
            double a = 0.0;
            double b = 0.0;
            double c = 0.0;
            MIL.MmeasGetResult(contextId, MIL.M_LINE_A + MIL.M_TYPE_DOUBLE, ref a);
            MIL.MmeasGetResult(contextId, MIL.M_LINE_B + MIL.M_TYPE_DOUBLE, ref b);
            MIL.MmeasGetResult(contextId, MIL.M_LINE_C + MIL.M_TYPE_DOUBLE, ref c);

            return new LineEquation(a, b, c);
        }

        /// <summary>
        /// Builds an empty NotFound result without touching any context. It sets only the status
        /// and an empty LineFinderResult list.
        /// </summary>
        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult()
            {
                Status = eFoundStatus.NotFound,
                Results = new List<LineFinderResult>()
            };
        }
        #endregion Find

        #region Draw
        /// <summary>
        /// Draws in layers: sub-region positions, the line, the text from patternResult, then the
        /// position marker, added to the display in that order.
        /// </summary>
        public static void Draw(MIL_ID contextId, PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MilMeasureCommon.DrawSubPositions(contextId, milCameraDisplay);
            DrawLine(contextId, milCameraDisplay);
            DrawText(patternResult, milCameraDisplay);
            MilMeasureCommon.DrawPosition(contextId, milCameraDisplay);
        }

        /// <summary>
        /// Same layers without text, for use without a PatternResult.
        /// </summary>
        public static void Draw(MIL_ID contextId, IMilCameraDisplay milCameraDisplay)
        {
            MilMeasureCommon.DrawSubPositions(contextId, milCameraDisplay);
            DrawLine(contextId, milCameraDisplay);
            MilMeasureCommon.DrawPosition(contextId, milCameraDisplay);
        }

        /// <summary>
        /// Draws only X, Y and angle for one result, without contrast, strength, tact time or ID.
        /// </summary>
        public static void DrawTextForMulti(LineFinderResult lineFinderResult, IMilCameraDisplay milCameraDisplay)
        {
            DrawText(lineFinderResult, milCameraDisplay);
        }


        /// <summary>
        /// Like the PatternResult overload, but prints the short X, Y and angle text of a single
        /// result.
        /// </summary>
        [Obsolete]
        public static void Draw(MIL_ID contextId, LineFinderResult lineFinderResult, IMilCameraDisplay milCameraDisplay)
        {
            MilMeasureCommon.DrawSubPositions(contextId, milCameraDisplay);
            DrawLine(contextId, milCameraDisplay);
            DrawText(lineFinderResult, milCameraDisplay);
            MilMeasureCommon.DrawPosition(contextId, milCameraDisplay);
        }

        /// <summary>
        /// Checks the context's valid result count itself instead of a PatternResult, so a line MIL
        /// found is drawn even when ExtractResults dropped it for its angle.
        /// </summary>
        private static void DrawLine(MIL_ID contextId, IMilCameraDisplay milCameraDisplay)
        {
            MIL_INT nbResults = 0;
            MIL.MmeasGetResult(contextId, MIL.M_RESULT_VALID + MIL.M_TYPE_MIL_INT, ref nbResults);
            if (nbResults > 0)
            {
                var imageSize = MilCommon.MilEnvironment.GetImageSize(milCameraDisplay.GetImage());
                LineEquation lineEquation = GetLineEquation(contextId);
                // Turns the unbounded A/B/C line into a drawable segment, using the display
                // image's size.
                Line<ImagePoint> minLengthLine = MilMeasureCommon.GetMinLengthLine(lineEquation, imageSize);
                milCameraDisplay.AddLine(GraphicColors.PatternFoundOK, minLengthLine, false);
            }
        }

        private static void DrawText(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            // FoundTmpp results get text too. Entries that are not LineFinderResult become null
            // after the cast and are skipped by the overload below.
            if (patternResult.Status == eFoundStatus.Found ||
                patternResult.Status == eFoundStatus.FoundTmpp)
            {
                foreach (BaseResult baseResult in patternResult.Results)
                {
                    LineFinderResult lineFinderResult = baseResult as LineFinderResult;
                    DrawText(patternResult, lineFinderResult, milCameraDisplay);
                }
            }
        }

        private static void DrawText(LineFinderResult lineFinderResult, IMilCameraDisplay milCameraDisplay)
        {
            if (lineFinderResult != null)
            {
                List<string> textList = new List<string>();
                textList.Add(string.Format("X : {0:0.00}", lineFinderResult.ImagePosition.X));
                textList.Add(string.Format("Y : {0:0.00}", lineFinderResult.ImagePosition.Y));
                textList.Add(string.Format("Angle : {0:0.00}", lineFinderResult.Angle.Degree));

                milCameraDisplay.AddTextList(GraphicColors.PatternFoundOK, new ImagePoint(lineFinderResult.ImagePosition.X, lineFinderResult.ImagePosition.Y), textList);
            }
        }

        /// <summary>
        /// Full text block anchored at the result position. The ID line shows the pattern ID and
        /// sub ID, and those parts stay blank when PatternIndex is null.
        /// </summary>
        private static void DrawText(PatternResult patternResult, LineFinderResult lineFinderResult, IMilCameraDisplay milCameraDisplay)
        {
            if (lineFinderResult != null)
            {
                List<string> textList = new List<string>();
                textList.Add(string.Format("X : {0:0.00}", lineFinderResult.ImagePosition.X));
                textList.Add(string.Format("Y : {0:0.00}", lineFinderResult.ImagePosition.Y));
                textList.Add(string.Format("Angle : {0:0.00}", lineFinderResult.Angle.Degree));
                textList.Add(string.Format("Contrast : {0:0.000}", lineFinderResult.Contrast));
                textList.Add(string.Format("Strength : {0:0.000}", lineFinderResult.Strength));
                textList.Add(string.Format("TactTime : {0:F3} ms", patternResult.TactTimeInMilliSec));
                textList.Add(string.Format("ID : {0}_{1}"
                    , patternResult.PatternIndex?.PatternId
                    , patternResult.PatternIndex?.PatternSubId
                    ));

                milCameraDisplay.AddTextList(GraphicColors.PatternFoundOK, new ImagePoint(lineFinderResult.ImagePosition.X, lineFinderResult.ImagePosition.Y), textList);
            }
        }
        #endregion

        /// <summary>
        /// Used in this class only by the over-time log in ExtractResults.
        /// </summary>
        private static Logger _Logger = new Logger(typeof(MilMeasureLine).Name);
    }
}
