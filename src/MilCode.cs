/*
 * Static layer over the MIL code-reading API as used by BarCodeReader. It allocates, restores,
 * saves and frees code contexts and their result buffers, translates between CodeRunParam and
 * context controls, and runs a read. Find times McodeRead and turns the first decoded code into a
 * PatternResult whose offset is measured from the searched image's center. Draw paints found
 * results onto a MIL camera display. The same AUTO_THRESHOLD_VALUE is written when automatic
 * thresholding is requested and compared against when settings are read back.
 */
using Aurora.Api;
using Aurora.Api.DataType;
using MilCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Windows;
using VisionCommon;
using static Matrox.MatroxImagingLibrary.MIL;

namespace MilPattern
{
    using Matrox.MatroxImagingLibrary;

    internal static class MilCode
    {
        /// <summary>
        /// Written as the global threshold for automatic thresholding; reading this exact value
        /// back is how GetRunParam recognises the automatic mode.
        /// </summary>
        private const double AUTO_THRESHOLD_VALUE = MIL.M_USE + MIL.M_DEFAULT;
        /// <summary>
        /// Inquire type that reads a display's owner system.
        /// </summary>
        private const long DISPLAY_OWNER_SYSTEM = MIL.M_OWNER_SYSTEM;

        private static Logger _logger = new Logger(typeof(MilCode).Name);

        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            MIL_ID milContext = MIL.M_NULL;
            // Allocates a context with default settings; SetRunParam later sets up the model.
            MIL.McodeAlloc(milSystem, MIL.M_DEFAULT, MIL.M_DEFAULT, ref milContext);

            return milContext;
        }

        public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
        {
            MIL_ID milContext = MIL.M_NULL;
            MIL.McodeRestore(filePath, milSystem, MIL.M_DEFAULT, ref milContext);

            return milContext;
        }

        public static int SaveContext(MIL_ID contextId, string filePath)
        {
            // Returns -1000000 without saving when there is no context or no path.
            if (contextId == MIL.M_NULL || filePath == null)
            {
                return -1000000;
            }
            MIL.McodeSave(filePath, contextId, MIL.M_DEFAULT);
            return 0;
        }

        public static void FreeContext(MIL_ID contextId)
        {
            // Skipping M_NULL lets callers free handles that were never allocated, as FreeContexts
            // does when nothing has been loaded yet.
            if (contextId != MIL.M_NULL)
            {
                MIL.McodeFree(contextId);
            }
        }

        public static MIL_ID CreateResultContext(MIL_ID contextId)
        {
            // The result buffer is allocated on the same system that owns the context.
            MIL_ID milSystem = GetSystemOfContext(contextId);
            MIL_ID resultContext = MIL.McodeAllocResult(milSystem, MIL.M_DEFAULT, MIL.M_NULL);
            return resultContext;
        }

        private static MIL_ID GetSystemOfContext(MIL_ID contextId)
        {
            MIL_ID milSystem = (MIL_ID)MIL.McodeInquire(contextId, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
            return milSystem;
        }

        public static CodeRunParam GetRunParam(MIL_ID contextId)
        {
            CodeRunParam param = new CodeRunParam();
            // Without a model the context is not inquired, and CodeRunParam's defaults are
            // returned.
            if (HasModel(contextId))
            {
                double codeType = (double)MIL.McodeInquire(contextId, MIL.M_DATA_FORMAT, MIL.M_NULL);
                // An M_DEFAULT answer leaves the code type at its CodeRunParam default.
                if (codeType != MIL.M_DEFAULT)
                {
                    param.CodeType = (eMilCodeType)(int)codeType;
                }

                double thresMode = (double)MIL.McodeInquire(contextId, MIL.M_SEGMENTATION_MODE, MIL.M_NULL);
                if (thresMode != MIL.M_DEFAULT)
                {
                    param.ThresholdMode = (eMilThresholdMode)(int)thresMode;
                }

                double thresValue = (double)MIL.McodeInquire(contextId, MIL.M_GLOBAL_THRESHOLD, MIL.M_NULL);
                // Automatic mode is recognised only by an exact match with AUTO_THRESHOLD_VALUE.
                param.AutoThreshold = (thresValue == AUTO_THRESHOLD_VALUE);
                param.Threshold = (int)thresValue; // If AutoThreshold is true, setting this value is also not a problem.

                // The speed inquiry is cast through long before being converted to an int for the
                // enum.
                param.Speed = (eMilSpeed)Convert.ToInt32((long)MIL.McodeInquire(contextId, MIL.M_SPEED, MIL.M_NULL));
            }
            return param;
        }

        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            if (runParam is CodeRunParam param)
            {
                // Sets up a model of the chosen code type with default settings, and the remaining
                // controls are then applied to the context.
                MIL.McodeModel(contextId, MIL.M_DEFAULT_SETUP, (long)param.CodeType, MIL.M_NULL, MIL.M_DEFAULT, MIL.M_NULL);
                MIL.McodeControl(contextId, MIL.M_NUMBER, MIL.M_DEFAULT);

                MIL.McodeControl(contextId, MIL.M_SEGMENTATION_MODE, (double)param.ThresholdMode);
                MIL.McodeControl(contextId, MIL.M_SPEED, (double)param.Speed);
                if (param.AutoThreshold)
                {
                    // Writes the same value that GetRunParam compares with AUTO_THRESHOLD_VALUE,
                    // so the automatic mode survives a write and read-back.
                    MIL.McodeControl(contextId, MIL.M_GLOBAL_THRESHOLD, MIL.M_USE + MIL.M_DEFAULT);
                }
                else
                {
                    MIL.McodeControl(contextId, MIL.M_GLOBAL_THRESHOLD, param.Threshold);
                }

                return 0;
            }
            // Any other parameter type leaves the context untouched and returns -1000000.
            return -1000000;
        }

        public static bool HasModel(MIL_ID contextId)
        {
            return MIL.McodeInquire(contextId, MIL.M_MODEL_PRESENT, MIL.M_NULL) > 0;
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image)
        {
            // The timer is reset just before the read so that only McodeRead is measured. The
            // elapsed seconds are read right after and converted to milliseconds.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET_AUTO, MIL.M_NULL);

            MIL.McodeRead(contextId, image, resultContextId);

            double processTime = 0;
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ_AUTO, ref processTime);

            // The center passed here belongs to the searched image, so for a cropped image the
            // offsets are relative to the crop.
            var ret = ExtractResults(resultContextId, MilEnvironment.GetImageCenter(image));
            ret.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(processTime);
            return ret;
        }

        private static PatternResult ExtractResults(MIL_ID contextResult, ImagePoint imageCenter)
        {
            List<CodeResult> codeResults = new List<CodeResult>();
            MIL_INT status = 0;
            MIL.McodeGetResult(contextResult, MIL.M_GENERAL, MIL.M_GENERAL, MIL.M_STATUS + MIL.M_TYPE_MIL_INT, ref status);
            // Extraction happens only on a zero status, and only result index 0 is read, so at
            // most one code is returned. Any other status gives an empty list and NotFound.
            if (status == 0)
            {
                // The buffer is sized to the decoded text, terminating null included.
                MIL_INT strLength = 0;
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_STRING_SIZE + MIL.M_TYPE_MIL_INT, ref strLength);
                StringBuilder strBuilder = new StringBuilder((int)strLength);
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_STRING, strBuilder);

                double x = 0.0;
                double y = 0.0;
                double h = 0.0;
                double a = 0.0;
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_POSITION_X, ref x);
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_POSITION_Y, ref y);
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_OBJECT_SIZE_X, ref h);
                MIL.McodeGetResult(contextResult, 0, MIL.M_GENERAL, MIL.M_ANGLE, ref a);

                // The angle in degrees is wrapped by Angle.NormalizeAngle before being stored with
                // the position, offset and decoded text.
                codeResults.Add(new CodeResult(new ImagePoint(x, y), (new ImagePoint(x, y) - imageCenter) as ImagePoint, Angle.NormalizeAngle(Angle.CreateWithDegree(a)), strBuilder.ToString()));
            }

            return new PatternResult
            {
                Status = codeResults.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = codeResults
            };
        }

        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult
            {
                Status = eFoundStatus.NotFound,
                Results = new List<CodeResult>(),
            };
        }

        public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MIL_ID hsystem = MIL.M_NULL;
            MIL.MdispInquire(milCameraDisplay.GetMilDisplayId(), DISPLAY_OWNER_SYSTEM, ref hsystem);

            if (patternResult.Status == eFoundStatus.Found)
            {
                var results = patternResult.Results as List<CodeResult>;
                List<Cross> crosses = new List<Cross>();
                foreach (var result in results)
                {
                    // MIL Color
                    MIL_INT milColor = GraphicColors.PatternFoundOK;

                    // Each result gets a 50-unit cross at its position, which is registered for
                    // pattern tracking and drawn in the found color.
                    Cross cross = new Cross(result.ImagePosition.Clone() as ImagePoint, 50);
                    crosses.Add(cross);

                    milCameraDisplay.SetPatternTracking(cross);

                    milCameraDisplay.AddCross(cross, milColor);

                    List<string> texts = new List<string>();
                    texts.Add($"X : {result.ImagePosition.X:0.00}");
                    texts.Add($"Y : {result.ImagePosition.Y:0.00}");
                    texts.Add($"Angle : {result.Angle.Degree:0.00}");
                    texts.Add($"Code : {result.Code}");
                    // Labels the result position with X, Y, angle and the code text, showing the
                    // numbers to two decimals.
                    milCameraDisplay.AddTextList(GraphicColors.PatternFoundOK, new ImagePoint(result.ImagePosition.X, result.ImagePosition.Y), texts);
                }

                // All crosses are handed over together after the loop; nothing is drawn when the
                // status is not Found.
                milCameraDisplay.DrawPatternTrackings(crosses);
            }
        }
    }
}
