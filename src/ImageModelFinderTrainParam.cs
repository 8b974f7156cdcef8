/*
 * Copies model finder training settings: the ROI and both crosses are cloned, while the train
 * image is assigned as is.
 */
using System;
using Matrox.MatroxImagingLibrary;
using VisionCommon;
using MilCommon;

namespace MilPattern
{
  public class ImageModelFinderTrainParam : ImageTrainParam, ICloneable
  {
    public object Clone()
    {
      ImageModelFinderTrainParam param = new ImageModelFinderTrainParam();
      param.TrainImage = TrainImage;
      // Each of these three must be non-null, because Clone is called on it.
      param.TrainRoi = TrainRoi.Clone() as ROI;
      param.TrainOrigin = TrainOrigin.Clone() as Cross;
      param.TrainOriginInModel = TrainOriginInModel.Clone() as Cross;
      return param;
    }
  }
}
