/*
 * Wraps the MIL pattern-matching (Mpat) calls that create, restore, save and free a search
 * context, train a model from an image region, read and write search parameters and the search
 * region, run a search, and turn its results into PatternResult objects for drawing. Most getters
 * and setters first check HasModel, so on a context without models they return default objects or
 * leave the context unchanged. Training deletes existing models, defines a new model from a
 * grayscale image, sets its reference point relative to the training rectangle, and preprocesses
 * the context. SetRunParam also clears the search region and preprocesses again, so any search
 * region must be set after it. Find converts color input to gray, optionally crops to a region,
 * and shifts result positions back into full-image coordinates. Integer returns are 0 on success
 * and negative codes otherwise.
 */
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using System.Collections.Generic;
using System;
using VisionCommon;
using Aurora.Api.DataType;
using MilCommon;
using static Matrox.MatroxImagingLibrary.MIL;

namespace MilPattern
{
    /// <summary>
    /// Stateless helpers apart from the logger. Buffers returned by GetGrayModelImage,
    /// GetColorModelImage and GetMaskImage are newly allocated on each call and are not freed by
    /// this class.
    /// </summary>
    internal static class MilPatternMatching
    {
        /// <summary>
        /// Used only by FindWithCropImage to record the message of a failed cropped search.
        /// </summary>
        private static Logger _Logger = new Logger(typeof(MilPatternMatching).Name);

        /// <summary>
        /// Raw inquire types passed to MpatInquire. The offset and size pairs together give the
        /// training rectangle in GetTrainROI, and the size pair also sets the dimensions of the
        /// model and mask buffers.
        /// </summary>
        private const long ModelOffsetX = 15;
        private const long ModelOffsetY = 16;
        private const long ModelSizeX = 2;
        private const long ModelSizeY = 3;
        private const long ModelOriginX = 6;
        private const long ModelOriginY = 7;
        /// <summary>
        /// MIL inquire/control/draw codes; those given as raw numbers have no named constant, and
        /// their values must match what the MIL release in use expects.
        /// </summary>
        private const long RegularModelType = 2209;
        /// <summary>
        /// Attribute for the model and mask buffers allocated in GetModelImageFromContext and
        /// GetGrayMaskImage.
        /// </summary>
        private const long ModelImageAttribute = M_IMAGE + M_PROC;
        private const long DrawDontCare = M_DRAW_DONT_CARE;
        private const long RectCenterAndDimension = M_CENTER_AND_DIMENSION;
        /// <summary>
        /// Region operation used only by TrainWholeImageWithGraphicTrainROI when it turns the
        /// graphic list into a buffer region.
        /// </summary>
        private const long RegionFromGraphicList = 525703;
        /// <summary>
        /// Packed color that ConvertMaskGrayToColorImage splits with M_RGB888_R, M_RGB888_G and
        /// M_RGB888_B.
        /// </summary>
        private const long MaskColor = 1082130560;

        /// <summary>
        /// Allocates a normalized-correlation context with no models. Find returns a not-found
        /// result until one of the Train overloads has defined a model.
        /// </summary>
        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            MIL_ID contextId = MIL.M_NULL;
            MIL.MpatAlloc(milSystem, MIL.M_NORMALIZED, MIL.M_DEFAULT, ref contextId);
            return contextId;
        }

        /// <summary>
        /// A restored context holding a model is preprocessed here, so it can be searched without a
        /// further call. A restored context without models is returned unpreprocessed.
        /// </summary>
        public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
        {
            MIL_ID contextId = MIL.M_NULL;
            MIL.MpatRestore(filePath, milSystem, MIL.M_DEFAULT, ref contextId);
            if (HasModel(contextId))
            {
                MIL.MpatPreprocess(contextId, MIL.M_DEFAULT, MIL.M_NULL);
            }
            return contextId;
        }

        /// <summary>
        /// Returns 0 after saving, or -1000000 when the context id or the path is null. An empty
        /// path is not checked and is passed on to MpatSave.
        /// </summary>
        public static int SaveContext(MIL_ID contextId, string filePath)
        {
            if (contextId != MIL.M_NULL && filePath != null)
            {
                MIL.MpatSave(filePath, contextId, MIL.M_DEFAULT);
                return 0;
            }

            return -1000000;
        }

        /// <summary>
        /// A null id is ignored. Result contexts from CreateResultContext are separate objects and
        /// are not freed by this call.
        /// </summary>
        public static void FreeContext(MIL_ID contextId)
        {
            if (contextId != MIL.M_NULL)
            {
                MIL.MpatFree(contextId);
            }
        }

        /// <summary>
        /// The result buffer is allocated on the system that owns the search context, so the two
        /// can be passed together to Find.
        /// </summary>
        public static MIL_ID CreateResultContext(MIL_ID contextId)
        {
            MIL_ID systemId = GetSystemOfContext(contextId);
            return MIL.MpatAllocResult(systemId, MIL.M_DEFAULT, MIL.M_NULL);
        }

        public static MIL_ID GetSystemOfContext(MIL_ID contextId)
        {
            // The owner system id comes back as the numeric return value of MpatInquire and is
            // cast to MIL_ID.
            return (MIL_ID)MIL.MpatInquire(contextId, MIL.M_CONTEXT, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
        }

        /// <summary>
        /// A null id gives false without querying MIL. Only an inquired value of exactly 1 counts
        /// as preprocessed.
        /// </summary>
        public static bool IsPreprocessed(MIL_ID contextId)
        {
            if (contextId == MIL.M_NULL)
            {
                return false;
            }
            return 1 == MIL.MpatInquire(contextId, MIL.M_CONTEXT, MIL.M_PREPROCESSED, MIL.M_NULL);
        }

        public static void DeleteAllModels(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                // M_ALL removes every model in one call. The call is skipped on an empty context.
                MIL.MpatDefine(contextId, MIL.M_DELETE, MIL.M_NULL, MIL.M_ALL, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_DEFAULT);
            }
        }

        public static bool HasModel(MIL_ID contextId)
        {

            // True when the context holds at least one model. Unlike IsPreprocessed, it does not
            // check for a null id first.
            return MIL.MpatInquire(contextId, M_CONTEXT, M_NUMBER_MODELS, M_NULL) > 0;
        }

        /// <summary>
        /// Converts the first model's search offset and size into a center-based ROI. For example,
        /// offset (100, 50) and size (200, 80) give center (200, 90), width 200 and height 80. An
        /// empty ROI comes back when there is no model, or when either size reads M_ALL, which is
        /// the no-region case.
        /// </summary>
        public static ROI GetFindRoiFromMpat(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                double xpos = 0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_SEARCH_OFFSET_X, ref xpos);
                double ypos = 0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_SEARCH_OFFSET_Y, ref ypos);
                double xlen = 0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_SEARCH_SIZE_X, ref xlen);
                double ylen = 0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_SEARCH_SIZE_Y, ref ylen);
                if (xlen != M_ALL && ylen != M_ALL)
                {
                    var center_x = xpos + xlen * 0.5;
                    var center_y = ypos + ylen * 0.5;
                    return new ROI(new ImagePoint(center_x, center_y), xlen, ylen);
                }
            }
            return new ROI();
        }

        /// <summary>
        /// Writes the ROI's left, top, width and height to all models. A zero or negative width or
        /// height clears the region instead. Always returns 0, even on an empty context where
        /// nothing is written.
        /// </summary>
        public static int SetFindRoiToMpat(MIL_ID contextId, ROI findRoi)
        {
            if (findRoi.Width > 0 && findRoi.Height > 0)
            {
                if (HasModel(contextId))
                {
                    MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_OFFSET_X, findRoi.Left);
                    MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_OFFSET_Y, findRoi.Top);
                    MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_SIZE_X, findRoi.Width);
                    MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_SIZE_Y, findRoi.Height);
                }
            }
            else
            {
                ClearFindRoi(contextId);
            }

            return 0;
        }

        public static int ClearFindRoi(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                // Resetting all four controls to M_DEFAULT on all models removes any search
                // region. Always returns 0.
                MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_OFFSET_X, MIL.M_DEFAULT);
                MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_OFFSET_Y, MIL.M_DEFAULT);
                MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_SIZE_X, MIL.M_DEFAULT);
                MIL.MpatControl(contextId, MIL.M_ALL, MIL.M_SEARCH_SIZE_Y, MIL.M_DEFAULT);
            }
            return 0;
        }

        /// <summary>
        /// Starts from PatternMatchingRunParam defaults and overwrites them from the first model
        /// (index M_DEFAULT). Acceptance, certainty and angle tolerance keep their defaults when
        /// the inquired value equals M_DEFAULT.
        /// </summary>
        public static PatternMatchingRunParam GetRunParam(MIL_ID contextId)
        {
            var ret = new PatternMatchingRunParam();

            if (HasModel(contextId))
            {
                double acceptance = 0.0;
                MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_ACCEPTANCE, ref acceptance);
                if (acceptance != MIL.M_DEFAULT)
                {
                    ret.Acceptance = acceptance;
                }
                double certainty = 0.0;
                MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_CERTAINTY, ref certainty);
                if (certainty != MIL.M_DEFAULT)
                {
                    ret.Certainty = certainty;
                }
                double angleTol = 0.0;
                // Only the positive delta is read. SetRunParam writes the same value to both
                // deltas, so it stands for the symmetric tolerance.
                MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_SEARCH_ANGLE_DELTA_POS, ref angleTol);
                if (angleTol != MIL.M_DEFAULT)
                {
                    ret.AngleTolerance = Angle.CreateWithDegree(angleTol);
                }
                // Accuracy, speed and occurrence count are cast straight from the inquired
                // numbers, with no range check.
                ret.Accuracy = (eMilAccuracy)Convert.ToInt32(MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_ACCURACY, MIL.M_NULL));
                ret.Speed = (eMilPatSpeed)Convert.ToInt32(MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_SPEED, MIL.M_NULL));

                ret.FindNumber = Convert.ToInt32(MIL.MpatInquire(contextId, MIL.M_DEFAULT, MIL.M_NUMBER, MIL.M_NULL));
            }
            return ret;
        }

        /// <summary>
        /// Returns -1000000 when runParam is not a PatternMatchingRunParam. Otherwise it returns 0,
        /// including on an empty context where nothing is applied. All controls go to every model
        /// (M_ALL).
        /// </summary>
        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            if (runParam is PatternMatchingRunParam)
            {
                PatternMatchingRunParam patRunParam = runParam as PatternMatchingRunParam;
                if (HasModel(contextId))
                {
                    MIL.MpatControl(contextId, M_ALL, M_ACCURACY, (double)patRunParam.Accuracy);
                    MIL.MpatControl(contextId, M_ALL, M_SPEED, (double)patRunParam.Speed);
                    MIL.MpatControl(contextId, M_ALL, M_NUMBER, patRunParam.FindNumber);
                    MIL.MpatControl(contextId, M_ALL, M_ACCEPTANCE, patRunParam.Acceptance);
                    MIL.MpatControl(contextId, M_ALL, M_CERTAINTY, patRunParam.Certainty);
                    // A positive tolerance enables angle search over plus and minus that many
                    // degrees, with 0.5 degree angle accuracy. For example, 5 degrees searches
                    // from -5 to +5 around the model angle. Zero or a negative value turns angle
                    // search off.
                    if (patRunParam.AngleTolerance.Degree > 0)
                    {
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_MODE, M_ENABLE);
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_TOLERANCE, patRunParam.AngleTolerance.Degree);
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_ACCURACY, 0.5);
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_DELTA_POS, patRunParam.AngleTolerance.Degree);
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_DELTA_NEG, patRunParam.AngleTolerance.Degree);
                    }
                    else
                    {
                        MIL.MpatControl(contextId, M_ALL, M_SEARCH_ANGLE_MODE, M_DISABLE);
                    }

                    // The search region is cleared here, so SetFindRoiToMpat has to be called
                    // after SetRunParam to keep a region. Preprocessing then comes after all
                    // controls are written.
                    ClearFindRoi(contextId);
                    // Post preprocess.
                    MIL.MpatPreprocess(contextId, MIL.M_DEFAULT, MIL.M_NULL);
                }
                return 0;
            }
            return -1000000;
        }

        /// <summary>
        /// Grayscale images are searched directly. Each call overwrites the result context's
        /// previous contents.
        /// </summary>
        public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi)
        {
            // The gray copy is freed after the search, also when FindInternal throws.
            if (MilEnvironment.IsColorImage(image))// Color image
            {
                // Convert to grayscale
                MIL_ID monoImage = MilEnvironment.ConvertToGray(image);
                try
                {
                    return FindInternal(contextId, resultContextId, monoImage, findRoi);
                }
                finally
                {
                    MilEnvironment.FreeImage(monoImage);
                }
            }
            else // Grayscale image
            {
                return FindInternal(contextId, resultContextId, image, findRoi);
            }
        }

        private static PatternResult FindInternal(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi)
        {
            // The timer is reset before the model check and read at the end, so TactTimeInMilliSec
            // also covers result extraction and the not-found paths.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET, MIL.M_NULL);

            PatternResult patternResult;
            if (HasModel(contextId))
            {
                // A null or empty ROI searches the whole image, and the results are offset by a
                // default-constructed ROI.
                if (ROI.IsNullOrEmpty(findRoi))
                {
                    MIL.MpatFind(contextId, image, resultContextId);
                    // Offsets to the image center always use the full image, even when the search
                    // ran on a crop.
                    patternResult = ExtractResults(resultContextId, MilEnvironment.GetImageCenter(image), new ROI());
                }
                else
                {
                    // The returned ROI is the one actually cropped, which can be smaller than
                    // findRoi after fitting to the image; results must be offset by it, not by
                    // findRoi. It is null when the search failed.
                    var croppedRoi = FindWithCropImage(contextId, resultContextId, image, findRoi);
                    patternResult = croppedRoi == null ? GetNotFoundPatternResult() : ExtractResults(resultContextId, MilEnvironment.GetImageCenter(image), croppedRoi);
                }
            }
            else
            {
                patternResult = GetNotFoundPatternResult();
            }

            double value = 0;
            // MappTimer returns seconds, and they are converted to milliseconds for the result.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ, ref value);
            patternResult.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(value);

            return patternResult;
        }

        /// <summary>
        /// Searches only inside findRoi by cropping the image first. Any exception is logged and
        /// null is returned, as the result context then holds whatever the last find left there.
        /// The crop is always freed, including on failure.
        /// </summary>
        private static ROI FindWithCropImage(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi)
        {
            MIL_ID croppedImage = M_NULL;
            ROI croppedRoi = findRoi.Clone() as ROI;
            try
            {
                var imageSize = MilEnvironment.GetImageSize(image);
                // A region that reaches past the image edge is replaced by the fitted one. That
                // fitted region is the one cropped and returned, so ExtractResults adds the offset
                // of the crop that was actually searched.
                if (ROI.IsOutsideImage(findRoi, imageSize))
                {
                    croppedRoi = ROI.FitRoiToImage(findRoi, imageSize);
                }
                croppedImage = MilEnvironment.CropImage(image, croppedRoi);
                // Result positions from this search are relative to the cropped image's top-left
                // corner.
                MIL.MpatFind(contextId, croppedImage, resultContextId);
            }
            catch (System.Exception exp)
            {
                _Logger.E(exp.Message);
                return null;
            }
            finally
            {
                MilEnvironment.FreeImage(croppedImage);
            }
            return croppedRoi;
        }

        /// <summary>
        /// Results is an empty list rather than null, so callers and Draw can iterate it.
        /// FindInternal fills in the tact time afterwards.
        /// </summary>
        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult()
            {
                Status = eFoundStatus.NotFound,
                Results = new List<PatternMatchingResult>(),
            };
        }

        /// <summary>
        /// Reads the occurrence count, then each occurrence's position, score and angle. The ROI's
        /// Left and Top are added to turn crop-relative positions into full-image ones. For
        /// example, a match at (30, 40) in a crop starting at (100, 200) becomes (130, 240). With
        /// an image center of (320, 240), its offset from the center is (-190, 0). Status is Found
        /// only when at least one occurrence was read.
        /// </summary>
        private static PatternResult ExtractResults(MIL_ID contextResult, ImagePoint imageCenter, ROI findRoi)
        {
            var results = new List<PatternMatchingResult>();

            MIL_INT resultNumber = 0;
            // M_TYPE_MIL_INT makes MIL return the count as a MIL_INT, matching the variable.
            MIL.MpatGetResult(contextResult, MIL.M_DEFAULT, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref resultNumber);
            for (int i = 0; i < resultNumber; i++)
            {
                double xpos = 0.0;
                double ypos = 0.0;
                double score = 0.0;
                double angle = 0.0;

                MIL.MpatGetResult(contextResult, i, MIL.M_POSITION_X, ref xpos);
                MIL.MpatGetResult(contextResult, i, MIL.M_POSITION_Y, ref ypos);
                MIL.MpatGetResult(contextResult, i, MIL.M_SCORE, ref score);
                MIL.MpatGetResult(contextResult, i, MIL.M_ANGLE, ref angle);

                xpos += findRoi.Left;
                ypos += findRoi.Top;

                // The angle is normalized by Angle.NormalizeAngle before being stored, and the
                // offset to the image center is stored next to the absolute position.
                results.Add(new PatternMatchingResult(new ImagePoint(xpos, ypos), (new ImagePoint(xpos, ypos) - imageCenter) as ImagePoint, Angle.NormalizeAngle(Angle.CreateWithDegree(angle)), score));
            }

            return new PatternResult()
            {
                Status = results.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = results,
            };
        }

        /// <summary>
        /// A null result or a null list draws nothing. Occurrences with a score of 0 or below are
        /// skipped. Each drawn occurrence gets a cross of size 50 at its position, rotated by the
        /// negated angle, registered as a pattern tracking, plus a text block at the same point.
        /// The color depends only on the overall status and the fixture flag, so every occurrence
        /// of one result is drawn in the same color.
        /// </summary>
        public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            if (patternResult == null || patternResult.Results == null)
            {
                return;
            }

            var crosses = new List<Cross>();

            foreach (var result in patternResult.Results)
            {
                var patternMatchingResult = result as PatternMatchingResult;

                if (patternMatchingResult.Score > 0)
                {
                    var color = GraphicColors.GetFindResultColor(patternResult.Status, isFixturePattern);

                    Cross cross = new Cross(patternMatchingResult.ImagePosition.Clone() as ImagePoint, -patternMatchingResult.Angle, 50);
                    crosses.Add(cross);
                    milCameraDisplay.SetPatternTracking(cross);
                    milCameraDisplay.AddCross(cross, color);

                    var texts = new List<string>();
                    texts.Add(String.Format("I({0:0.0}, {1:0.0})", patternMatchingResult.ImagePosition.X, patternMatchingResult.ImagePosition.Y));
                    texts.Add(patternMatchingResult.ConvertMaterialPosition());
                    texts.Add(String.Format("Angle : {0:0.00}", patternMatchingResult.Angle.Degree));
                    texts.Add(String.Format("Score : {0:0.00}", patternMatchingResult.Score));
                    texts.Add(String.Format("TactTime : {0} ms", Math.Round(patternResult.TactTimeInMilliSec)));
                    // The ID line uses the result's PatternIndex, which is set outside this class.
                    texts.Add(String.Format("ID : {0}_{1}", patternResult.PatternIndex.PatternId, patternResult.PatternIndex.PatternSubId));
                    milCameraDisplay.AddTextList(color, new ImagePoint(patternMatchingResult.ImagePosition.X, patternMatchingResult.ImagePosition.Y), texts);
                }
                milCameraDisplay.DrawPatternTrackings(crosses);
            }
        }

        /// <summary>
        /// On an empty context the returned parameter keeps its default ROI and origins. Otherwise
        /// it reads the training rectangle, the origin and the reference point in turn.
        /// </summary>
        public static ITrainParam GetTrainParam(MIL_ID contextId)
        {
            var param = new PatternMatchingTrainParam();

            if (HasModel(contextId))
            {
                // Get train ROI
                param.TrainRoi = GetTrainROI(contextId);
                // Get train origin
                param.TrainOrigin = GetFixtureOrigin(contextId);
                // Get train origin in model
                param.TrainOriginInModel = GetTrainOriginInModel(contextId);
            }

            return param;
        }

        /// <summary>
        /// Offset and size are inquired as integers and converted to a center-based ROI with zero
        /// angle. For example, offset (10, 20) and size (64, 48) give center (42, 44).
        /// </summary>
        public static ROI GetTrainROI(MIL_ID contextId)
        {

            if (HasModel(contextId))
            {
                MIL_INT patXPos = MIL.MpatInquire(contextId, M_DEFAULT, ModelOffsetX, M_NULL);
                MIL_INT patYPos = MIL.MpatInquire(contextId, M_DEFAULT, ModelOffsetY, M_NULL);
                MIL_INT patXLen = MIL.MpatInquire(contextId, M_DEFAULT, ModelSizeX, M_NULL);
                MIL_INT patYLen = MIL.MpatInquire(contextId, M_DEFAULT, ModelSizeY, M_NULL);

                return new ROI(patXPos + patXLen * 0.5, patYPos + patYLen * 0.5, patXLen, patYLen, new Angle());
            }
            return new ROI();
        }

        /// <summary>
        /// Reads the origin through ModelOriginX and ModelOriginY. Without a model, a cross at a
        /// default-constructed point is returned.
        /// </summary>
        public static Cross GetFixtureOrigin(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                double xPos = 0.0;
                MIL.MpatInquire(contextId, M_DEFAULT, ModelOriginX, ref xPos);
                double yPos = 0.0;
                MIL.MpatInquire(contextId, M_DEFAULT, ModelOriginY, ref yPos);
                return new Cross(new ImagePoint(xPos, yPos));
            }
            return new Cross(new ImagePoint());
        }

        /// <summary>
        /// Returns the reference point that SetTrainOrigin wrote, which is relative to the training
        /// rectangle's top-left corner and not to the image.
        /// </summary>
        public static Cross GetTrainOriginInModel(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                double xPos = 0.0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_REFERENCE_X, ref xPos);
                double yPos = 0.0;
                MIL.MpatInquire(contextId, M_DEFAULT, M_REFERENCE_Y, ref yPos);
                return new Cross(new ImagePoint(xPos, yPos));
            }
            return new Cross(new ImagePoint());
        }

        public static int Train(MIL_ID contextId, ITrainParam trainParam)
        {
            // Models are deleted before the type check, so a wrong parameter type still leaves the
            // context empty and returns -1000000.
            DeleteAllModels(contextId);

            if (trainParam is PatternMatchingTrainParam)
            {
                var param = trainParam as PatternMatchingTrainParam;
                return DefineModel(contextId, param);
            }
            return -1000000;
        }

        /// <summary>
        /// Returns -3000000 for a null training image. Otherwise it picks an overload by which of
        /// TrainRoi and TrainOrigin are null. Both null trains the whole image with its center as
        /// origin. A null ROI trains the whole image with the given origin. A null origin uses the
        /// ROI's center. When both are set, they are used as given.
        /// </summary>
        private static int DefineModel(MIL_ID contextId, PatternMatchingTrainParam param)
        {
            if ((MIL_ID)param.TrainImage == MIL.M_NULL)
            {
                return -3000000;
            }
            if (param.TrainRoi == null && param.TrainOrigin == null)
            {
                return Train(contextId, (MIL_ID)param.TrainImage);
            }
            else if (param.TrainRoi == null)
            {
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainOrigin);
            }
            else if (param.TrainOrigin == null)
            {
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainRoi);
            }
            else
            {
                return Train(contextId, (MIL_ID)param.TrainImage, param.TrainRoi, param.TrainOrigin);
            }
        }

        /// <summary>
        /// The origin defaults to the image center.
        /// </summary>
        public static int Train(MIL_ID contextId, MIL_ID trainImage)
        {
            var trainOrigin = MilEnvironment.GetImageCenter(trainImage);
            return Train(contextId, trainImage, new Cross(trainOrigin));
        }

        /// <summary>
        /// The whole image becomes the training ROI: centered on the image center, with the image's
        /// width and height.
        /// </summary>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, Cross trainOrigin)
        {
            ImagePoint center = MilEnvironment.GetImageCenter(trainImage);
            ImageSize imageSize = MilEnvironment.GetImageSize(trainImage);
            ROI trainRoi = new ROI(center, imageSize.Width, imageSize.Height);
            return Train(contextId, trainImage, trainRoi, trainOrigin);
        }

        /// <summary>
        /// With no origin given, the reference point lands in the middle of the model.
        /// </summary>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi)
        {
            var trainOriginInTrainRoi = trainRoi.Center;
            return Train(contextId, trainImage, trainRoi, trainOriginInTrainRoi);
        }

        /// <summary>
        /// Converts an image-coordinate origin into one relative to the ROI's top-left corner. For
        /// example, ROI left 100 and top 50 with origin (150, 90) gives (50, 40).
        /// </summary>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi, ImagePoint trainOrigin)
        {
            var originInTrainRoi = new Cross(new ImagePoint(trainOrigin.X - trainRoi.Left, trainOrigin.Y - trainRoi.Top));
            return TrainImpl(contextId, trainImage, trainRoi, originInTrainRoi);
        }

        /// <summary>
        /// Same conversion as the ImagePoint overload, applied to the cross's Origin.
        /// </summary>
        public static int Train(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi, Cross trainOrigin)
        {
            var originInTrainRoi = new Cross(new ImagePoint(trainOrigin.Origin.X - trainRoi.Left, trainOrigin.Origin.Y - trainRoi.Top));
            return TrainImpl(contextId, trainImage, trainRoi, originInTrainRoi);
        }

        /// <summary>
        /// A color image is trained through a temporary gray copy, which is freed with MbufFree
        /// once training returns. A gray image is used directly.
        /// </summary>
        private static int TrainImpl(MIL_ID contextId, MIL_ID trainImage, ROI trainRoi, Cross originInTrainRoi)
        {
            if (MilEnvironment.IsColorImage(trainImage)) // Color image
            {
                // Convert to grayscale
                MIL_ID grayTrainImage = MilEnvironment.ConvertToGray(trainImage);
                int ret = TrainWithGrayImage(contextId, grayTrainImage, trainRoi, originInTrainRoi);
                MIL.MbufFree(grayTrainImage);
                return ret;
            }
            else // Grayscale image
            {
                return TrainWithGrayImage(contextId, trainImage, trainRoi, originInTrainRoi);
            }
        }

        private static int TrainWithGrayImage(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi, Cross originInTrainRoi)
        {
            // 古いパターン情報を削除
            MilPatternMatching.DeleteAllModels(contextId);

            // The model comes from the ROI's axis-aligned left, top, width and height, so any ROI
            // angle is ignored here.
            TrainWholeImageWithTrainROI(contextId, grayTrainImage, trainRoi);

            // 学習に使用するモデル画像の位置を設定する。
            return SetTrainOrigin(contextId, originInTrainRoi);
        }

        /// <summary>
        /// Applies the reference point to all models, then preprocesses whether or not a model
        /// exists. Returns -1000000 if the context does not report being preprocessed afterwards,
        /// and 0 otherwise.
        /// </summary>
        public static int SetTrainOrigin(MIL_ID contextId, Cross originInTrainRoi)
        {
            if (HasModel(contextId))
            {
                MIL.MpatControl(contextId, M_ALL, M_REFERENCE_X, originInTrainRoi.Origin.X);
                MIL.MpatControl(contextId, M_ALL, M_REFERENCE_Y, originInTrainRoi.Origin.Y);
            }
            MIL.MpatPreprocess(contextId, MIL.M_DEFAULT, MIL.M_NULL);

            if (!IsPreprocessed(contextId))
            {
                return -1000000;
            }

            return 0;
        }

        private static void TrainWholeImageWithTrainROI(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi)
        {
            // RegularModelType and the rectangle go straight to MpatDefine, which cuts the model
            // from that part of the gray image.
            MIL.MpatDefine(contextId, RegularModelType, grayTrainImage, trainRoi.Left, trainRoi.Top, trainRoi.Width, trainRoi.Height, MIL.M_DEFAULT);
        }

        /// <summary>
        /// Defines a model from a possibly rotated rectangle. It draws the rectangle into a graphic
        /// list, sets that list as a region on the training image, and defines the model from the
        /// whole buffer limited by that region. It then removes the region so the image is left
        /// without one, and frees both graphic objects.
        /// </summary>
        private static void TrainWholeImageWithGraphicTrainROI(MIL_ID contextId, MIL_ID grayTrainImage, ROI trainRoi)
        {
            MIL_ID graphicList = M_NULL;
            MIL_ID graphicsContext = M_NULL;
            // The system id is taken through MmfCommon here, unlike the other methods, which use
            // GetSystemOfContext.
            var systemId = MmfCommon.GetSystemOfContext(contextId);
            MIL.MgraAllocList(systemId, M_DEFAULT, ref graphicList);
            MIL.MgraAlloc(systemId, ref graphicsContext);
            MIL.MgraRectAngle(graphicsContext, graphicList, trainRoi.CenterX, trainRoi.CenterY, trainRoi.Width, trainRoi.Height, trainRoi.Angle.Degree, RectCenterAndDimension);
            MIL.MbufSetRegion(grayTrainImage, graphicList, MIL.M_DEFAULT, RegionFromGraphicList, MIL.M_DEFAULT);
            MIL.MpatDefine(contextId, RegularModelType, grayTrainImage, M_DEFAULT, M_DEFAULT, M_DEFAULT, M_DEFAULT, MIL.M_DEFAULT);
            MIL.MbufSetRegion(grayTrainImage, M_NULL, M_DEFAULT, M_DELETE, M_DEFAULT);
            MIL.MgraFree(graphicsContext);
            MIL.MgraFree(graphicList);
        }

        /// <summary>
        /// Returns a new one-band buffer with the model drawn into it, or M_NULL without a model.
        /// </summary>
        public static MIL_ID GetGrayModelImage(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                return GetModelImageFromContext(contextId, 1);
            }

            return M_NULL;
        }

        /// <summary>
        /// Returns a new three-band buffer with the model drawn into it, or M_NULL without a model.
        /// </summary>
        public static MIL_ID GetColorModelImage(MIL_ID contextId)
        {
            if (HasModel(contextId))
            {
                return GetModelImageFromContext(contextId, 3);
            }

            return M_NULL;
        }

        /// <summary>
        /// Model index 0 is queried for its size. The buffer is 8-bit unsigned with channel bands
        /// and is filled by MpatDraw with the model image.
        /// </summary>
        private static MIL_ID GetModelImageFromContext(MIL_ID contextId, int channel)
        {

            var modelSizeX = MIL.MpatInquire(contextId, 0, ModelSizeX, M_NULL);
            var modelSizeY = MIL.MpatInquire(contextId, 0, ModelSizeY, M_NULL);

            var systemId = GetSystemOfContext(contextId);
            var modelImage = MIL.MbufAllocColor(systemId, channel, modelSizeX, modelSizeY, M_UNSIGNED + 8, ModelImageAttribute, MIL.M_NULL);

            MIL.MpatDraw(M_DEFAULT, contextId, modelImage, M_DRAW_IMAGE, M_DEFAULT, M_DEFAULT);

            return modelImage;
        }

        /// <summary>
        /// Always the single-band mask. The caller receives a new buffer, or M_NULL when there is
        /// no model.
        /// </summary>
        public static MIL_ID GetMaskImage(MIL_ID contextId)
        {
            return GetGrayMaskImage(contextId);
        }

        /// <summary>
        /// Builds a temporary mask, paints it into the overlay and frees it. Without a model, the
        /// overlay is left untouched.
        /// </summary>
        public static void DrawMaskImage(MIL_ID contextId, MIL_ID overlayId)
        {

            var grayMaskImage = GetGrayMaskImage(contextId);
            if (grayMaskImage != MIL.M_NULL)
            {
                MilPatternMatching.ConvertMaskGrayToColorImage(grayMaskImage, overlayId);
                MilEnvironment.FreeImage(grayMaskImage);
            }
        }

        private static MIL_ID GetGrayMaskImage(MIL_ID contextId)
        {
            MIL_ID maskImage = MIL.M_NULL;

            if (HasModel(contextId))
            {
                var modelSizeX = MIL.MpatInquire(contextId, 0, ModelSizeX, MIL.M_NULL);
                var modelSizeY = MIL.MpatInquire(contextId, 0, ModelSizeY, MIL.M_NULL);

                const int numOfMaskImageChannels = 1;
                var systemId = GetSystemOfContext(contextId);
                maskImage = MIL.MbufAllocColor(systemId, numOfMaskImageChannels, modelSizeX, modelSizeY, M_UNSIGNED + 8, ModelImageAttribute, M_NULL);
                // The buffer is cleared to 0 first, so pixels the draw call does not touch stay 0.
                MIL.MbufClear(maskImage, 0);

                MIL.MpatDraw(M_DEFAULT, contextId, maskImage, DrawDontCare, M_DEFAULT, M_DEFAULT);
            }

            return maskImage;
        }

        /// <summary>
        /// Every pixel whose gray mask value is exactly 255 is set to MaskColor's red, green and
        /// blue components. All other overlay pixels are left unchanged.
        /// </summary>
        private static void ConvertMaskGrayToColorImage(MIL_ID grayMaskImage, MIL_ID colorMaskImage)
        {
            MIL_ID convColor = (MIL_ID)MaskColor;
            MIL.MbufClearCond(colorMaskImage, M_RGB888_R((int)convColor), M_RGB888_G((int)convColor), M_RGB888_B((int)convColor), grayMaskImage, M_EQUAL, 255);
        }

        /// <summary>
        /// Applies maskImage as don't-care to model 0 only, and always returns 0. Nothing here
        /// preprocesses afterwards; in this class, SetRunParam and SetTrainOrigin are the methods
        /// that do.
        /// </summary>
        public static int SetMaskImage(MIL_ID contextId, MIL_ID maskImage)
        {
            MIL.MpatMask(contextId, 0, maskImage, M_DONT_CARE, M_DEFAULT);
            return 0;
        }

    }
}
