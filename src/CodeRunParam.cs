/*
 * Run parameters for the code reader: code type, speed, threshold mode and value, plus the barcode
 * settings carrying the search ROI. By default they read a DataMatrix with adaptive, automatic
 * thresholding.
 */
namespace MilPattern
{
    using Aurora.Api.DataType;
    using MilCommon;
    using System;
    using VisionCommon;

    public class CodeRunParam : IRunParam, ICloneable
    {
        public eMilCodeType CodeType { get; set; } = eMilCodeType.DataMatrix;
        public eMilSpeed Speed { get; set; } = eMilSpeed.Default;
        public eMilThresholdMode ThresholdMode { get; set; } = eMilThresholdMode.Adaptive;
        public bool AutoThreshold { get; set; } = true;
        /// <summary>
        /// Used only when AutoThreshold is false; otherwise MilCode.SetRunParam writes the
        /// automatic setting.
        /// </summary>
        public int Threshold { get; set; } = 10;
        public BarCodeParamExt BarCodeParamExt { get; set; } = new BarCodeParamExt();

        public bool IsValidFindRoi(ImageSize imageSize)
        {
            return 0 < BarCodeParamExt.FindROI.Width && BarCodeParamExt.FindROI.Width < imageSize.Width && 0 < BarCodeParamExt.FindROI.Height && BarCodeParamExt.FindROI.Height < imageSize.Height;
        }

        public ROI GetFindRoi()
        {
            return BarCodeParamExt.FindROI.Clone() as ROI;
        }

        public void SetFindROI(ROI findRoi)
        {
            // Stores the given ROI without copying, unlike GetFindRoi, which returns a copy.
            BarCodeParamExt.FindROI = findRoi;
        }

        public object Clone()
        {
            CodeRunParam newData = new CodeRunParam();
            newData.CodeType = CodeType;
            newData.Speed = Speed;
            newData.ThresholdMode = ThresholdMode;
            newData.AutoThreshold = AutoThreshold;
            newData.Threshold = Threshold;
            // The settings are cloned too, so the copy shares no ROI with this instance.
            newData.BarCodeParamExt = BarCodeParamExt.Clone() as BarCodeParamExt;
            return newData;
        }
    }
}
