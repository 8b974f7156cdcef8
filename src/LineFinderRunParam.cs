/*
 * Holds the settings for one line-finding run: edge polarity, sub-region count, minimum edge
 * value, angle tolerance, search ROI and the extra contrast and strength limits, and copies them
 * as one unit.
 */
using System;

using VisionCommon;

namespace MilPattern
{
	public class LineFinderRunParam : IRunParam, ICloneable
	{
		public LineFinderRunParam()
		{
		}

		public object Clone()
		{
			LineFinderRunParam cloneParam = new LineFinderRunParam();
			cloneParam.Polarity = Polarity;
			cloneParam.SubRegionNumber = SubRegionNumber;
			cloneParam.MinEdgeValue = MinEdgeValue;
			// Reference-type members go through their own Clone methods, while the value-type
			// members above are copied by plain assignment.
			cloneParam.AngleTolerance = AngleTolerance.Clone() as Angle;
			cloneParam.FindROI = FindROI.Clone() as ROI;
			cloneParam.MrkParamExt = MrkParamExt.Clone() as MrkParamExt;
			return cloneParam;
		}

		public ePolarity Polarity { get; set; } = ePolarity.Any;
		public int SubRegionNumber { get; set; } = 8;
		public double MinEdgeValue { get; set; } = 2.0;
		public Angle AngleTolerance { get; set; } = Angle.CreateWithDegree(5);
		public ROI  FindROI { get; set; } = new ROI();

		public  MrkParamExt MrkParamExt { get; set; } = new MrkParamExt();
	}
}
