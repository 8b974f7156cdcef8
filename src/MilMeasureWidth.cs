/*
 * Holds the settings for a two-edge caliper measurement and wraps a MIL M_CALIPER context that
 * measures the width between a first and a second edge. SetRunParam copies a CaliperRunParam into
 * the context and MilMeasureCommon.Find runs it. ExtractResults then reads both edge points, both
 * edge line equations and the pixel width into a single CaliperResult. Draw renders that result's
 * two edge lines, its width text and an arrow between the edge points. As in the line wrapper, all
 * measurement state lives in the MIL context handed to each call.
 */
using System;
using System.Collections.Generic;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using MilCommon;
using Aurora;
using Aurora.Api;

namespace MilPattern
{
    /// <summary>
    /// Caliper settings with defaults: any polarity for the first edge, opposite for the second, 8
    /// sub-regions, a minimum edge value of 2.0 and a 5 degree tolerance. FindROI starts out null.
    /// </summary>
    public class CaliperRunParam : IRunParam, ICloneable
    {
        public ePolarity PolarityFirst { get; set; } = ePolarity.Any;
        public ePolarity PolaritySecond { get; set; } = ePolarity.Opposite;

        public int SubRegionNumber { get; set; } = 8;
        public double MinEdgeValue { get; set; } = 2.0;
        public Angle AngleTolerance { get; set; } = Angle.CreateWithDegree(5.0);
        public ROI FindROI { get; set; }

        /// <summary>
        /// Copies the sub-region count and both polarities, and clones FindROI through the ROI's
        /// own Clone method.
        /// </summary>
        public object Clone()
        {
            CaliperRunParam newParam = new CaliperRunParam();
            newParam.SubRegionNumber = SubRegionNumber;
            newParam.PolarityFirst = PolarityFirst;
            newParam.PolaritySecond = PolaritySecond;
            newParam.FindROI = FindROI.Clone() as ROI;

            return newParam;
        }
    }


    class MilMeasureWidth
    {

        #region CreateContext
        /// <summary>
        /// Creates a MIL.M_CALIPER measurement context, the contextId that the rest of this class
        /// takes.
        /// </summary>
        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            return MilMeasureCommon.CreateContext(milSystem, MIL.M_CALIPER);
        }
        #endregion

        #region GetRunParam SetRunParam
        /// <summary>
        /// Reads the polarities, sub-region count and find ROI back from the context. The minimum
        /// edge value and the angle tolerance are not read and keep the class defaults.
        /// </summary>
        public static IRunParam GetRunParam(MIL_ID contextId)
        {
            CaliperRunParam runParam = new CaliperRunParam();
            int polarityFirst = 0;
            int polaritySecond = 0;
            // One inquiry returns both polarities, the first edge's into the first variable and
            // the second edge's into the second.
            MIL.MmeasInquire(contextId, MIL.M_POLARITY, ref polarityFirst, ref polaritySecond);

            runParam.PolarityFirst = (ePolarity)polarityFirst;
            runParam.PolaritySecond = (ePolarity)polaritySecond;
            // A second polarity of Opposite is reported as Any.
            runParam.PolaritySecond = runParam.PolaritySecond == ePolarity.Opposite ? ePolarity.Any : runParam.PolaritySecond;

            runParam.SubRegionNumber = (int)MIL.MmeasInquire(contextId, MIL.M_SUB_REGIONS_NB, MIL.M_NULL, MIL.M_NULL);
            runParam.FindROI = MilMeasureCommon.GetFindROI(contextId);

            return runParam;
        }

        /// <summary>
        /// Writes a CaliperRunParam into the context and returns 0. Any other IRunParam type
        /// changes nothing and returns -1000000.
        /// </summary>
        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            if (runParam is CaliperRunParam)
            {
                CaliperRunParam caliperRunParam = runParam as CaliperRunParam;

                MIL.MmeasSetMarker(contextId, MIL.M_SUB_REGIONS_NB, caliperRunParam.SubRegionNumber, MIL.M_NULL);
                // Both edge polarities are set in one call, cast to double for its two value
                // arguments.
                MIL.MmeasSetMarker(contextId, MIL.M_POLARITY, (double)caliperRunParam.PolarityFirst, (double)caliperRunParam.PolaritySecond);
                MIL.MmeasSetMarker(contextId, MIL.M_MIN_EDGE_VALUE, caliperRunParam.MinEdgeValue, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_TOLERANCE_ANGLE, caliperRunParam.AngleTolerance.Degree, MIL.M_NULL);

                MilMeasureCommon.SetFindROI(contextId, caliperRunParam.FindROI);

                // Fixed settings written on every call, as in the line wrapper, so results come
                // out in pixel coordinates.
                MIL.MmeasSetMarker(contextId, MIL.M_RESULT_VALID_MODE, MIL.M_SET, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_RESULT_OUTPUT_UNITS, MIL.M_PIXEL_COORDINATE_SYSTEM, MIL.M_NULL);
                MIL.MmeasSetMarker(contextId, MIL.M_MEASUREMENT_MODE, MIL.M_ORIENTED_LINE + MIL.M_PAIR_LEFT_EDGE, MIL.M_NULL);

                // A fixed score is applied on each call, regardless of the run parameters.
                double min = 0;
                double low = 0 << 28;
                double high = 0x10000001;
                double max = 0x10000001;
                double scoreOffset = 0x10000000;

                MIL.MmeasSetScore(contextId, 0x10800000, min, low, high, max, scoreOffset, MIL.M_SET, MIL.M_SET);

                return 0;
            }

            return -1000000;
        }
        #endregion

        #region Find
        /// <summary>
        /// Applies runParam to the context, then searches. If the parameter object is of another
        /// type, the earlier settings stay in effect.
        /// </summary>
        public static PatternResult Find(MIL_ID contextId, MIL_ID image, IRunParam runParam)
        {
            SetRunParam(contextId, runParam);
            return Find(contextId, image);
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID image, ROI findRoi)
        {
            return MilMeasureCommon.Find(contextId, image, ExtractResults, findRoi);
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID image)
        {
            return MilMeasureCommon.Find(contextId, image, ExtractResults);
        }

        /// <summary>
        /// Result callback for MilMeasureCommon.Find. With a valid result it reads the first and
        /// second edge points, the width in pixels and both edge line equations into one
        /// CaliperResult; with none it returns NotFound with an empty list.
        /// </summary>
        private static PatternResult ExtractResults(MIL_ID contextId, double tactTime)
        {
            List<CaliperResult> caliperResults = new List<CaliperResult>();

            MIL_INT nbResults = 0;
            MIL.MmeasGetResult(contextId, MIL.M_RESULT_VALID + MIL.M_TYPE_MIL_INT, ref nbResults);
            if (0 < nbResults)
            {
                double xFirst = 0.0;
                double yFirst = 0.0;
                MIL.MmeasGetResult(contextId, MIL.M_EDGE_FIRST_X + MIL.M_RESULT_VALUE_ARRAY + MIL.M_TYPE_DOUBLE, ref xFirst, ref yFirst);
                ImagePoint firstPoint = new ImagePoint(xFirst, yFirst);

                double xSecond = 0.0;
                double ySecond = 0.0;
                MIL.MmeasGetResult(contextId, MIL.M_EDGE_SECOND_X + MIL.M_RESULT_VALUE_ARRAY + MIL.M_TYPE_DOUBLE, ref xSecond, ref ySecond);
                ImagePoint secondPoint = new ImagePoint(xSecond, ySecond);

                double widthPx = 0;
                MIL.MmeasGetResult(contextId, MIL.M_WIDTH + MIL.M_TYPE_DOUBLE, ref widthPx);

                // Only the edge data and the pixel width come from MIL. The extra point and the
                // two PatternResults are empty objects.
                caliperResults.Add(new CaliperResult(firstPoint, secondPoint, new ImagePoint(), GetLineEquation(contextId, MIL.M_EDGE_FIRST), GetLineEquation(contextId, MIL.M_EDGE_SECOND), new PatternResult(), new PatternResult(), widthPx));
            }

            return new PatternResult()
            {
                Status = caliperResults.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = caliperResults,
                TactTimeInMilliSec = tactTime.ConvertUnitSecToMilli()
            };
        }

        /// <summary>
        /// lineIndex, M_EDGE_FIRST or M_EDGE_SECOND, is added to each result type to pick which
        /// edge's A, B and C are read.
        /// </summary>
        private static LineEquation GetLineEquation(MIL_ID contextId, MIL_INT lineIndex)
        {
            double a = 0.0;
            double b = 0.0;
            double c = 0.0;
            MIL.MmeasGetResult(contextId, MIL.M_LINE_A + MIL.M_TYPE_DOUBLE + lineIndex, ref a);
            MIL.MmeasGetResult(contextId, MIL.M_LINE_B + MIL.M_TYPE_DOUBLE + lineIndex, ref b);
            MIL.MmeasGetResult(contextId, MIL.M_LINE_C + MIL.M_TYPE_DOUBLE + lineIndex, ref c);

            return new LineEquation(a, b, c);
        }

        /// <summary>
        /// Builds an empty NotFound result with an empty CaliperResult list, without touching any
        /// context.
        /// </summary>
        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult()
            {
                Status = eFoundStatus.NotFound,
                Results = new List<CaliperResult>()
            };
        }
        #endregion

        #region Draw
        /// <summary>
        /// Draws sub-region positions, both edge lines, the width text, then the width arrow.
        /// Unlike the line wrapper, it draws lines from patternResult and adds no position marker.
        /// </summary>
        public static void Draw(MIL_ID contextId, PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MilMeasureCommon.DrawSubPositions(contextId, milCameraDisplay);
            DrawLines(patternResult, milCameraDisplay);
            DrawText(patternResult, milCameraDisplay);
            DrawWidth(patternResult, milCameraDisplay);
        }

        /// <summary>
        /// Collects two segments per result, one for the first edge and one for the second, each
        /// sized by the image, and adds them to the display in one call.
        /// </summary>
        private static void DrawLines(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            var imageSize = MilCommon.MilEnvironment.GetImageSize(milCameraDisplay.GetImage());

            List<Line<ImagePoint>> minLengthLines = new List<Line<ImagePoint>>();
            foreach (BaseResult baseResult in patternResult.Results)
            {
                CaliperResult caliperResult = baseResult as CaliperResult;

                minLengthLines.Add(MilMeasureCommon.GetMinLengthLine(caliperResult.LineEquationFirst, imageSize));
                minLengthLines.Add(MilMeasureCommon.GetMinLengthLine(caliperResult.LineEquationSecond, imageSize));
            }

            milCameraDisplay.AddLines(GraphicColors.PatternFoundOK, minLengthLines);
        }

        /// <summary>
        /// Text is drawn only for Found status.
        /// </summary>
        private static void DrawText(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            if (patternResult.Status == eFoundStatus.Found)
            {
                foreach (BaseResult baseResult in patternResult.Results)
                {
                    CaliperResult caliperResult = baseResult as CaliperResult;
                    DrawText(caliperResult, milCameraDisplay);
                }
            }
        }



        private static void DrawText(CaliperResult caliperResult, IMilCameraDisplay milCameraDisplay)
        {
            if (caliperResult != null)
            {
                List<string> textList = new List<string>();
                // The empty first entry leaves a blank line before the two width lines.
                textList.Add(string.Empty);
                textList.Add(string.Format("Width : {0:0.00} px", caliperResult.WidthPx));
                textList.Add(string.Format("Width : {0:0.00} mm", caliperResult.WidthMm));

                milCameraDisplay.AddTextList(GraphicColors.PatternFoundOK, new ImagePoint(caliperResult.ImagePosition.X, caliperResult.ImagePosition.Y), textList);
            }
        }

        /// <summary>
        /// For each result, adds one vector from ImagePosition to ImagePositionSecond, passing true
        /// as the flag to AddVectors.
        /// </summary>
        private static void DrawWidth(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            foreach (BaseResult baseResult in patternResult.Results)
            {
                CaliperResult caliperResult = baseResult as CaliperResult;

                List<Line<ImagePoint>> lines = new List<Line<ImagePoint>>()
                {
                    new Line<ImagePoint>(caliperResult.ImagePosition,caliperResult.ImagePositionSecond)
                };

                milCameraDisplay.AddVectors(GraphicColors.PatternFoundOK, lines, true);
            }
        }
        #endregion

        private static Logger _Logger = new Logger(typeof(MilMeasureWidth).Name);

    }
}
