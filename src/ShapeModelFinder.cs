/*
 * Wraps a MIL model-finder context and its result context for one pattern, stored as "Pattern.mmf"
 * plus a parameter-extension file in that pattern's sub-directory. Construction loads the file if
 * present and otherwise creates an empty context, quick-find or normal. The find ROI is kept in
 * _paramExt rather than in the MIL context; on a load with no extension file, the ROI is moved out
 * of the context and both files are saved. Search, drawing, training and parameter calls all go
 * through MmfCommon or MmfShape on the held context ids, and FreeContexts runs before any handle
 * is replaced or on Dispose.
 */
using System.Collections.Generic;
using System.IO;
using System.Reactive;
using Aurora.Api;
using Aurora.Api.Services;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using Newtonsoft.Json;
using VisionCommon;
using VisionCommon.Strip;
using VisionCommon.Strip.Pattern;
using VisionCommonUI;

namespace MilPattern
{
    public class ShapeModelFinder : PatternBase, IPatternFinder, IPatternTrain, System.IDisposable
    {
        private readonly Logger _logger;
        private readonly PatternInfo _patternInfo;
        /// <summary>
        /// Changing this after construction makes Save, Load and Remove use a different file than
        /// the one the constructor already loaded.
        /// </summary>
        public string FILE_EXT_PATTERN { get; set; } = ".mmf";
        /// <summary>
        /// Stays null until Load or Create runs; the constructor always runs one of them, and
        /// GetFindROI, Find and SetFindROI dereference it.
        /// </summary>
        private MmfParamExt _paramExt = null;
        private MIL_ID _contextId = MIL.M_NULL;
        private MIL_ID _resultContextId = MIL.M_NULL;

        public ShapeModelFinder(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger(string.Format("ShapeModelFinder_{0}", patternInfo.GetPatternIndex()));
            InitContext();
        }

        private void InitContext()
        {
            // Load reports failure only when the .mmf file is missing, so a new empty context is
            // created in that case.
            if ((int)eResult.OK != Load())
            {
                Create();
            }
        }

        public string GetPatternFilePath()
        {
            // A sub-pattern directory D gives the path D\Pattern.mmf with the default extension.
            return Path.Combine(PatternConstants.GetSubPatternDirPath(_patternInfo), "Pattern" + FILE_EXT_PATTERN);
        }

        public int Load()
        {
            var filePath = GetPatternFilePath();
            if (false == File.Exists(filePath))
            {
                _logger.I("Pattern File does NOT exist : " + filePath, "Load");
                return (int)eResult.FILE_NOT_EXIST;
            }

            // Existing contexts are freed before their ids are overwritten, so reloading does not
            // leave the old MIL contexts allocated.
            FreeContexts();
            _contextId = MmfCommon.LoadContext((MIL_ID)_patternInfo.MilSystemId, filePath);
            _resultContextId = MmfCommon.CreateResultContext(_contextId);
            // The extension must be loaded before ExtractFindRoiFromMmf, which writes into it.
            _paramExt = LoadParamExt();

            ExtractFindRoiFromMmf();

            return (int)eResult.OK;
        }
        private void ExtractFindRoiFromMmf()
        {
            // Runs only when no extension file exists: the ROI is copied out of the context,
            // cleared there, and Save writes both files so later loads skip this step.
            if (false == IsParamExtExist())
            {
                _logger.I(string.Format("Extract Find ROI : {0}", _patternInfo), "ExtractFindRoiFromMmf");
                ROI findRoiMmf = MmfCommon.GetFindRoiFromMmf(_contextId);
                _logger.I(string.Format("findRoiMmf : {0}", findRoiMmf), "ExtractFindRoiFromMmf");
                _paramExt.FindROI = findRoiMmf.Clone() as ROI;
                MmfCommon.ClearFindRoi(_contextId);
                Save();
            }
        }

        public int Save()
        {
            var filePath = GetPatternFilePath();
            string dirPath = Path.GetDirectoryName(filePath);
            if (false == Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            this.SaveParamExt(_paramExt);
            return MmfCommon.SaveContext(_contextId, filePath);
        }

        public int Create()
        {
            FreeContexts();
            if (_patternInfo.IsQuickFind)
            {
                _contextId = MmfCommon.CreateQuickFindContext((MIL_ID)_patternInfo.MilSystemId);
            }
            else
            {
                _contextId = MmfCommon.CreateContext((MIL_ID)_patternInfo.MilSystemId);
            }
            _resultContextId = MmfCommon.CreateResultContext(_contextId);
            // Even a freshly created context picks up an extension file already present in the
            // pattern directory.
            _paramExt = LoadParamExt();

            return (int)eResult.OK;
        }

        public int Remove()
        {
            // Afterwards both ids are M_NULL and no new context is made, so Create or Load must
            // run before the finder is used again.
            this.FreeContexts();
            var filePath = GetPatternFilePath();
            string dirPath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }

            return (int)eResult.OK;
        }

        public ROI GetFindROI()
        {
            return _paramExt.FindROI.Clone() as ROI;
        }

        /// <summary>
        /// Rejects null or empty ROIs; an accepted one is stored as a clone and is only persisted
        /// by a later Save.
        /// </summary>
        public int SetFindROI(ROI findRoi)
        {
            if (ROI.IsNullOrEmpty(findRoi))
            {
                return (int)eResult.INVALID_PARAMETERS;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;

            return (int)eResult.OK;
        }

        public IRunParam GetRunParam()
        {
            var param = MmfCommon.GetRunParam(_contextId);
            param.MmfParamExt = _paramExt.Clone() as MmfParamExt;
            return param;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // The cast throws for any IRunParam that is not a ModelFinderRunParam; the extension
            // is replaced before the context is updated, so it changes even if
            // MmfCommon.SetRunParam reports an error.
            _paramExt = ((ModelFinderRunParam)runParam).MmfParamExt.Clone() as MmfParamExt;
            return MmfCommon.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            // Searches inside a clone of the stored find ROI.
            return MmfCommon.Find(_contextId, _resultContextId, (MIL_ID)image, _paramExt.FindROI.Clone() as ROI, true);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            // Uses the caller's ROI as given and ignores the stored one.
            return MmfCommon.Find(_contextId, _resultContextId, (MIL_ID)image, findRoi, true);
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
            // A display that is not an IMilCameraDisplay arrives as null, and a null result passes
            // a null find ROI.
            MmfCommon.Draw(patternResult, cameraDisplay as IMilCameraDisplay, isFixturePattern, _resultContextId, patternResult?.FindRoi);
        }

        public System.Drawing.Bitmap GetThumbnail()
        {
            var defaultImg = ThumbnailUtil.GetDefaultImage();
            if (!IsTrained())
            {
                return defaultImg;
            }

            MIL_ID modelImage = MIL.M_NULL;
            try
            {
                // The grey model image is binarized and eroded in place, since source and
                // destination are the same buffer.
                modelImage = MmfImage.GetGrayModelImage(_contextId);

                var preProcParam = this.GetPreProcParamForThumbnail();
                ImgPreProcessor.GetMorphedImage(modelImage, modelImage, preProcParam);

                return MilEnvironment.ConvertToBitmap(modelImage);
            }
            catch (System.Exception e)
            {
                _logger.FuncE(e.Message, "GetThumbnail");
            }
            finally
            {
                // Runs after a success or an exception; if the image fetch threw, modelImage is
                // still M_NULL here.
                MilEnvironment.FreeImage(modelImage);
            }


            return defaultImg;
        }

        private PreProcessingParam GetPreProcParamForThumbnail()
        {
            // Binarization followed by a single erosion pass; the four NONE entries with zero
            // repeats leave the other morphology slots unused.
            return new PreProcessingParam
            {
                BinParam = new BinarizationParam { Enabled = true },
                MorphParam = new MorphologyParam
                {
                    Enabled = true,
                    Types = new List<eMorphologyType> { eMorphologyType.EROSION, eMorphologyType.NONE, eMorphologyType.NONE, eMorphologyType.NONE, eMorphologyType.NONE },
                    RepeatCounts = new List<int> { 1, 0, 0, 0, 0 }
                }
            };
        }

        public bool IsTrained()
        {
            return MmfCommon.HasModel(_contextId);
        }

        public ITrainParam GetTrainParam()
        {
            return MmfShape.GetTrainParam(_contextId);
        }

        public int Train(ITrainParam trainParam)
        {
            return MmfShape.Train(_contextId, trainParam);
        }


        public void Dispose()
        {
            this.FreeContexts();
        }

        private void FreeContexts()
        {
            // Both ids are reset afterwards, so a second call, such as Dispose after Remove,
            // passes M_NULL.
            MmfCommon.FreeContext(_contextId);
            MmfCommon.FreeContext(_resultContextId);
            _contextId = MIL.M_NULL;
            _resultContextId = MIL.M_NULL;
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
            // Reads the value from the MIL context on every call instead of caching it.
            var param = MmfCommon.GetRunParam(_contextId);
            return param.FindNumber;
        }
    }
}
