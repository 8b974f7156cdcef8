/*
 * Defines enums whose values are MIL constants, given either as named MIL members or as raw
 * integers, so each one can be passed straight to MIL as an integer. IPatternMask is for finders
 * that expose gray, color and mask model images, accept a mask image and set a training origin.
 */
using Matrox.MatroxImagingLibrary;

using VisionCommon;

namespace MilPattern
{
    public enum eMilPatSpeed
    {
        VeryLow = MIL.M_VERY_LOW,
        Low = MIL.M_LOW,
        Medium = MIL.M_MEDIUM,
        High = MIL.M_HIGH,
        VeryHigh = MIL.M_VERY_HIGH
    }

    public enum eMilEdgeThresholdMode
    {
        Default = MIL.M_DEFAULT,

        /// <summary>
        /// These members are listed out of numeric order, so each one's value, not its position, is
        /// what MIL receives.
        /// </summary>
        High = 3,
        Low = 1,
        Medium = 2,
        VeryHigh = 4,
        UserDefined = 21
    }

    public enum eMilCodeType
    {
        QRCode = 67108864,
        
        DataMatrix = 2
    }

    public enum eMilThresholdMode
    {
        Adaptive = 2048,
        GlobalSeg = 21,
        GlobalWithLocalReSeg = 4096
    }

    public enum ePolarity
    {
        Any = MIL.M_ANY,
        Positive = 2,
        /// <summary>
        /// Negative is the negation of Positive's value.
        /// </summary>
        Negative = -2,
        Opposite = 3
    }

    public interface IPatternMask
    {
        Matrox.MatroxImagingLibrary.MIL_ID GetGrayModelImage();

        Matrox.MatroxImagingLibrary.MIL_ID GetColorModelImage();

        Matrox.MatroxImagingLibrary.MIL_ID GetMaskImage();

        void DrawMaskImage(Matrox.MatroxImagingLibrary.MIL_ID overlayId);

        int SetMaskImage(Matrox.MatroxImagingLibrary.MIL_ID maskImage);

        int SetTrainOrigin(Cross trainOriginInModel);
    }
}
