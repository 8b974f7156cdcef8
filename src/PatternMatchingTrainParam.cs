/*
 * Training settings for pattern matching whose Clone assigns TrainImage as is, while the train ROI
 * and both origin crosses go through Clone.
 */
using System;
using VisionCommon;

namespace MilPattern
{
    public class PatternMatchingTrainParam: ImageTrainParam, ICloneable
    {
        public object Clone()
        {
            var p = new PatternMatchingTrainParam();
            p.TrainImage = base.TrainImage;
            p.TrainRoi = base.TrainRoi.Clone() as ROI;
            p.TrainOrigin = base.TrainOrigin.Clone() as Cross;
            p.TrainOriginInModel = base.TrainOriginInModel.Clone() as Cross;
            return p;
        }
    }
}
