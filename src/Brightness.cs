/*
 * Implements a brightness check as a pattern finder whose whole state is one BrightnessParamExt
 * kept in the sub-pattern directory. The constructor tries Load and falls back to Create, and both
 * fill the parameters from that directory's JSON file or from defaults. The ROI and run-parameter
 * accessors hand out and take in clones, so callers never share the stored object. Find passes the
 * stored parameters to MilBrightness, and Save, Load and Remove all work on the directory that
 * GetPatternFilePath derives from the pattern info.
 */
using System.Drawing;

namespace MilPattern
{
    using Matrox.MatroxImagingLibrary;
    using System;
    using System.IO;
    using VisionCommon;
    using VisionCommonUI;
    using Aurora.Api;

    public class Brightness : PatternBase, IPatternFinder
    {

        private Logger _logger;
        /// <summary>
        /// Identifies the sub-pattern; every directory and file path used by this class is derived
        /// from it.
        /// </summary>
        private PatternInfo _patternInfo;

        /// <summary>
        /// It has no initial value here, so until it is set the pattern file name is just
        /// "Pattern".
        /// </summary>
        public string FILE_EXT_PATTERN { get; set; }

        /// <summary>
        /// Stays null until the constructor's Load or Create runs; every ROI, run-parameter and
        /// Find call reads it.
        /// </summary>
        private BrightnessParamExt _paramExt = null;

        public Brightness(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger($"Brightness_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // Load fails when the pattern file is absent, and Create then still gives _paramExt a
            // value, so later calls do not meet null.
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
                // Returned instead of OK; InitContext checks only that the result is nonzero.
                return -14000;
            }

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

            // Only the parameter JSON is written, and its return code becomes the result of Save.
            return SaveParamExt(_paramExt);
        }

        public int Create()
        {
            _paramExt = LoadParamExt();

            return Constants.RetCode.OK;
        }

        public int Remove()
        {
            string filePath = GetPatternFilePath();
            var dirPath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirPath))
            {
                // The recursive delete removes the whole sub-pattern directory, including the
                // parameter file.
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
                // A null or empty ROI is rejected with this code, and the stored ROI is left
                // unchanged.
                return -1000000;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;
            return Constants.RetCode.OK;
        }

        public IRunParam GetRunParam()
        {
            var runParam = new BrightnessRunParam();

            // A copy is returned, so edits to it take effect only when they are passed back
            // through SetRunParam.
            runParam.BrightnessParamExt = _paramExt.Clone() as BrightnessParamExt;

            return runParam;
        }

        public int SetRunParam(IRunParam runParam)
        {
            _paramExt = (runParam as BrightnessRunParam).BrightnessParamExt.Clone() as BrightnessParamExt;

            return 0;
        }

        public PatternResult Find(Object image)
        {
           // The stored ROI is cloned so the search cannot alter it; an empty ROI makes
           // MilBrightness measure around the image center.
           return  MilBrightness.Find((MIL_ID)image, _paramExt.FindROI.Clone() as ROI, _paramExt);
        }

        public PatternResult Find(Object image, ROI findRoi)
        {
          // The caller's ROI is used as given, together with the stored limits.
          return MilBrightness.Find((MIL_ID)image, findRoi, _paramExt);
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilBrightness.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            throw new NotSupportedException();
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
           MilBrightness.Draw(patternResult,cameraDisplay as MilCommon.IMilCameraDisplay);
        }

        public Bitmap GetThumbnail()
        {
            return ThumbnailImage.Brightness();
        }

        public void Dispose()
        {           
        }

        internal BrightnessParamExt LoadParamExt()
        {
            return BrightnessParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(BrightnessParamExt brightnessParamExt)
        {
            return BrightnessParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), brightnessParamExt);
        }


    }
}
