/*
 * Turns a source image into a preprocessed grayscale image by running four stages in a fixed
 * order: filtering, binarization, morphology and custom masking, each driven by one
 * PreProcessingParam. Each stage writes into a destination buffer. When a stage is disabled, it
 * copies its input unchanged, so the chain still produces a full image. GetPreProcessedImage
 * alternates between two buffers and copies each stage's result back into the scratch buffer
 * before the next stage reads it. Filtering and morphology walk up to REPEAT_MAX_COUNT slots in
 * order, and each slot feeds the next through a private scratch buffer.
 */
using MilCommon;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using System.IO;

namespace MilPattern
{
    public class ImgPreProcessor
    {
        /// <summary>
        /// Number of filter and morphology slots scanned; Types and RepeatCounts are indexed 0 to
        /// 4, so each of those arrays needs at least five entries.
        /// </summary>
        private static readonly int REPEAT_MAX_COUNT = 5;

        /// <summary>
        /// 전처리 과정을 거친 최종 이미지를 얻을때는 이 함수를 호출
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="preProcParam"></param>
        /// <returns></returns>
        public static MIL_ID GetPreProcessedImage(MIL_ID srcImage, PreProcessingParam preProcParam)
        {
            // imageBuffer is returned to the caller and not freed here, while temp is freed before
            // returning.
            MIL_ID imageBuffer = MilEnvironment.GetCompatibleGrayImageBuffer(srcImage);
            MIL_ID temp = MilEnvironment.GetCompatibleGrayImageBuffer(srcImage);

            // Filtering writes into temp, and binarization then reads temp and writes into
            // imageBuffer.
            GetFilteredImage(srcImage, temp, preProcParam);
            GetBinarizedImage(temp, imageBuffer, preProcParam);
            // Copying back makes temp hold the binarized result; without it, morphology would read
            // the filtered image that was never binarized.
            MilEnvironment.CopyImage(imageBuffer, temp);
            GetMorphedImage(temp, imageBuffer, preProcParam);
            MilEnvironment.CopyImage(imageBuffer, temp);
            // Masking is the last stage and leaves the final image in imageBuffer.
            GetCustomizeMaskImage(temp, imageBuffer, preProcParam);

            MilEnvironment.FreeImage(temp);

            return imageBuffer;
        }

        /// <summary>
        /// 필터 처리가 된 이미지를 얻을 때 호출한다.
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="dstImage"></param>
        /// <param name="preProcParam"></param>
        /// <returns></returns>
        public static int GetFilteredImage(MIL_ID srcImage, MIL_ID dstImage, PreProcessingParam preProcParam)
        {
            // Skips filtering when it is disabled or its parameters are all zero; the else branch
            // still copies, so dstImage always receives the source.
            if (preProcParam.FilteringEnabled() && !preProcParam.FilParam.IsAllZero())
            {
                // temp holds the running result, so each pass reads temp and writes dstImage, and
                // the same buffer is never both input and output of one call.
                MIL_ID temp = MilEnvironment.GetCompatibleGrayImageBuffer(srcImage);

                MilEnvironment.CopyImage(srcImage, temp);

                for (int i = 0; i < REPEAT_MAX_COUNT; i++)
                {
                    // Slots are applied in index order and None slots are skipped; for example,
                    // Types {Blur, None, Sharpen} with RepeatCounts {2, x, 1} blurs twice and then
                    // sharpens the blurred result once.
                    if (preProcParam.FilParam.Types[i] == eFilteringType.None)
                    {
                        continue;
                    }

                    // A RepeatCount of zero or less runs that slot zero times.
                    for (int j = 0; j < preProcParam.FilParam.RepeatCounts[i]; j++)
                    {
                        MilFiltering.Filtering(temp, dstImage, ConvertToMilId(preProcParam.FilParam.Types[i]));
                        MilEnvironment.CopyImage(dstImage, temp);
                    }
                }

                MilEnvironment.FreeImage(temp);
            }
            else
            {
                // 이펙트 변화가 없어도 복제는 해준다.
                MilEnvironment.CopyImage(srcImage, dstImage);
            }

            return 0;
        }

        /// <summary>
        /// Produces the numeric code that MilFiltering.Filtering switches on: 16 and 32 select its
        /// open and close branches, 65536 its rank branch, and the remaining codes go to
        /// MimConvolve; any type not listed returns the same code as Gaussian.
        /// </summary>
        private static MIL_ID ConvertToMilId(eFilteringType filteringType)
        {
            if (filteringType == eFilteringType.Sharpen)
            {
                return (MIL_ID)9437188;
            }
            else if (filteringType == eFilteringType.Blur)
            {
                return (MIL_ID)9437187;
            }
            else if (filteringType == eFilteringType.Gaussian)
            {
                return (MIL_ID)9437184;
            }
            else if (filteringType == eFilteringType.Median)
            {
                return (MIL_ID)65536;
            }
            else if (filteringType == eFilteringType.Open)
            {
                return (MIL_ID)16;
            }
            else if (filteringType == eFilteringType.Close)
            {
                return (MIL_ID)32;
            }

            return (MIL_ID)9437184;
        }

        /// <summary>
        /// 이진화 처리가 된 이미지를 얻을때는 이 함수를 호출
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="preProcImage"></param>
        /// <param name="preProcParam"></param>
        /// <returns></returns>
        public static int GetBinarizedImage(MIL_ID srcImage, MIL_ID preProcImage, PreProcessingParam preProcParam)
        {
            // Unlike filtering and morphology, there is no all-zero check here, so enabling the
            // stage alone runs it with whatever thresholds are set.
            if (preProcParam.BinaryEnabled())
            {
                MilBinarization.Binarize(srcImage, preProcImage, preProcParam.BinParam.ThresholdLow,
                    preProcParam.BinParam.ThresholdHigh, preProcParam.BinParam.ForegroundColor);
            }
            else
            {
                //이펙트 변화가 없어도 복제는 해준다.
                MilEnvironment.CopyImage(srcImage, preProcImage);
            }

            return 0;
        }

        /// <summary>
        /// 모폴로지 처리가 된 이미지를 얻을때는 이 함수를 호출
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="dstImage"></param>
        /// <param name="preProcParam"></param>
        /// <returns></returns>
        public static int GetMorphedImage(MIL_ID srcImage, MIL_ID dstImage, PreProcessingParam preProcParam)
        {
            // Uses the same gate as filtering: disabled or all-zero parameters mean a plain copy.
            if (preProcParam.MorphEnabled() && !preProcParam.MorphParam.IsAllZero())
            {
                MIL_ID imageBuffer = MilEnvironment.GetCompatibleGrayImageBuffer(srcImage);

                MilEnvironment.CopyImage(srcImage, imageBuffer);
                for (int i = 0; i < REPEAT_MAX_COUNT; i++)
                {
                    if (preProcParam.MorphParam.Types[i] == eMorphologyType.None)
                    {
                        continue;
                    }

                    // RepeatCount is passed to MIL as an iteration count rather than looped here,
                    // unlike filtering.
                    ConvertMorphology(imageBuffer, dstImage, preProcParam.MorphParam.Types[i], preProcParam.MorphParam.RepeatCounts[i]);

                    //마지막 그 이미지를 다시 넣어준다
                    MilEnvironment.CopyImage(dstImage, imageBuffer);
                }

                MilEnvironment.FreeImage(imageBuffer);
            }
            else
            {
                //이펙트 변화가 없어도 복제는 해준다.
                MilEnvironment.CopyImage(srcImage, dstImage);
            }

            return 0;
        }

        /// <summary>
        /// 모폴로지 변환을 처리하는 메서드
        /// </summary>
        /// <param name="srcImage"></param>
        /// <param name="dstImage"></param>
        /// <param name="morphologyType"></param>
        /// <param name="iteration"></param>
        /// <returns></returns>
        private static MIL_ID ConvertMorphology(MIL_ID srcImage, MIL_ID dstImage, eMorphologyType morphologyType, int iteration)
        {
            // Returns the same dstImage handle it was given, and GetMorphedImage does not use that
            // return value.
            MilMorphology.Morphology(srcImage, dstImage, morphologyType, iteration);

            return dstImage;
        }

        /// <summary>
        /// Masks with an image file named by CustomizeMaskParam, found in the MaskingImages folder
        /// under the vision root directory.
        /// </summary>
        private static int GetCustomizeMaskImage(MIL_ID srcImage, MIL_ID dstImage, PreProcessingParam preProcParam)
        {
            if (preProcParam.CustomizeMaskEnable())
            {
                // The mask is loaded into the same MIL system as the source buffer and reloaded
                // only when the path changes; a name without an image extension loads nothing,
                // leaving any earlier mask in place for Mask.
                MilCustomizeMask.Instance.LoadMaskingImage(Path.Combine(VisionSettingManager.VisionSetting.RootDirPath, "MaskingImages", preProcParam.CustomizeMaskParam.MaskingImageName),
                    MilEnvironment.GetSystemOfBuffer(srcImage));
                MilCustomizeMask.Instance.Mask(srcImage, dstImage);
            }
            else
            {
                MilEnvironment.CopyImage(srcImage, dstImage);
            }

            return 0;
        }
    }
}
