/*
 * Wraps one MIL Model Finder context for a single pattern and stores it as a file in the pattern's
 * sub-directory, next to an extension parameter set that holds the find ROI. Construction tries
 * Load and falls back to Create when Load reports a nonzero result, so a context is built either
 * from disk or from scratch. The context ID and its result context ID are shared by every method
 * and are replaced together after FreeContexts, so find, draw, train and mask calls all act on
 * whichever context was last loaded or created. Find runs the search and, on a hit, builds a
 * fixture result from the first match.
 */
using Aurora.Api;
using MilCommon;
using Matrox.MatroxImagingLibrary;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using VisionCommon;
using static Matrox.MatroxImagingLibrary.MIL;

namespace MilPattern
{
    public class ImageModelFinder : PatternBase, IPatternFinder, IPatternTrain, IPatternMask, IDisposable
    {
        /// <summary>
        /// Appended to "Pattern" to form the context file name; changing it after construction
        /// points Load, Save and Remove's path at a different file.
        /// </summary>
        public string FILE_EXT_PATTERN { get; set; } = ".mmf";

        private Logger _logger;
        private PatternInfo _patternInfo;
        /// <summary>
        /// Holds the find ROI kept outside the MMF context; InitContext assigns it through Load or
        /// Create.
        /// </summary>
        private MmfParamExt _paramExt = null;
        /// <summary>
        /// Both IDs are M_NULL whenever FreeContexts has run and no Load or Create has followed.
        /// </summary>
        private MIL_ID _contextId = M_NULL;
        private MIL_ID _resultContextId = M_NULL;
        public ImageModelFinder(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger(string.Format("ImageModelFinder_{0}", patternInfo.GetPatternIndex()));

            InitContext();
        }

        private void InitContext()
        {
            // Load returns -14000 when the file is missing; any nonzero result builds a new
            // context with Create instead.
            if (Load() != 0)
            {
                Create();
            }
        }

        #region Base Interfaces

        public string GetPatternFilePath()
        {
            return Path.Combine(PatternConstants.GetSubPatternDirPath(_patternInfo), "Pattern" + FILE_EXT_PATTERN);
        }

        public int Load()
        {
            string patternFilePath = GetPatternFilePath();

            if (!File.Exists(patternFilePath))
            {
                _logger.I("Pattern File does NOT exist : " + patternFilePath);
                return -14000;
            }

            // Releases the current contexts before their IDs are overwritten by the loaded ones.
            FreeContexts();
            _contextId = MmfCommon.LoadContext(_patternInfo.MilSystemId, patternFilePath);
            // The result context is derived from the newly loaded context, so it must follow
            // LoadContext.
            _resultContextId = MmfCommon.CreateResultContext(_contextId);

            _paramExt = LoadParamExt();

            // Must run after LoadParamExt because it writes into _paramExt.
            ExtractFindRoiFromMmf();
            return 0;
        }

        private void ExtractFindRoiFromMmf()
        {
            // When no extension file exists yet, the find ROI stored inside the MMF context is
            // copied into _paramExt and cleared from the context, and both are saved; the next
            // Load then finds the extension file and skips this step.
            if (!IsParamExtExist())
            {
                _logger.I(string.Format("Extract Find ROI : {0}", _patternInfo));

                ROI findRoiMmf = MmfCommon.GetFindRoiFromMmf(_contextId);
                _logger.I(string.Format("findRoiMmf : {0}", findRoiMmf));
                _paramExt.FindROI = findRoiMmf.Clone() as ROI;

                MmfCommon.ClearFindRoi(_contextId);
                Save();
            }
        }

        public int Save()
        {
            string patternFilePath = GetPatternFilePath();

            string dirPath = Path.GetDirectoryName(patternFilePath);
            // A first Save after Create can target a sub-pattern directory that does not exist
            // yet.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            SaveParamExt(_paramExt);

            // Only the context save result is returned; the extension parameter save result is not
            // part of it.
            return MmfCommon.SaveContext(_contextId, patternFilePath);
        }

        public int Create()
        {
            FreeContexts();
            if (_patternInfo.IsQuickFind)
            {
                _contextId = MmfCommon.CreateQuickFindContext(_patternInfo.MilSystemId);
            }
            else
            {
                _contextId = MmfCommon.CreateContext(_patternInfo.MilSystemId);
            }

            _resultContextId = MmfCommon.CreateResultContext(_contextId);

            // Extension parameters are read from disk rather than reset, so a find ROI saved
            // earlier is kept for the new context.
            _paramExt = LoadParamExt();
            return 0;
        }


        public int Remove()
        {
            // Frees both contexts, then deletes the whole sub-pattern directory recursively,
            // extension file included; the IDs stay M_NULL until Load or Create runs again.
            FreeContexts();

            string patternFilePath = GetPatternFilePath();

            string dirPath = Path.GetDirectoryName(patternFilePath);
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }

            return 0;
        }

        public ROI GetFindROI()
        {
            // Returns a copy, so callers cannot change the stored ROI by editing the result.
            return _paramExt.FindROI.Clone() as ROI;
        }

        public int SetFindROI(ROI findRoi)
        {
            // A null or empty ROI returns -1000000 and leaves the stored ROI unchanged; accepted
            // changes stay in memory until Save.
            if (ROI.IsNullOrEmpty(findRoi)) return -1000000;

            _paramExt.FindROI = findRoi.Clone() as ROI;
            return 0;
        }

        public IRunParam GetRunParam()
        {
            var runParam = MmfCommon.GetRunParam(_contextId);
            // Combines the settings read from the context with a copy of the in-memory extension
            // parameters.
            runParam.MmfParamExt = _paramExt.Clone() as MmfParamExt;
            return runParam;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // The argument must be a ModelFinderRunParam; any other IRunParam makes the cast null
            // and the member access throws. _paramExt is replaced before the context settings are
            // applied.
            _paramExt = (runParam as ModelFinderRunParam).MmfParamExt.Clone() as MmfParamExt;
            return MmfCommon.SetRunParam(_contextId, runParam);
        }
        #endregion

        #region Use Interfaces
        public PatternResult Find(object image)
        {
            return Find(image, _paramExt.FindROI.Clone() as ROI);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            // The image must be a boxed MIL_ID, or the cast throws.
            var result = MmfCommon.Find(_contextId, _resultContextId, (MIL_ID)image, findRoi, false);

            List<ModelFinderResult> modelFinderResults = result.Results as List<ModelFinderResult>;
            // Results that are not a List<ModelFinderResult>, or an empty list, leave MoreInfo
            // unset.
            if (modelFinderResults?.Count > 0)
            {
                // Only the first match is used: a match at (120,80) with a fixture origin at
                // (100,50) gives Origin (120,80) and Offset (20,30), and Rotation is the match
                // angle.
                Cross fixtureOrigin = MmfImage.GetFixtureOrigin(_contextId);

                result.MoreInfo = new FixtureResult
                {
                    Origin = modelFinderResults[0].ImagePosition.Clone() as ImagePoint,
                    Offset = (modelFinderResults[0].ImagePosition - fixtureOrigin.Origin) as ImagePoint,
                    Rotation = modelFinderResults[0].Angle.Clone() as Angle
                };
            }
            return result;
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MmfCommon.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            DrawTrainROI(patternResult, cameraDisplay as IMilCameraDisplay, isFixturePattern);
            // Train ROIs are added to the display before the result graphics.
            MmfCommon.Draw(patternResult, cameraDisplay as IMilCameraDisplay, isFixturePattern, _resultContextId, patternResult?.FindRoi);
        }

        private void DrawTrainROI(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            ImageModelFinderTrainParam imageModelFinderTrainParam = GetTrainParam() as ImageModelFinderTrainParam;
            // For a NotFound result the train ROI is drawn where it was trained, in the NG color.
            if (patternResult.Status != eFoundStatus.NotFound)
            {
                foreach (var r in patternResult.Results)
                {
                    ModelFinderResult mfResult = r as ModelFinderResult;

                    // Moves the train ROI center by the match's displacement from the train
                    // origin, then rotates it by the negated match angle about the match position.
                    // Example: origin (50,50), ROI center (60,50), match at (150,50) with angle 0
                    // gives center (160,50).
                    DoublePoint diff = mfResult.ImagePosition - imageModelFinderTrainParam.TrainOrigin.Origin;
                    var trainRoiCenter = (imageModelFinderTrainParam.TrainRoi.Center + diff) as ImagePoint;
                    var trainRoiCenterAtMatch = MathUtil.Rotate(trainRoiCenter, -mfResult.Angle, mfResult.ImagePosition) as ImagePoint;
                    ROI drawRoi = new ROI(trainRoiCenterAtMatch, imageModelFinderTrainParam.TrainRoi.Width, imageModelFinderTrainParam.TrainRoi.Height, mfResult.Angle);
                    MIL_INT color = GraphicColors.GetTrainRoiColor(patternResult.Status, isFixturePattern);

                    milCameraDisplay.AddPatternResultFindRoi(color, drawRoi);
                }
            }
            else
            {
                MIL_INT color = GraphicColors.NG;

                milCameraDisplay.AddPatternResultFindRoi(color, imageModelFinderTrainParam.TrainRoi);
            }
        }

        public Bitmap GetThumbnail()
        {
            Bitmap noImage = ThumbnailUtil.GetDefaultImage();
            // An untrained context returns the default image without touching MIL.
            if (!IsTrained())
                return noImage;

            MIL_ID overlayId = M_NULL;
            try
            {
                overlayId = MmfImage.GetColorModelImage(_contextId);
                DrawMaskImage(overlayId);

                return MilEnvironment.ConvertToBitmap(overlayId);
            }
            catch (Exception e)
            {
                _logger.FuncE(e.Message);
            }
            finally
            {
                // Runs on both the success and the error path, so the overlay is freed even after
                // the bitmap has been returned; errors are logged and the default image is
                // returned.
                MilEnvironment.FreeImage(overlayId);
            }
            return noImage;
        }


        #endregion

        #region Model Find Interfaces

        public bool IsTrained()
        {
            return MmfCommon.HasModel(_contextId);
        }

        public ITrainParam GetTrainParam()
        {
            return MmfImage.GetTrainParam(_contextId);
        }

        public int Train(ITrainParam trainParam)
        {
            return MmfImage.Train(_contextId, trainParam);
        }

        public MIL_ID GetGrayModelImage()
        {
            return MmfImage.GetGrayModelImage(_contextId);
        }

        public MIL_ID GetColorModelImage()
        {
            return MmfImage.GetColorModelEdgeImage(_contextId);
        }

        public MIL_ID GetMaskImage()
        {
            return MmfImage.GetMaskImage(_contextId);
        }

        public void DrawMaskImage(MIL_ID overlayId)
        {
            MmfImage.DrawMaskImage(_contextId, overlayId);
        }

        public int SetMaskImage(MIL_ID maskImage)
        {
            return MmfImage.SetMaskImage(_contextId, maskImage);
        }

        public int SetTrainOrigin(Cross trainOriginInModel)
        {
            return MmfImage.SetTrainOrigin(_contextId, trainOriginInModel);
        }
        #endregion


        public void Dispose()
        {
            FreeContexts();
        }

        /// <summary>
        /// Resets both IDs to M_NULL after freeing them; it runs before every context replacement,
        /// on Remove and on Dispose.
        /// </summary>
        private void FreeContexts()
        {
            MmfCommon.FreeContext(_contextId);
            MmfCommon.FreeContext(_resultContextId);

            _contextId = M_NULL;
            _resultContextId = M_NULL;
        }

        public bool IsParamExtExist()
        {
            return MmfParamExt.Exists(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal MmfParamExt LoadParamExt()
        {
            return MmfParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(MmfParamExt mmfParamExt)
        {
            return MmfParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), mmfParamExt);
        }

        public int GetFindNumber()
        {
            // Reads FindNumber from the context itself, not from a cached copy.
            ModelFinderRunParam runParam = MmfCommon.GetRunParam(_contextId);
            return runParam.FindNumber;
        }
    }
}
