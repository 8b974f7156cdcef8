/*
 * Carries blob settings as run parameters, with a ROI size check against an image and deep
 * cloning.
 */
namespace MilPattern
{
    using Aurora.Api.DataType;
    using System;
    using VisionCommon;

    public class BlobRunParam : IRunParam, ICloneable
    {
        public BlobParamExt BlobParamExt { get; set; } = new BlobParamExt();

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            // Width and height must both lie strictly between zero and the image size. For
            // example, a ROI 640 wide fails in a 640-pixel-wide image. The ROI's position is not
            // checked.
            return 0 < BlobParamExt.FindROI.Width && BlobParamExt.FindROI.Width < imageSize.Width && 0 < BlobParamExt.FindROI.Height && BlobParamExt.FindROI.Height < imageSize.Height;
        }

        public ROI GetFindRoi()
        {
            return BlobParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            BlobParamExt.FindROI = findRoi;
        }

        public object Clone()
        {
            BlobRunParam newData = new BlobRunParam();
            newData.BlobParamExt = BlobParamExt.Clone() as BlobParamExt;
            return newData;
        }
    }
}
