/*
 * Wraps MimBinarize with the low and high thresholds, passing one condition code when the
 * foreground is Both and the other code for every other foreground value.
 */
using Matrox.MatroxImagingLibrary;
using VisionCommon;

namespace MilPattern
{
    internal class MilBinarization
    {
        public static void Binarize(MIL_ID srcImage, MIL_ID dstImage, double thresholdLow, double thresholdHigh, eForegroundColor foregroundColor)
        {
            if (foregroundColor == eForegroundColor.Both)
            {
                MIL.MimBinarize(srcImage, dstImage, 81L, thresholdLow, thresholdHigh);
            }
            else
            {
                //기본값 처리
                MIL.MimBinarize(srcImage, dstImage, 82L, thresholdLow, thresholdHigh);
            }
        }
    }
}
