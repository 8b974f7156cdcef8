/*
 * Holds the run-time settings for a pattern-matching search, with defaults of one match,
 * acceptance and score of 60, certainty of 90, a 180-degree angle tolerance, high accuracy and
 * medium speed. The find ROI is not a property of its own but lives inside PmParamExt, which the
 * ROI methods read and write. Clone builds a new instance property by property.
 */
using Aurora.Api.DataType;
using MilCommon;
using VisionCommon;

namespace MilPattern
{
    public class PatternMatchingRunParam : IRunParam, System.ICloneable
    {
        public int FindNumber { get; set; } = 1;

        public double Acceptance { get; set; } = 60.0;

        public double Certainty { get; set; } = 90.0;

        public Angle AngleTolerance { get; set; } = Angle.CreateWithDegree(180.0);

        public eMilAccuracy Accuracy { get; set; } = eMilAccuracy.eMilHigh;

        public eMilPatSpeed Speed { get; set; } = eMilPatSpeed.Medium;

        public double Score { get; set; } = 60.0;

        public PmParamExt PmParamExt { get; set; } = new PmParamExt();

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            // A non-empty ROI that lies within the image, up to the whole image.
            return !ROI.IsNullOrEmpty(PmParamExt.FindROI) && !ROI.IsOutsideImage(PmParamExt.FindROI, imageSize);
        }

        /// <summary>
        /// Returns the stored ROI passed through Clone and cast with as, so a Clone result that is
        /// not a ROI comes back as null.
        /// </summary>
        public ROI GetFindRoi()
        {
            return this.PmParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            // Stores the given reference without any null or empty check; IsValidFindRoi is where
            // the ROI is tested.
            this.PmParamExt.FindROI = findRoi;
        }

        /// <summary>
        /// Value-type and enum properties are copied directly, while AngleTolerance and PmParamExt
        /// go through their own Clone.
        /// </summary>
        public object Clone()
        {
            var p = new PatternMatchingRunParam();
            p.FindNumber = this.FindNumber;
            p.Acceptance = this.Acceptance;
            p.Certainty = this.Certainty;
            p.AngleTolerance = this.AngleTolerance.Clone() as Angle;
            p.Accuracy = this.Accuracy;
            p.Speed = this.Speed;
            p.Score = this.Score;
            p.PmParamExt = this.PmParamExt.Clone() as PmParamExt;
            return p;
        }
    }
}
