/*
 * Holds the edge finder settings that MilEdge writes to and reads from a MIL edge context,
 * together with an EdgeParamExt that carries the find ROI.
 */
using System;

using VisionCommon;
using Aurora.Api.DataType;

using Newtonsoft.Json;

namespace MilPattern
{
    public class EdgeFinderRunParam : IRunParam, ICloneable
    {
        public double FilterSmoothness { get; set; } = 50.0; // Default = 50;

        public eMilEdgeThresholdMode ThresholdMode { get; set; } = eMilEdgeThresholdMode.Default;

        public int ThresholdLow { get; set; } = 0; // int. Default = 0.
        public int ThresholdHigh { get; set; } = 100; // int. Default = 100.

        public EdgeParamExt EdgeParamExt { get; set; } = new EdgeParamExt();

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            // Checks only size, and strictly inside the image. For a 640 x 480 image, a ROI 640
            // wide is rejected and 639 is accepted. Position is not checked.
            return 0 < EdgeParamExt.FindROI.Width && EdgeParamExt.FindROI.Width < imageSize.Width
                && 0 < EdgeParamExt.FindROI.Height && EdgeParamExt.FindROI.Height < imageSize.Height;
        }

        public ROI GetFindRoi()
        {
            // Returns a clone, while SetFindROI stores the passed ROI itself, so later edits to
            // that object reach this parameter set.
            return EdgeParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            EdgeParamExt.FindROI = findRoi;
        }

        public object Clone()
        {
            EdgeFinderRunParam edgeFinderRunParam = new EdgeFinderRunParam();
            edgeFinderRunParam.FilterSmoothness = this.FilterSmoothness;
            edgeFinderRunParam.ThresholdMode = this.ThresholdMode;
            edgeFinderRunParam.ThresholdLow = this.ThresholdLow;
            edgeFinderRunParam.ThresholdHigh = this.ThresholdHigh;
            // EdgeParamExt goes through its own Clone instead of being assigned by reference.
            edgeFinderRunParam.EdgeParamExt = this.EdgeParamExt.Clone() as EdgeParamExt;
            return edgeFinderRunParam;
        }
    }
}
