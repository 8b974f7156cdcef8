/*
 * Keeps one MIL measurement context for a multi-line finding pattern, linked to a PatternInfo that
 * supplies the MIL system and the sub-pattern directory. The constructor loads Pattern.mrk from
 * that directory or, if that fails, creates a new line context through MilMeasureLine. Settings,
 * finding and find-ROI access pass the stored handle to MilMeasureLine or MilMeasureCommon, and
 * each method that replaces or drops the handle frees it first. Drawing takes each found line from
 * the result context that its own LineFinderResult carries.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

namespace MilPattern
{
    public class MultiLineFinder : PatternBase, IPatternFinder, IDisposable
    {
        private Aurora.Api.Logger _logger;
        public string FILE_EXT_PATTERN { get; set; } = ".mrk";

        /// <summary>
        /// Handle of the measurement context. It is M_NULL after FreeContexts until Load or Create
        /// assigns a new one.
        /// </summary>
        private MIL_ID _contextId = MIL.M_NULL;

        private PatternInfo _patternInfo;

        public MultiLineFinder(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Aurora.Api.Logger($"LineFinder_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // Any non-zero result, such as a missing file, leads to a fresh line context.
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
            string filePath = GetPatternFilePath();

            // A missing file returns the error code and keeps the existing context.
            if (!File.Exists(filePath))
            {
                _logger.I($"Pattern File does NOT exist : {filePath}", "Load");

                return (int)eRESULT.RESULT_ERR_LOAD_FILE;
            }

            // The old handle is freed before it is overwritten, because FreeContexts only reaches
            // the handle held in the field.
            FreeContexts();
            _contextId = MilMeasureCommon.LoadContext(_patternInfo.MilSystemId, filePath);

            return 0;
        }

        public int Save()
        {
            string filePath = GetPatternFilePath();

            string dirPath = Path.GetDirectoryName(filePath);
            // The sub-pattern directory is created on demand when this is the first save.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            return MilMeasureCommon.SaveContext(_contextId, filePath);
        }

        public int Create()
        {
            FreeContexts();
            _contextId = MilMeasureLine.CreateContext(_patternInfo.MilSystemId);
            return 0;
        }

        public int Remove()
        {
            // After Remove, _contextId stays M_NULL until Load or Create runs again.
            FreeContexts();

            string filePath = GetPatternFilePath();

            string dirPath = Path.GetDirectoryName(filePath);
            if (Directory.Exists(dirPath))
            {
                // The recursive delete removes the whole sub-pattern directory.
                Directory.Delete(dirPath, true);
            }

            return 0;
        }

        public ROI GetFindROI()
        {
            return MilMeasureCommon.GetFindROI(_contextId);
        }

        public int SetFindROI(ROI findRoi)
        {
            return MilMeasureCommon.SetFindROI(_contextId, findRoi);
        }

        public IRunParam GetRunParam()
        {
            return MilMeasureLine.GetRunParam(_contextId);
        }

        public int SetRunParam(IRunParam runParam)
        {
            return MilMeasureLine.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            // The cast requires image to hold a MIL_ID image buffer handle.
            return MilMeasureLine.Find(_contextId, (MIL_ID)image);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            return MilMeasureLine.Find(_contextId, (MIL_ID)image, findRoi);
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilMeasureLine.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            // Results are drawn in parallel. Each entry must be a LineFinderResult, and only
            // entries with OK status are drawn.
            Parallel.ForEach(patternResult.Results, baseResult =>
            {
                var result = baseResult as LineFinderResult;
                if(result.Status == eFoundStatus.OK)
                {
                    // Drawing uses the ContextId carried by the result, not _contextId, so that
                    // value must hold a MIL_ID.
                    MilMeasureLine.Draw((MIL_ID)result.ContextId, cameraDisplay as IMilCameraDisplay);
                    MilMeasureLine.DrawTextForMulti(result, cameraDisplay as IMilCameraDisplay);
                }
            });
        }

        public System.Drawing.Bitmap GetThumbnail()
        {           
            MIL_ID thumbnailBuffer = MIL.M_NULL;

            try
            {
                ImageSize imageSize = ThumbnailUtil.GetImageSize();

                thumbnailBuffer = MilEnvironment.GetCompatibleImageBuffer(imageSize, _patternInfo.MilSystemId);
                MilEnvironment.ClearImage(thumbnailBuffer);

                ROI findRoi = GetFindROI();
                ImagePoint imageCenter = MilEnvironment.GetImageCenter(thumbnailBuffer);

                // Draws one rectangle 1 pixel wide through the centre, 1.2 times the buffer
                // height, so it runs past the top and bottom edges before it is rotated to the
                // find ROI angle.
                MIL.MgraRectAngle(MIL.M_DEFAULT, thumbnailBuffer, imageCenter.X, imageCenter.Y,
                               1, imageSize.Height * 1.2, 0, 130);

                MIL.MimRotate(thumbnailBuffer, thumbnailBuffer,
                    findRoi.Angle.Degree, MIL.M_DEFAULT, MIL.M_DEFAULT,
                    MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_NEAREST_NEIGHBOR);

                // The bitmap is built before the finally block frees the MIL buffer.
                return MilEnvironment.ConvertToBitmap(thumbnailBuffer);
            }
            catch (Exception e)
            {
                _logger.FuncE(e.Message, "GetThumbnail");
            }
            finally
            {
                MilEnvironment.FreeImage(thumbnailBuffer);
            }
            // Reached only after a caught and logged exception, so the caller gets the default
            // image instead of null.
            return ThumbnailUtil.GetDefaultImage();
        }

        public void Dispose()
        {
            FreeContexts();
        }

        private void FreeContexts()
        {
            MilMeasureCommon.FreeContext(_contextId);
            _contextId = MIL.M_NULL;
        }
    }
}
