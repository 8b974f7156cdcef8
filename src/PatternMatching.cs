/*
 * Wraps one MIL pattern-matching model for a pattern slot. It holds a model context, a result
 * context and a PmParamExt with the find ROI, and stores both the .mpat file and PmParamExt.json
 * in the slot's sub-pattern directory. The constructor loads the .mpat when it exists and
 * otherwise creates an empty context. When a model is loaded without a JSON file, the find ROI
 * stored in the .mpat is moved into PmParamExt, cleared from the context, and both files are
 * saved. Find uses that ROI by default and, when there are matches, builds fixture data from the
 * first match.
 */
using Aurora.Api;
using MilCommon;
using Matrox.MatroxImagingLibrary;
using System;
using System.Collections.Generic;
using System.Drawing;
using VisionCommon;

namespace MilPattern
{
    public class PatternMatching : PatternBase, IPatternFinder, IPatternTrain, IPatternMask, IDisposable
    {
        private Logger _logger;
        public string FILE_EXT_PATTERN { get; set; } = ".mpat";
        private PatternInfo _patternInfo;
        /// <summary>
        /// Stays null until Load or Create succeeds; GetFindROI, Find and GetRunParam dereference
        /// it, which is why the constructor always runs one of them.
        /// </summary>
        private PmParamExt _paramExt = null;
        /// <summary>
        /// M_NULL means no context; FreeContexts resets both handles to it.
        /// </summary>
        private MIL_ID _contextId = MIL.M_NULL;
        private MIL_ID _resultContextId = MIL.M_NULL;

        #region 생성자 & 초기화

        public PatternMatching(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Logger($"PatternMatching_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // Load returns nonzero only when the .mpat file is missing, and Create then supplies
            // an untrained context so later calls have a handle.
            if (Load() != 0)
            {
                Create();
            }
        }

        #endregion

        #region Pattern Getters

        public string GetPatternFilePath()
        {
            // The path is the sub-pattern directory plus "Pattern" and FILE_EXT_PATTERN, so
            // changing that property changes which file later Load and Save calls use.
            return System.IO.Path.Combine(
                PatternConstants.GetSubPatternDirPath(_patternInfo), "Pattern" + FILE_EXT_PATTERN);
        }

        public int Load()
        {
            string filePath = GetPatternFilePath();

            if (!System.IO.File.Exists(filePath))
            {
                _logger.I($"Pattern File does NOT exist : {filePath}");
                // Returns before touching the contexts, so any existing ones stay in place.
                return -14000;
            }

            // Frees the current contexts before replacing them, so reloading does not leave the
            // old handles allocated.
            FreeContexts();

            _contextId = MilPatternMatching.LoadContext((MIL_ID)_patternInfo.MilSystemId, filePath);
            _resultContextId = MilPatternMatching.CreateResultContext(_contextId);

            // LoadParamExt gives a default instance when the JSON file is missing, and
            // ExtractFindRoiFromMpat relies on this because it writes into _paramExt.
            _paramExt = LoadParamExt();

            ExtractFindRoiFromMpat();

            return 0;
        }

        private void ExtractFindRoiFromMpat()
        {
            // Runs only when no JSON file exists yet; later loads keep the ROI already saved in
            // the JSON.
            if (!IsParamExtExist())
            {
                _logger.I($"Extract Find ROI : {_patternInfo}");
                ROI findRoi = MilPatternMatching.GetFindRoiFromMpat(_contextId);

                _logger.I($"findRoiMpat : {findRoi}");
                // Cloned so _paramExt does not share the ROI object returned from the context.
                _paramExt.FindROI = findRoi.Clone() as ROI;

                // Clearing the ROI in the context and then saving writes the JSON file, so the
                // next Load finds it and skips this extraction.
                MilPatternMatching.ClearFindRoi(_contextId);
                Save();
            }
        }

        public int Save()
        {
            string filePath = GetPatternFilePath();
            string dirPath = System.IO.Path.GetDirectoryName(filePath);

            if (!System.IO.Directory.Exists(dirPath))
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }

            // Writes the JSON first; only SaveContext's result is returned, and SaveParamExt's
            // return value is not checked.
            SaveParamExt(_paramExt);
            return MilPatternMatching.SaveContext(_contextId, filePath);
        }

        public int Create()
        {
            FreeContexts();

            _contextId = MilPatternMatching.CreateContext((MIL_ID)_patternInfo.MilSystemId);
            _resultContextId = MilPatternMatching.CreateResultContext(_contextId);
            // A fresh context still picks up an existing JSON file, so a saved find ROI survives
            // Create.
            _paramExt = LoadParamExt();

            return 0;
        }

        public int Remove()
        {
            // Both handles are left as M_NULL afterwards, so Load or Create must run before the
            // object is used again.
            FreeContexts();

            string filePath = GetPatternFilePath();
            string dirPath = System.IO.Path.GetDirectoryName(filePath);

            if (System.IO.Directory.Exists(dirPath))
            {
                // Deletes the whole sub-pattern directory recursively, JSON file included.
                System.IO.Directory.Delete(dirPath, true);
            }

            return 0;
        }

        #endregion

        #region IPatternFinder

        /// <summary>
        /// find 시, 사용하는 run param. train param 과는 분리되어 있음
        /// </summary>
        /// <returns></returns>
        public ROI GetFindROI()
        {
            // Returns a copy, so callers cannot change the stored ROI through it.
            return _paramExt.FindROI.Clone() as ROI;
        }

        public int SetFindROI(ROI findRoi)
        {
            if (ROI.IsNullOrEmpty(findRoi))
            {
                // A null or empty ROI is rejected and the stored ROI is left unchanged.
                return -1000000;
            }

            _paramExt.FindROI = findRoi.Clone() as ROI;

            return 0;
        }

        public IRunParam GetRunParam()
        {
            var runParam = MilPatternMatching.GetRunParam(_contextId);
            // Combines the MIL run parameters with a copy of PmParamExt, so edits to the returned
            // object take effect only through SetRunParam.
            runParam.PmParamExt = _paramExt.Clone() as PmParamExt;
            return runParam;
        }

        public int SetRunParam(IRunParam runParam)
        {
            // The argument must be a PatternMatchingRunParam; _paramExt is replaced before the MIL
            // parameters are applied, whatever SetRunParam returns.
            _paramExt = ((PatternMatchingRunParam)runParam).PmParamExt.Clone() as PmParamExt;
            return MilPatternMatching.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            return Find(image, _paramExt.FindROI.Clone() as ROI);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            // image must be a MIL_ID passed as object, because it is cast back here.
            var patternResult = MilPatternMatching.Find(_contextId, _resultContextId, (MIL_ID)image, findRoi);
            var results = patternResult.Results as List<PatternMatchingResult>;

            // When Results is not a List<PatternMatchingResult> or is empty, no fixture data is
            // attached.
            if (results?.Count > 0)
            {
                var originCross = MilPatternMatching.GetFixtureOrigin(_contextId);
                // Fixture data comes from the first match, with the offset taken from the model's
                // fixture origin; for example, a match at (120, 80) with origin (100, 50) gives
                // offset (20, 30).
                patternResult.MoreInfo = new FixtureResult()
                {
                    Origin = results[0].ImagePosition.Clone() as ImagePoint,
                    Offset = (results[0].ImagePosition - originCross.Origin) as ImagePoint,
                    Rotation = results[0].Angle.Clone() as Angle,
                };
            }

            return patternResult;
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilPatternMatching.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay,
            bool isFixturePattern = false)
        {
            // The train ROI is queued before the match graphics.
            DrawTrainROI(patternResult, cameraDisplay as IMilCameraDisplay, isFixturePattern);
            MilPatternMatching.Draw(patternResult, cameraDisplay as IMilCameraDisplay, isFixturePattern);
        }

        private void DrawTrainROI(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            var trainParam = GetTrainParam() as PatternMatchingTrainParam;

            if (patternResult.Status != eFoundStatus.NG)
            {
                foreach (BaseResult baseResult in patternResult.Results)
                {
                    var prResult = baseResult as PatternMatchingResult;
                    // Each match moves the train ROI by the match's offset from the train origin
                    // and rotates it about the match position; for example, origin (100, 50), ROI
                    // centre (110, 60) and match (200, 150) give offset (100, 100) and centre
                    // (210, 160) before rotation.
                    var trainROIOffset = prResult.ImagePosition - trainParam.TrainOrigin.Origin;
                    var trainROIImagePos = trainParam.TrainRoi.Center + trainROIOffset as ImagePoint;
                    var trainROIRotatedImagePos = MathUtil.Rotate(trainROIImagePos, -prResult.Angle,
                        prResult.ImagePosition) as ImagePoint;

                    var roi = new ROI(trainROIRotatedImagePos, trainParam.TrainRoi.Width, trainParam.TrainRoi.Height,
                        prResult.Angle);

                    var color = GraphicColors.GetTrainRoiColor(patternResult.Status, isFixturePattern);
                    milCameraDisplay.AddPatternResultFindRoi(color, roi);
                }
            }
            else
            {
                var color = GraphicColors.NG;
                // With an NG status, no match positions are used and the train ROI is drawn where
                // it was trained, in the NG colour.
                milCameraDisplay.AddPatternResultFindRoi(color, trainParam.TrainRoi);
            }
        }
        #endregion

        #region IPatternTrain

        public Bitmap GetThumbnail()
        {
            var defaultImage = ThumbnailUtil.GetDefaultImage();

            // An untrained model returns the default image without reading any MIL model image.
            if (!IsTrained())
            {
                return defaultImage;
            }

            MIL_ID tempImage = MIL.M_NULL;

            try
            {
                tempImage = MilPatternMatching.GetColorModelImage(_contextId);

                // draws mask image on the color model image
                DrawMaskImage(tempImage);

                return MilEnvironment.ConvertToBitmap(tempImage);
            }
            catch (Exception ex)
            {
                _logger.FuncE(ex.Message);
            }
            finally
            {
                // The model image is freed after conversion, both on success and on exception.
                MilEnvironment.FreeImage(tempImage);
            }

            // Reached only when an exception was logged, so the default image is the fallback.
            return defaultImage;
        }

        public bool IsTrained()
        {
            return MilPatternMatching.HasModel(_contextId);
        }

        public ITrainParam GetTrainParam()
        {
            return MilPatternMatching.GetTrainParam(_contextId);
        }

        public int Train(ITrainParam trainParam)
        {
            return MilPatternMatching.Train(_contextId, trainParam);
        }

        public MIL_ID GetGrayModelImage()
        {
            return MilPatternMatching.GetGrayModelImage(_contextId);
        }

        public MIL_ID GetColorModelImage()
        {
            return MilPatternMatching.GetColorModelImage(_contextId);
        }

        public MIL_ID GetMaskImage()
        {
            return MilPatternMatching.GetMaskImage(_contextId);
        }

        public void DrawMaskImage(MIL_ID overlayId)
        {
            MilPatternMatching.DrawMaskImage(_contextId, overlayId);
        }

        public int SetMaskImage(MIL_ID maskImage)
        {
            return MilPatternMatching.SetMaskImage(_contextId, maskImage);
        }

        public int SetTrainOrigin(Cross trainOriginInModel)
        {
            return MilPatternMatching.SetTrainOrigin(_contextId, trainOriginInModel);
        }

        #endregion

        #region IDispose

        public void Dispose()
        {
            FreeContexts();
        }

        private void FreeContexts()
        {
            // Both handles are set to M_NULL afterwards, so a second call, such as Dispose after
            // Remove, passes M_NULL handles.
            MilPatternMatching.FreeContext(_contextId);
            MilPatternMatching.FreeContext(_resultContextId);
            _contextId = MIL.M_NULL;
            _resultContextId = MIL.M_NULL;
        }

        #endregion

        #region For Test

        internal bool IsParamExtExist()
        {
            // These helpers all resolve the same sub-pattern directory that the .mpat path uses.
            return PmParamExt.Exists(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal PmParamExt LoadParamExt()
        {
            return PmParamExt.Load(PatternConstants.GetSubPatternDirPath(_patternInfo));
        }

        internal int SaveParamExt(PmParamExt pmParamExt)
        {
            return PmParamExt.Save(PatternConstants.GetSubPatternDirPath(_patternInfo), pmParamExt);
        }

        public MIL_ID GetContextId()
        {
            return _contextId;
        }

        public MIL_ID GetResultContextId()
        {
            return _resultContextId;
        }

        public Cross GetTrainOrigin()
        {
            return MilPatternMatching.GetFixtureOrigin(_contextId);
        }

        public int GetFindNumber()
        {
            // Reads the find number from the context each time rather than caching it.
            var runParam = MilPatternMatching.GetRunParam(_contextId);
            return runParam.FindNumber;
        }

        #endregion
    }

    /// <summary>
    /// Holds the find ROI outside the .mpat file and persists it as indented JSON in the pattern's
    /// directory; Clone copies the ROI, so copies do not share it.
    /// </summary>
    public class PmParamExt : ICloneable
    {
        private const string FILE_NAME = "PmParamExt.json";

        public ROI FindROI { get; set; } = new ROI();

        public PmParamExt()
        {
        }

        public PmParamExt(ROI findRoi)
        {
            // The ROI is cloned, so later changes to the caller's object do not reach this
            // instance.
            FindROI = findRoi.Clone() as ROI;
        }
        public object Clone()
        {
            var pmParamExt = new PmParamExt();
            pmParamExt.FindROI = this.FindROI.Clone() as ROI;
            return pmParamExt;
        }

        #region EXT

        internal static bool Exists(string dirPath)
        {
            var filePath = System.IO.Path.Combine(dirPath, FILE_NAME);
            return System.IO.File.Exists(filePath);
        }

        internal static PmParamExt Load(string dirPath)
        {
            var filePath = System.IO.Path.Combine(dirPath, FILE_NAME);

            if (System.IO.File.Exists(filePath))
            {
                // A missing file yields a new instance with a default ROI instead of an error.
                return Newtonsoft.Json.JsonConvert.DeserializeObject(System.IO.File.ReadAllText(filePath), typeof(PmParamExt)) as PmParamExt;
            }
            else
                return new PmParamExt();
        }

        internal static int Save(string dirPath, PmParamExt pmParamExt)
        {
            var filePath = System.IO.Path.Combine(dirPath, FILE_NAME);

            if (!System.IO.Directory.Exists(dirPath))
            {
                System.IO.Directory.CreateDirectory(dirPath);
            }

            // File.Create overwrites any existing file, and the writers are disposed in order, so
            // the JSON is flushed before returning.
            using (var fs = System.IO.File.Create(filePath))
            using (var sw = new System.IO.StreamWriter(fs))
            using (var jw = new Newtonsoft.Json.JsonTextWriter(sw))
            {
                jw.Formatting = Newtonsoft.Json.Formatting.Indented;
                jw.Indentation = 2;

                var serializer = new Newtonsoft.Json.JsonSerializer();
                serializer.Serialize(jw, pmParamExt);
            }

            // Always returns 0; I/O and serialization errors propagate as exceptions instead.
            return 0;
        }

        #endregion
    }
}
