/*
 * Holds the Model Finder search settings with their defaults, plus an extension parameter set that
 * carries the find ROI. Clone copies each value and clones AngleTolerance and MmfParamExt, so the
 * copy shares neither object with the original.
 */
using Aurora.Api.DataType;
using MilCommon;
using System;
using VisionCommon;

namespace MilPattern
{
    public class ModelFinderRunParam : IRunParam, ICloneable
    {
        public int FindNumber { get; set; } = 1;

        public double Acceptance { get; set; } = 60;

        public double Certainty { get; set; } = 90;

        public Angle AngleTolerance { get; set; } = Angle.CreateWithDegree(180);

        public double ScaleTolerance { get; set; } = 0.2;

        public eMilAccuracy Accuracy { get; set; } = eMilAccuracy.Default;

        public eMilDetailLevel DetailLevel { get; set; } = eMilDetailLevel.Default;

        public eMilSpeed Speed { get; set; } = eMilSpeed.Default;

        public double Score { get; set; } = 60;

        public eMilPolarity Polarity { get; set; } = eMilPolarity.Any;

        public MmfParamExt MmfParamExt { get; set; } = new MmfParamExt();

        public double Smoothness { get; set; } = 50;

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            // Checks sizes only, not position: both the width and the height must be strictly
            // positive and strictly smaller than the image. For example, a width of 640 in a
            // 640-wide image is rejected.
            return 0 < MmfParamExt.FindROI.Width && MmfParamExt.FindROI.Width < imageSize.Width &&
                0 < MmfParamExt.FindROI.Height && MmfParamExt.FindROI.Height < imageSize.Height;
        }

        public ROI GetFindRoi()
        {
            return MmfParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            // Stores the given reference without copying it, unlike GetFindRoi, so later edits by
            // the caller show through.
            MmfParamExt.FindROI = findRoi;
        }

        public object Clone()
        {
            ModelFinderRunParam clone = new ModelFinderRunParam();

            clone.FindNumber = this.FindNumber;
            clone.Acceptance = this.Acceptance;
            clone.Certainty = this.Certainty;
            clone.AngleTolerance = this.AngleTolerance.Clone() as Angle;
            clone.ScaleTolerance = this.ScaleTolerance;
            clone.Accuracy = this.Accuracy;
            clone.DetailLevel = this.DetailLevel;
            clone.Speed = this.Speed;
            clone.Score = this.Score;
            clone.Polarity = this.Polarity;
            clone.Smoothness = this.Smoothness;
            clone.MmfParamExt = this.MmfParamExt.Clone() as MmfParamExt;

            return clone;
        }
    }
}
