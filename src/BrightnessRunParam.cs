/*
 * Wraps a BrightnessParamExt as the run parameter that Brightness hands out and takes back, adding
 * ROI access and a size check on the search ROI.
 */
namespace MilPattern
{
    using Aurora.Api.DataType;
    using System;
    using VisionCommon;

    public class BrightnessRunParam : IRunParam
    {
        public BrightnessParamExt BrightnessParamExt { get; set; } = new BrightnessParamExt();

        public BrightnessRunParam() { }

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            // Only the sizes are checked, each strictly between zero and the image size, so an ROI
            // 640 wide on a 640-wide image fails.
            return 0 < BrightnessParamExt.FindROI.Width && BrightnessParamExt.FindROI.Width < imageSize.Width &&
                0 < BrightnessParamExt.FindROI.Height && BrightnessParamExt.FindROI.Height < imageSize.Height;
        }

        public ROI GetFindRoi()
        {
            return BrightnessParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            // The given instance is stored without a copy, unlike GetFindRoi, which returns a
            // clone.
            BrightnessParamExt.FindROI = findRoi;
        }

        public Object Clone()
        {
            var newObject = new BrightnessRunParam();
            newObject.BrightnessParamExt = this.BrightnessParamExt.Clone() as BrightnessParamExt;
            return newObject;
        }
    }
}
