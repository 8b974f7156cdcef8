/*
 * Maps eMorphologyType to one binary-mode MIL morphology call and passes the iteration count
 * through unchanged. Open, Close and Erode each have their own branch. Any other value falls
 * through to dilate.
 */
using Matrox.MatroxImagingLibrary;
using VisionCommon;

namespace MilPattern
{
    internal class MilMorphology
    {
        public static void Morphology(MIL_ID srcImage, MIL_ID dstImage, eMorphologyType morphologyType, int iteration)
        {
            if (morphologyType == eMorphologyType.Open)
            {
                MorphOpen(srcImage, dstImage, iteration);
            }
            else if (morphologyType == eMorphologyType.Close)
            {
                MorphClose(srcImage, dstImage, iteration);
            }
            else if (morphologyType == eMorphologyType.Erode)
            {
                MorphErode(srcImage, dstImage, iteration);
            }
            else
            {
                MorphDilate(srcImage, dstImage, iteration); //default
            }
        }

        /// <summary>
        /// Opening 모폴로지 연산 수행
        /// </summary>
        private static void MorphOpen(MIL_ID srcImage, MIL_ID dstImage, int iteration)
        {
            // Binary mode, unlike the grayscale open in MilFiltering; in ImgPreProcessor this
            // stage runs only after binarization has produced the image.
            MIL.MimOpen(srcImage, dstImage, iteration, MIL.M_BINARY);
        }

        /// <summary>
        /// Closing 모폴로지 연산 수행
        /// </summary>
        private static void MorphClose(MIL_ID srcImage, MIL_ID dstImage, int iteration)
        {
            // Closing with the caller's iteration count, also in binary mode.
            MIL.MimClose(srcImage, dstImage, iteration, MIL.M_BINARY);
        }

        /// <summary>
        /// Erode 모폴로지 연산 수행
        /// </summary>
        private static void MorphErode(MIL_ID srcImage, MIL_ID dstImage, int iteration)
        {
            // Erosion with the caller's iteration count, in binary mode.
            MIL.MimErode(srcImage, dstImage, iteration, MIL.M_BINARY);
        }

        /// <summary>
        /// Dilate 모폴로지 연산 수행
        /// </summary>
        private static void MorphDilate(MIL_ID srcImage, MIL_ID dstImage, int iteration)
        {
            // Dilation is also what any unlisted morphology type ends up running.
            MIL.MimDilate(srcImage, dstImage, iteration, MIL.M_BINARY);
        }
    }
}
