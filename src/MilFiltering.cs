/*
 * Dispatches a code from ImgPreProcessor.ConvertToMilId to one MIL call: a grayscale open or close
 * with a fixed count of 9, a convolution using the code itself as the kernel, or a rank filter.
 * Any code not listed leaves dstImage untouched.
 */
using Matrox.MatroxImagingLibrary;

namespace MilPattern
{
    internal class MilFiltering
    {
        public static void Filtering(MIL_ID srcImage, MIL_ID dstImage, MIL_ID convolveId)
        {
            switch ((long)convolveId)
            {
                case 16L:
                    MIL.MimOpen(srcImage, dstImage, 9, MIL.M_GRAYSCALE);
                    break;
                case 32L:
                    MIL.MimClose(srcImage, dstImage, 9, MIL.M_GRAYSCALE);
                    break;
                case 9437184L:
                case 9437187L:
                case 9437188L:
                    MIL.MimConvolve(srcImage, dstImage, convolveId);
                    break;
                case 65536L:
                    MIL.MimRank(srcImage, dstImage, (MIL_ID)9437214, 65536, MIL.M_GRAYSCALE);
                    break;
            }
        }
    }
}
