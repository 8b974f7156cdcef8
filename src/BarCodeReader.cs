/*
 * Wraps a MIL code-reading context as a pattern finder. Each instance owns one code context, one
 * result context and a BarCodeParamExt holding the search ROI, all kept under the pattern's
 * sub-directory. Construction tries to restore a saved context and otherwise allocates an empty
 * one; Load, Create, SetRunParam and Remove release the held contexts before replacing them. Find
 * crops the image to the ROI, reads codes through MilCode and maps their positions back to
 * full-image coordinates. Save writes the JSON settings before the MIL context file.
 */
namespace MilPattern
{
    using Aurora.Api;
    using System;
    using System.Drawing;
    using System.IO;
    using Matrox.MatroxImagingLibrary;
    using MilCommon;
    using VisionCommon;
    using VisionCommonUI;

    public class BarCodeReader : PatternBase, IPatternFinder, IDisposable
    {
        public string FILE_EXT_PATTERN { get; set; } = ".mco";

        private Logger _logger;
        private PatternInfo _patternInfo;
        private BarCodeParamExt _paramExt = null;
        private MIL_ID _contextId = MIL.M_NULL;
        private MIL_ID _resultContextId = MIL.M_NULL;

        public BarCodeReader(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger($"ImageModelFinder_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // Load reports -14000 when no context file exists yet, and in that case an empty
            // context is allocated instead.
            if (Load() != 0)
            {
                Create();
            }
        }

        public string GetPatternFilePath()
        {
            return Path.Combine(PatternConstants.GetSubPatternDirPath(_patternInfo), "Pattern" + FILE_EXT_PATTERN);
        }

        public int Load()
        {
            string patternFilePath = GetPatternFilePath();
            if (!File.Exists(patternFilePath))
            {
                _logger.I("Pattern File does NOT exist : " + patternFilePath, "Load");
                return -14000;
            }

            // Releases the contexts held from an earlier Load or Create so the replaced handles
            // are not leaked.
            FreeContexts();

            _contextId = MilCode.LoadContext((MIL_ID)_patternInfo.MilSystemId, patternFilePath);
            _resultContextId = MilCode.CreateResultContext(_contextId);
            _paramExt = LoadParamExt();

            return 0;
        }

        public int Save()
        {
            string patternFilePath = GetPatternFilePath();
            string dirPath = Path.GetDirectoryName(patternFilePath);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            SaveParamExt(_paramExt);

            return MilCode.SaveContext(_contextId, patternFilePath);
        }

        public int Create()
        {
            FreeContexts();

            _contextId = MilCode.CreateContext((MIL_ID)_patternInfo.MilSystemId);
            _resultContextId = MilCode.CreateResultContext(_contextId);
            // Settings still come from disk, so a JSON file left in the directory survives even
            // when the MIL context is recreated empty.
            _paramExt = LoadParamExt();

            return 0;
        }

        public int Remove()
        {
            FreeContexts();

            string patternFilePath = GetPatternFilePath();
            string directoryPath = Path.GetDirectoryName(patternFilePath);
            if (Directory.Exists(directoryPath))
            {
                // Deletes the whole sub-pattern directory recursively, JSON settings included. The
                // in-memory settings stay until the next Load or Create.
                Directory.Delete(directoryPath, true);
            }

            return 0;
        }

        public ROI GetFindROI()
        {
            // Returns the stored ROI object itself, not a copy, so a caller who changes it changes
            // the area Find uses.
            return _paramExt.FindROI;
        }

        public int SetFindROI(ROI findRoi)
        {
            if (ROI.IsNullOrEmpty(findRoi))
            {
                // A null or empty ROI is rejected with -1000000 and leaves the current search area
                // untouched.
                return -1000000;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;
            return 0;
        }

        public IRunParam GetRunParam()
        {
            CodeRunParam param = MilCode.GetRunParam(_contextId);
            param.BarCodeParamExt = _paramExt.Clone() as BarCodeParamExt;
            return param;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // A context that already holds a model is replaced by a fresh empty one before
            // MilCode.SetRunParam defines the model again from the new parameters.
            if (MilCode.HasModel(_contextId))
            {
                FreeContexts();
                Create();
            }

            // Create reloads settings from disk, so the incoming settings are copied afterwards to
            // take precedence over the file.
            _paramExt = ((CodeRunParam)runParam).BarCodeParamExt.Clone() as BarCodeParamExt;
            return MilCode.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            return Find((MIL_ID)image, _paramExt.FindROI);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            MIL_ID imageId = MIL.M_NULL;
            var ret = new PatternResult { Status = eFoundStatus.NotFound };
            try
            {
                // With a null or empty ROI nothing is read, and the NotFound result built above is
                // returned.
                if (!ROI.IsNullOrEmpty(findRoi))
                {
                    imageId = MilEnvironment.CropImage((MIL_ID)image, findRoi);
                    ret = MilCode.Find(_contextId, _resultContextId, imageId);
                    if (ret.Status != eFoundStatus.NotFound)
                    {
                        var imageCenter = MilEnvironment.GetImageCenter((MIL_ID)image);
                        foreach (CodeResult result in ret.Results)
                        {
                            // Positions come back relative to the cropped image, so the ROI's
                            // top-left is added. For example, a code at (20,30) in a crop starting
                            // at (100,50) becomes (120,80). MilCode measured the offset from the
                            // crop's center, so it is recomputed here: with an image center of
                            // (320,240) it becomes (-200,-160).
                            result.ImagePosition = (result.ImagePosition + findRoi.LeftTop) as ImagePoint;
                            result.Offset = (result.ImagePosition - imageCenter) as ImagePoint;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Failures are logged and swallowed, and the caller gets whatever result was set
                // before the exception.
                _logger.E(ex.Message, "Find");
            }
            finally
            {
                MilEnvironment.FreeImage(imageId);
            }

            return ret;
        }
        
        public PatternResult GetNotFoundPatternResult()
        {
            return MilCode.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            MilCode.Draw(patternResult, cameraDisplay as IMilCameraDisplay);
        }

        public Bitmap GetThumbnail()
        {
            return ThumbnailImage.BarCodeReader();
        }

        public void Dispose()
        {
            FreeContexts();
        }

        private void FreeContexts()
        {
            MilCode.FreeContext(_contextId);
            MilCode.FreeContext(_resultContextId);
            _contextId = MIL.M_NULL;
            _resultContextId = MIL.M_NULL;
        }

        internal BarCodeParamExt LoadParamExt()
        {
            return BarCodeParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(BarCodeParamExt codeParamExt)
        {
            return BarCodeParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), codeParamExt);
        }
    }
}
