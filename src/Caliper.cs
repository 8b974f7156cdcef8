/*
 * Keeps one MIL measurement context for a width-measuring caliper pattern, linked to a PatternInfo
 * that supplies the MIL system and the sub-pattern directory. The constructor tries to load
 * Pattern.mrk from that directory and falls back to a new width context, so the object holds a
 * context once it is built. Load, Create, Remove and Dispose free the current handle before they
 * replace or drop it. Find-ROI access, run parameters, finding and drawing pass the stored handle
 * to MilMeasureCommon or MilMeasureWidth.
 */
using System;
using System.Drawing;
using System.IO;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

namespace MilPattern
{
    public class Caliper : PatternBase, IPatternFinder, IDisposable
    {
        private Aurora.Api.Logger _logger;
        public string FILE_EXT_PATTERN { get; set; } = ".mrk";

        /// <summary>
        /// Handle of the measurement context. It is M_NULL after FreeContexts until Load or Create
        /// assigns a new one.
        /// </summary>
        private MIL_ID _contextId = MIL.M_NULL;

        private PatternInfo _patternInfo;

        public Caliper(PatternInfo patternInfo)
        {
            _patternInfo = patternInfo;
            _logger = new Aurora.Api.Logger($"Caliper_{patternInfo.GetPatternIndex()}");
            InitContext();
        }

        private void InitContext()
        {
            // Any non-zero result, such as a missing pattern file, leads to a fresh context from
            // Create.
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

            // A missing file returns the error code without freeing the existing context, so the
            // current settings stay in use.
            if (!File.Exists(filePath))
            {
                _logger.I($"Pattern File does NOT exist : {filePath}", "Load");

                return (int)eRESULT.RESULT_ERR_LOAD_FILE;
            }

            // The old handle is freed before it is overwritten, because FreeContexts only ever
            // sees the handle held in the field.
            FreeContexts();
            _contextId = MilMeasureCommon.LoadContext(_patternInfo.MilSystemId, filePath);


            return 0;
        }

        public int Save()
        {
            string filePath = GetPatternFilePath();

            string dirPath = Path.GetDirectoryName(filePath);
            // Save can be the first write for this pattern, so the sub-pattern directory is
            // created on demand.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            return MilMeasureCommon.SaveContext(_contextId, filePath);
        }

        public int Create()
        {
            FreeContexts();
            _contextId = MilMeasureWidth.CreateContext(_patternInfo.MilSystemId);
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
                // The recursive delete removes the whole sub-pattern directory, not only
                // Pattern.mrk.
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
            return MilMeasureWidth.GetRunParam(_contextId);
        }

        public int SetRunParam(IRunParam runParam)
        {
            return MilMeasureWidth.SetRunParam(_contextId, runParam);
        }

        public PatternResult Find(object image)
        {
            return MilMeasureWidth.Find(_contextId, (MIL_ID)image);
        }

        public PatternResult Find(object image, ROI findRoi)
        {
            return MilMeasureWidth.Find(_contextId, (MIL_ID)image, findRoi);
        }

        public PatternResult GetNotFoundPatternResult()
        {
            return MilMeasureWidth.GetNotFoundPatternResult();
        }

        public object GetTool()
        {
            return _contextId;
        }

        public void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            MilMeasureWidth.Draw(_contextId,patternResult, cameraDisplay as IMilCameraDisplay);
        }

        public Bitmap GetThumbnail()
        {
            MIL_ID thumbnailBuffer = MIL.M_NULL;

            try
            {
                ImageSize imageSize = ThumbnailUtil.GetImageSize();

                thumbnailBuffer = MilEnvironment.GetCompatibleImageBuffer(imageSize, _patternInfo.MilSystemId);
                MilEnvironment.ClearImage(thumbnailBuffer);

                ROI findRoi = GetFindROI();                
                ImagePoint imageCenter = MilEnvironment.GetImageCenter(thumbnailBuffer);

                ImagePoint[] subCenters = new ImagePoint[] {
                    new ImagePoint(5,0),
                    new ImagePoint(-5, 0)
                };

                // Draws two rectangles 1 pixel wide, at the centre shifted 5 px left and right,
                // each 1.2 times the buffer height so they run past the top and bottom edges. For
                // example, with centre X 50 they sit at X 55 and 45.
                for (int i = 0; i < 2; i++)
                {
                    MIL.MgraRectAngle(MIL.M_DEFAULT, thumbnailBuffer, imageCenter.X + subCenters[i].X, imageCenter.Y + subCenters[i].Y,
                               1, imageSize.Height * 1.2, 0, 130);
                }

                // Rotates in place by the find ROI angle so the pair follows the ROI orientation.
                // Nearest-neighbour interpolation adds no blended pixel values.
                MIL.MimRotate(thumbnailBuffer, thumbnailBuffer,
                    findRoi.Angle.Degree, MIL.M_DEFAULT, MIL.M_DEFAULT,
                    MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_NEAREST_NEIGHBOR);

                // The bitmap is built here, before the finally block frees the MIL buffer.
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
            // Reached only after an exception was caught and logged, so the caller gets the
            // default image instead of null.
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
