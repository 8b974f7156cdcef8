/*
 * Wraps a MIL edge context as a pattern finder for one sub-pattern, pairing the saved context file
 * with a JSON file that holds the search ROI. The constructor calls Load, and if the context file
 * is missing, Create allocates a fresh context instead. Both free any previous contexts first and
 * then allocate a result context from the new one. This object owns the two MIL ids, and
 * FreeContexts releases them on Remove and Dispose. Run parameters go both into the JSON-backed
 * EdgeParamExt and into the MIL context, and Find passes both contexts and the image to MilEdge.
 */
namespace MilPattern
{
    using Matrox.MatroxImagingLibrary;
    using System;
    using System.IO;
    using VisionCommon;
    using VisionCommonUI;
    using Aurora.Api;
    using System.Drawing;

    public class EdgeFinder : PatternBase, IPatternFinder
    {
        private Logger _logger;
        private PatternInfo _patternInfo;

        /// <summary>
        /// The extension of the saved context file, which gives "Pattern.mef" inside the
        /// sub-pattern directory.
        /// </summary>
        public string FILE_EXT_PATTERN { get; set; } = ".mef";

        private EdgeParamExt _paramExt = null;

        /// <summary>
        /// M_NULL means no context is held; FreeContexts resets both ids to it after freeing them.
        /// </summary>
        private MIL_ID _contextId = MIL.M_NULL;
        private MIL_ID _resultContextId = MIL.M_NULL;

        public EdgeFinder(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger($"EdgeFinder{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            if (Load() != 0)
            {
                Create();
            }
        }

        public string GetPatternFilePath()
        {
            return Path.Combine(PatternConstants.GetSubPatternDirPath(_patternInfo), $"Pattern{FILE_EXT_PATTERN}");
        }

        public int Load()
        {
            string filePath = GetPatternFilePath();
            if (File.Exists(filePath) == false)
            {
                _logger.I($"Pattern File does NOT exist : {filePath}", "Load");
                // A nonzero result makes InitContext fall back to Create.
                return -14000;
            }

            // Releases the contexts from an earlier Load or Create so that reloading does not
            // leave them allocated.
            FreeContexts();

            _contextId = MilEdge.LoadContext((MIL_ID)_patternInfo.MilSystemId, filePath);
            // The result context is made from the context just loaded, so the two must be created
            // in this order.
            _resultContextId = MilEdge.CreateResultContext(_contextId);
            _paramExt = LoadParamExt();

            return Constants.RetCode.OK;
        }

        public int Save()
        {
            string filePath = GetPatternFilePath();
            var dirPath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirPath) == false)
            {
                Directory.CreateDirectory(dirPath);
            }

            // The parameter save's return code is ignored; only the result of saving the context
            // is returned.
            SaveParamExt(_paramExt);

            return MilEdge.SaveContext(_contextId, filePath);
        }

        public int Create()
        {
            FreeContexts();

            _contextId = MilEdge.CreateContext((MIL_ID)_patternInfo.MilSystemId);
            _resultContextId = MilEdge.CreateResultContext(_contextId);
            _paramExt = LoadParamExt();

            return Constants.RetCode.OK;
        }

        public int Remove()
        {
            // The contexts are freed before the directory is removed, and this object then holds
            // no context until Load or Create runs again.
            FreeContexts();

            string filePath = GetPatternFilePath();
            var dirPath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirPath))
            {
                Directory.Delete(dirPath, true);
            }

            return Constants.RetCode.OK;
        }

        public ROI GetFindROI()
        {
            return _paramExt.FindROI.Clone() as ROI;
        }

        public int SetFindROI(ROI findRoi)
        {
            if (ROI.IsNullOrEmpty(findRoi))
            {
                return -1000000;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;
            return Constants.RetCode.OK;
        }
        public IRunParam GetRunParam()
        {
            // The settings come from the MIL context, and the ROI comes from a copy of the stored
            // parameters.
            var runParam = MilEdge.GetRunParam(_contextId);
            runParam.EdgeParamExt = _paramExt.Clone() as EdgeParamExt;
            return runParam;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // Expects an EdgeFinderRunParam; the extension is stored first, and then the run
            // parameter is applied to the context.
            _paramExt = (runParam as EdgeFinderRunParam).EdgeParamExt.Clone() as EdgeParamExt;
            return MilEdge.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(Object image)
        {
            return MilEdge.Find(_contextId, _resultContextId, (MIL_ID)image);
        }

        public PatternResult Find(Object image, ROI findRoi)
        {
            // This finder does not support searching with a caller-supplied ROI.
            throw new NotSupportedException();
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilEdge.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            // Returns the raw context id, which remains owned and freed by this object.
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            MilEdge.Draw(patternResult, cameraDisplay as MilCommon.IMilCameraDisplay);
        }

        public Bitmap GetThumbnail()
        {
            return ThumbnailUtil.GetDefaultImage();
        }

        public void Dispose()
        {
            FreeContexts();
        }

        private void FreeContexts()
        {
            MilEdge.FreeContext(_contextId);
            MilEdge.FreeContext(_resultContextId);

            _contextId = MIL.M_NULL;
            _resultContextId = MIL.M_NULL;
        }

        internal EdgeParamExt LoadParamExt()
        {
            return EdgeParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(EdgeParamExt edgeParamExt)
        {
            return EdgeParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), edgeParamExt);
        }
    }
}
