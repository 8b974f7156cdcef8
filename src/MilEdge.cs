/*
 * Provides static helpers for the MIL edge finder. They allocate, restore, save and free a contour
 * edge context and move its smoothness and threshold settings to and from an EdgeFinderRunParam.
 * Find runs an edge calculation into a result buffer from CreateResultContext, which is allocated
 * on the MIL system that owns the edge context, and wraps the outcome in a PatternResult. Draw
 * marks found edges as crosses on a camera display. Operations that cannot apply return -1000000,
 * and success returns 0.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

using VisionCommonUI;

using Aurora.Api.DataType;

namespace MilPattern
{
    static class MilEdge
    {
        private static Aurora.Api.Logger _Logger = new Aurora.Api.Logger(typeof(MilEdge).Name);

        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            MIL_ID edgeContext = MIL.M_NULL;
            // M_CONTOUR selects contour extraction. The caller owns the returned handle and
            // releases it with FreeContext.
            MIL.MedgeAlloc(milSystem, MIL.M_CONTOUR, MIL.M_DEFAULT, ref edgeContext);
            return edgeContext;
        }

        public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
        {
            MIL_ID edgeContext = MIL.M_NULL;
            MIL.MedgeRestore(filePath, milSystem, MIL.M_DEFAULT, ref edgeContext);
            return edgeContext;
        }

        public static int SaveContext(MIL_ID contextId, string filePath)
        {
            if (contextId != MIL.M_NULL && filePath != null)
            {
                MIL.MedgeSave(filePath, contextId, MIL.M_DEFAULT);
                return 0;
            }
            // Returned when the context is M_NULL or the path is null; nothing is written in that
            // case.
            return -1000000;
        }

        public static void FreeContext(MIL_ID contextId)
        {
            if (contextId != MIL.M_NULL)
            {
                MIL.MedgeFree(contextId);
            }
        }

        public static MIL_ID CreateResultContext(MIL_ID contextId)
        {
            MIL_ID systemId = GetSystemOfContext(contextId);
            // The result buffer is allocated on the system obtained by querying the context's
            // owner, so it sits on the same system as the context it will be used with.
            return MIL.MedgeAllocResult(systemId, MIL.M_DEFAULT, MIL.M_NULL);
        }

        private static MIL_ID GetSystemOfContext(MIL_ID contextId)
        {
            return (MIL_ID)MIL.MedgeInquire(contextId, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
        }

        public static EdgeFinderRunParam GetRunParam(MIL_ID contextId)
        {
            EdgeFinderRunParam runParam = new EdgeFinderRunParam();

            double filterSmoothness = 0;
            MIL.MedgeInquire(contextId, MIL.M_SMOOTHNESS, ref filterSmoothness);
            // A setting still at M_DEFAULT keeps the class default (50 for smoothness, 0 and 100
            // for the thresholds) instead of storing the M_DEFAULT marker.
            if (filterSmoothness != MIL.M_DEFAULT)
            {
                runParam.FilterSmoothness = filterSmoothness;
            }

            double thresHoldLow = 0;
            MIL.MedgeInquire(contextId, MIL.M_THRESHOLD_LOW_VALUE, ref thresHoldLow);
            if (thresHoldLow != MIL.M_DEFAULT)
            {
                runParam.ThresholdLow = (int)thresHoldLow;
            }
            
            double thresHoldHigh = 0;
            MIL.MedgeInquire(contextId, MIL.M_THRESHOLD_HIGH_VALUE, ref thresHoldHigh);
            if (thresHoldHigh != MIL.M_DEFAULT)
            {
                runParam.ThresholdHigh = (int)thresHoldHigh;
            }

            // The mode is read back as a number and cast straight to eMilEdgeThresholdMode,
            // without the M_DEFAULT check used for the values above.
            runParam.ThresholdMode = (eMilEdgeThresholdMode)Convert.ToInt32((long)MIL.MedgeInquire(contextId, MIL.M_THRESHOLD_MODE, MIL.M_NULL));
            
            return runParam;
        }

        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            // Any other IRunParam type leaves the context unchanged and returns -1000000.
            if (runParam is EdgeFinderRunParam)
            {
                EdgeFinderRunParam edgeRunParam = runParam as EdgeFinderRunParam;

                MIL.MedgeControl(contextId, MIL.M_SMOOTHNESS, edgeRunParam.FilterSmoothness);
                MIL.MedgeControl(contextId, MIL.M_THRESHOLD_MODE, (int)edgeRunParam.ThresholdMode);
                MIL.MedgeControl(contextId, MIL.M_THRESHOLD_LOW_VALUE, edgeRunParam.ThresholdLow);
                MIL.MedgeControl(contextId, MIL.M_THRESHOLD_HIGH_VALUE, edgeRunParam.ThresholdHigh);
                return 0;
            }
            return -1000000;
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, IRunParam runParam)
        {
            // The return code is ignored, so a parameter object of another type runs with the
            // settings the context already has.
            SetRunParam(contextId, runParam);
            return Find(contextId, resultContextId, image);
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image)
        {
            //Start timer
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET, MIL.M_NULL);

            // Edge search
            MIL.MedgeCalculate(contextId, image, MIL.M_NULL, MIL.M_NULL, MIL.M_NULL, resultContextId, MIL.M_DEFAULT);

            // Stop timer
            double tactTimeInSec = 0;
            // The elapsed time since the reset covers only MedgeCalculate, so result extraction is
            // not included in the stored tact time.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ, ref tactTimeInSec);

            // Get results
            PatternResult patternResult = ExtractResults(resultContextId);
            patternResult.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(tactTimeInSec);

            return patternResult;
        }

        private static PatternResult ExtractResults(MIL_ID contextResult)
        {
            List<EdgeFinderResult> results = new List<EdgeFinderResult>();
            MIL_INT numResults = 0;
            // Only the edge count is read from the result buffer; no coordinates are taken from
            // it.
            MIL.MedgeGetResult(contextResult, MIL.M_DEFAULT, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref numResults);
            
            // Any positive count yields one entry at (0,0) with a default Angle, so Status is OK
            // exactly when at least one edge was found. For example, 7 edges still give one entry.
            if (0 < numResults)
            {
                results.Add(new EdgeFinderResult(new ImagePoint(0,0), new Angle()));
            }

            return new PatternResult()
            {
                Status = (0 < results.Count) ? eFoundStatus.OK : eFoundStatus.NOT_FOUND,
                Results = results
            };
        }

        public static PatternResult GetNotFoundPatternResult()
        {
            // Results is an empty list rather than null.
            return new PatternResult()
            {
                Status = eFoundStatus.NOT_FOUND,
                Results = new List<EdgeFinderResult>()
            };
        }

        public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MIL_ID milSystemId = 0;
            MIL.MdispInquire(milCameraDisplay.GetMilDisplayId(), MIL.M_OWNER_SYSTEM, ref milSystemId);
            // Only OK results are drawn; any other status leaves the display untouched.
            if (patternResult.Status == eFoundStatus.OK)
            {
                // Results must be a List<EdgeFinderResult>; with any other type the cast gives
                // null here.
                List<EdgeFinderResult> edges = patternResult.Results as List<EdgeFinderResult>;

                List<Cross> foundPatternTrackings = new List<Cross>();

                foreach (EdgeFinderResult edge in edges)
                {
                    MIL_INT milColor = GraphicColors.PatternFoundOK;

                    var edgeCross = new Cross(edge.ImagePosition.Clone() as ImagePoint);
                    foundPatternTrackings.Add(edgeCross);
                    // Each cross is registered as a pattern tracking and added in the found-OK
                    // colour, and the whole list is drawn in one call after the loop.
                    milCameraDisplay.SetPatternTracking(edgeCross);
                    milCameraDisplay.AddCross(edgeCross, milColor);

                }

                milCameraDisplay.DrawPatternTrackings(foundPatternTrackings);
            }
        }

    }
}
