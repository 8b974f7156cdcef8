/*
 * Wraps a MIL blob-analysis context as a pattern finder. Each instance owns a blob context, a
 * matching result context and a BlobParamExt of search ROI and area limits, all kept in the
 * pattern's sub-directory. Construction restores a saved context or, failing that, allocates an
 * empty one; Load, Create and Remove release the held contexts first. Find hands the whole image,
 * the ROI and the settings to MilBlob. The run parameters given to callers consist only of those
 * settings.
 */
namespace MilPattern
{
    using System;
    using System.Drawing;
    using System.IO;
    using Matrox.MatroxImagingLibrary;
    using MilCommon;
    using VisionCommon;
    using Aurora.Api;
    using VisionCommonUI;

    public class Blob : PatternBase, IPatternFinder, IDisposable
    {
        public string FILE_EXT_PATTERN { get; set; } = ".mblob";

        private Logger _logger;
        private PatternInfo _patternInfo;
        private BlobParamExt _paramExt = null;
        private MIL_ID _contextId = MIL.M_NULL;
        private MIL_ID _resultContextId = MIL.M_NULL;

        public Blob(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger($"Blob_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // A missing context file yields -14000 from Load, so an empty context is created
            // instead.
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

            FreeContexts();

            _contextId = MilBlob.LoadContext((MIL_ID)_patternInfo.MilSystemId, patternFilePath);
            _resultContextId = MilBlob.CreateResultContext(_contextId);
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

            // The JSON settings are written before the MIL context, and the method returns
            // whatever MilBlob.SaveContext reports.
            SaveParamExt(_paramExt);

            return MilBlob.SaveContext(_contextId, patternFilePath);
        }

        public int Create()
        {
            FreeContexts();

            _contextId = MilBlob.CreateContext((MIL_ID)_patternInfo.MilSystemId);
            _resultContextId = MilBlob.CreateResultContext(_contextId);
            // Settings are read from disk even for a new context, which gives defaults when no
            // JSON file exists.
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
                // Removes the sub-pattern directory recursively, taking both the context file and
                // the JSON settings with it.
                Directory.Delete(directoryPath, true);
            }

            return 0;
        }

        public ROI GetFindROI()
        {
            // Returns a copy, so callers must go through SetFindROI to change the search area.
            return _paramExt.FindROI.Clone() as ROI;
        }

        public int SetFindROI(ROI findRoi)
        {
            if (ROI.IsNullOrEmpty(findRoi))
            {
                return -1000000;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;
            return 0;
        }

        public IRunParam GetRunParam()
        {
            // Nothing is read back from the MIL context; the returned parameters hold only a copy
            // of the stored settings.
            BlobRunParam param = new BlobRunParam();
            param.BlobParamExt = _paramExt.Clone() as BlobParamExt;
            return param;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // The settings are copied before being applied, so the caller's object stays
            // independent of the stored one.
            _paramExt = ((BlobRunParam)runParam).BlobParamExt.Clone() as BlobParamExt;

            return MilBlob.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            // Passes a copy of the stored ROI, whereas the overload below passes the caller's ROI
            // as given.
            return MilBlob.Find(_contextId, _resultContextId, (MIL_ID)image, _paramExt.FindROI.Clone() as ROI, _paramExt);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            return MilBlob.Find(_contextId, _resultContextId, (MIL_ID)image, findRoi, _paramExt);
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilBlob.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            MilBlob.Draw(patternResult, cameraDisplay as IMilCameraDisplay);
        }

        public Bitmap GetThumbnail()
        {
            return ThumbnailImage.Blob();
        }

        public void Dispose()
        {
            // Only the MIL contexts are released; the settings object stays in memory.
            FreeContexts();
        }

        private void FreeContexts()
        {
            MilBlob.FreeContext(_contextId);
            MilBlob.FreeContext(_resultContextId);
            _contextId = MIL.M_NULL;
            _resultContextId = MIL.M_NULL;
        }

        internal BlobParamExt LoadParamExt()
        {
            return BlobParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(BlobParamExt blobParamExt)
        {
            return BlobParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), blobParamExt);
        }
    }
}
