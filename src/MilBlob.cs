/*
 * Runs MIL blob analysis for the blob finder. It allocates, restores, saves and frees blob
 * contexts and result buffers, and turns blob results into PatternResult entries. Find converts a
 * color image to a temporary gray copy, and FindInternal then analyzes either the whole image or a
 * crop of the search ROI, timing the run. ExtractResults drops blobs outside the area range,
 * shifts each center of gravity back into full-image coordinates and measures its offset from the
 * image center. Draw marks each found blob with a cross and a text label.
 */
namespace MilPattern
{
    using Aurora.Api;
    using Aurora.Api.DataType;
    using Matrox.MatroxImagingLibrary;
    using MilCommon;
    using System;
    using System.Collections.Generic;
    using VisionCommon;

    internal static class MilBlob
    {
        private static Logger _Logger = new Logger(typeof(MilBlob).Name);

        public static MIL_ID CreateContext(MIL_ID milSystem)
        {
            //To allocate a blob analysis context buffer.
            MIL_ID contextId = MIL.M_NULL;
            // The returned id is owned by the caller and is released through FreeContext.
            MIL.MblobAlloc(milSystem, MIL.M_DEFAULT, MIL.M_DEFAULT, ref contextId);
            return contextId;
        }

        public static MIL_ID LoadContext(MIL_ID milSystem, string filePath)
        {
            //To load a blob analysis context buffer.
            MIL_ID contextId = MIL.M_NULL;
            MIL.MblobRestore(filePath, milSystem, MIL.M_DEFAULT, ref contextId);
            return contextId;
        }

        public static int SaveContext(MIL_ID contextId, string filePath)
        {
            // Nothing is written for an M_NULL context or a null path; the error code is returned
            // instead.
            if (contextId != MIL.M_NULL && filePath != null)
            {
                //To save blob analysis context to a file.
                MIL.MblobSave(filePath, contextId, MIL.M_DEFAULT);
                return 0;
            }

            return -1000000;
        }

        public static void FreeContext(MIL_ID contextId)
        {
            if (contextId != MIL.M_NULL)
            {
                //To free a blob analysis context buffer.
                MIL.MblobFree(contextId);
            }
        }

        public static MIL_ID CreateResultContext(MIL_ID contextId)
        {
            // The result buffer is allocated on the same system that owns the context.
            MIL_ID system = GetSystemOfContext(contextId);
            return MIL.MblobAllocResult(system, MIL.M_DEFAULT, MIL.M_DEFAULT, MIL.M_NULL);
        }

        private static MIL_ID GetSystemOfContext(MIL_ID contextId)
        {
            return (MIL_ID)MIL.MblobInquire(contextId, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
        }

        public static int SetRunParam(MIL_ID contextId, IRunParam runParam)
        {
            // Enables the features the blob run computes, including the binary center of gravity
            // that ExtractResults reads later; the numeric selectors are passed as they stand.
            MIL.MblobControl(contextId, MIL.M_BOX, MIL.M_ENABLE);
            MIL.MblobControl(contextId, 128, MIL.M_ENABLE);
            MIL.MblobControl(contextId, 209, MIL.M_ENABLE);
            MIL.MblobControl(contextId, MIL.M_CENTER_OF_GRAVITY + MIL.M_BINARY, MIL.M_ENABLE);
            MIL.MblobControl(contextId, MIL.M_IDENTIFIER_TYPE, 4096);
            MIL.MblobControl(contextId, MIL.M_FOREGROUND_VALUE, 128);
            return 0;
        }

        public static PatternResult Find(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi, BlobParamExt paramExt)
        {
            if (MilEnvironment.IsColorImage(image) == false)
            {
                return FindInternal(contextId, resultContextId, image, findRoi, paramExt);
            }

            // The gray copy is freed in the finally block whether the search returns or throws.
            MIL_ID grayImage = MilEnvironment.ConvertToGray(image);
            try
            {
                return FindInternal(contextId, resultContextId, grayImage, findRoi, paramExt);
            }
            finally
            {
                MilEnvironment.FreeImage(grayImage);
            }
        }

        private static PatternResult FindInternal(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi, BlobParamExt paramExt)
        {
            //To start recording runtime.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_RESET, MIL.M_NULL);

            PatternResult patternResult;
            // A null or empty ROI analyzes the full image, and the fresh ROI passed to
            // ExtractResults then supplies the offset through its default Left and Top.
            if (ROI.IsNullOrEmpty(findRoi))
            {
                MIL.MblobCalculate(contextId, image, MIL.M_NULL, resultContextId);
                ImagePoint imageCenter = MilEnvironment.GetImageCenter(image);
                patternResult = ExtractResults(resultContextId, imageCenter, new ROI(), paramExt);
            }
            else
            {
                // The ROI actually cropped is returned, because positions found in the crop must
                // be shifted by that ROI and not by the requested one; null when the search failed.
                ROI croppedFindRoi = FindWithCropImage(contextId, resultContextId, image, findRoi);
                ImagePoint imageCenter = MilEnvironment.GetImageCenter(image);
                // A null ROI from the crop step means an exception was logged, so a not-found
                // result is returned.
                patternResult = croppedFindRoi == null ? GetNotFoundPatternResult() : ExtractResults(resultContextId, imageCenter, croppedFindRoi, paramExt);
            }

            double time = 0.00;
            //To stop recording runtime.
            MIL.MappTimer(MIL.M_DEFAULT, MIL.M_TIMER_READ, ref time);
            // MappTimer reads the seconds elapsed since the reset, and they are converted to
            // milliseconds.
            patternResult.TactTimeInMilliSec = MathUtil.ConvertUnitSecToMilli(time);

            return patternResult;
        }

        private static ROI FindWithCropImage(MIL_ID contextId, MIL_ID resultContextId, MIL_ID image, ROI findRoi)
        {
            MIL_ID cropImage = MIL.M_NULL;
            // Starts as a copy of the request and is replaced by the part inside the image when
            // the ROI reaches outside it, so the crop stays within bounds.
            ROI croppedRoi = findRoi.Clone() as ROI;
            try
            {
                ImageSize imageSize = MilEnvironment.GetImageSize(image);
                if (ROI.IsOutsideImage(findRoi, imageSize))
                {
                    croppedRoi = ROI.FitRoiToImage(findRoi, imageSize);
                }

                cropImage = MilEnvironment.CropImage(image, croppedRoi);
                MIL.MblobCalculate(contextId, cropImage, MIL.M_NULL, resultContextId);
            }
            catch (Exception ex)
            {
                _Logger.E(ex.Message, "FindWithCropImage");
                return null;
            }
            finally
            {
                // This runs on success and on failure, so the crop buffer is released before the
                // method returns.
                MilEnvironment.FreeImage(cropImage);
            }

            return croppedRoi;
        }

        private static PatternResult ExtractResults(MIL_ID contextResult, ImagePoint imageCenter, ROI findRoi, BlobParamExt paramExt)
        {
            var results = new List<BlobResult>();
            MIL_INT numberOfBlobs = 0;
            // With M_EXCLUDE_ONLY and M_OUT_RANGE, blobs whose area lies outside AreaLow to
            // AreaHigh are removed before counting: with 100 and 500, blobs of area 50 or 800 drop
            // out.
            MIL.MblobSelect(contextResult, MIL.M_EXCLUDE_ONLY, MIL.M_AREA, MIL.M_OUT_RANGE, paramExt.AreaLow, paramExt.AreaHigh);
            MIL.MblobGetResult(contextResult, MIL.M_GENERAL, MIL.M_NUMBER + MIL.M_TYPE_MIL_INT, ref numberOfBlobs);

            for (int blobIdx = 0; blobIdx < numberOfBlobs; blobIdx++)
            {
                double area = 0.00;
                double posX = 0.00;
                double posY = 0.00;
                MIL.MblobGetResult(contextResult, MIL.M_BLOB_INDEX(blobIdx), MIL.M_AREA + MIL.M_TYPE_DOUBLE, ref area);
                MIL.MblobGetResult(contextResult, MIL.M_BLOB_INDEX(blobIdx), MIL.M_CENTER_OF_GRAVITY_X + MIL.M_BINARY + MIL.M_TYPE_DOUBLE, ref posX);
                MIL.MblobGetResult(contextResult, MIL.M_BLOB_INDEX(blobIdx), MIL.M_CENTER_OF_GRAVITY_Y + MIL.M_BINARY + MIL.M_TYPE_DOUBLE, ref posY);

                // Centers are in crop coordinates, so the ROI's Left and Top are added: a blob at
                // (20, 30) in a crop at Left 100, Top 50 lands at (120, 80), and with an image
                // center of (320, 240) its offset is (-200, -160).
                ImagePoint foundPos = new ImagePoint(posX + findRoi.Left, posY + findRoi.Top);
                results.Add(new BlobResult(foundPos, (foundPos - imageCenter) as ImagePoint, area));
            }

            // The status is Found only when at least one blob passes the area filter.
            return new PatternResult
            {
                Status = results.Count > 0 ? eFoundStatus.Found : eFoundStatus.NotFound,
                Results = results
            };
        }

        public static PatternResult GetNotFoundPatternResult()
        {
            return new PatternResult
            {
                Status = eFoundStatus.NotFound,
                Results = new List<BlobResult>()
            };
        }

        public static void Draw(PatternResult patternResult, IMilCameraDisplay milCameraDisplay)
        {
            MIL_ID display = 0;
            MIL.MdispInquire(milCameraDisplay.GetMilDisplayId(), MIL.M_OVERLAY_ID, ref display);

            // Nothing is drawn for a result that is not found.
            if (patternResult.Status == eFoundStatus.Found)
            {
                var results = patternResult.Results as List<BlobResult>;
                MIL_INT color = GraphicColors.GetFindResultColor(patternResult.Status, false);
                var crossList = new List<Cross>();
                foreach (var result in results)
                {
                    // The cross, of size 50, is built on a copy of the position, so drawing cannot
                    // move the stored result.
                    Cross cross = new Cross(result.ImagePosition.Clone() as ImagePoint, 50);
                    crossList.Add(cross);
                    milCameraDisplay.SetPatternTracking(cross);
                    milCameraDisplay.AddCross(cross, color);

                    var textList = new List<string>();
                    textList.Add(string.Format("I({0:0.0}, {1:0.0})", result.ImagePosition.X, result.ImagePosition.Y));
                    textList.Add(result.ConvertMaterialPosition());
                    textList.Add(string.Format("Area : {0:0.00}", result.Area));
                    textList.Add($"TactTime : {Math.Round(patternResult.TactTimeInMilliSec)} ms");
                    textList.Add($"ID : {patternResult.PatternIndex.PatternId}_{patternResult.PatternIndex.PatternSubId}");
                    milCameraDisplay.AddTextList(color, new ImagePoint(result.ImagePosition.X, result.ImagePosition.Y), textList);
                }
                // All crosses are passed together here, after each one was also registered for
                // tracking individually.
                milCameraDisplay.DrawPatternTrackings(crossList);
            }
        }
    }
}
