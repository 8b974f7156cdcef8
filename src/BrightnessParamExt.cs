/*
 * Holds the brightness limits and the search ROI of one sub-pattern and stores them as indented
 * JSON under a fixed file name in the sub-pattern directory. Load and Save are its only file
 * access, and Clone makes deep copies, so finders and run parameters never share an ROI.
 */
namespace MilPattern
{
    using Aurora.Api.DataType;
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using VisionCommon;

    public class BrightnessParamExt : ICloneable
    {
        const string FILE_NAME = "BrightnessParamExt.json";

        /// <summary>
        /// MilBrightness treats these bounds as exclusive: a result is Found only when its average
        /// lies strictly between them, so the defaults of 0 and 0 never pass.
        /// </summary>
        public double AvgLow { get; set; } = 0;
        public double AvgHigh { get; set; } = 0;

        public ROI FindROI { get; set; } = new ROI();

        // Constructor
        public BrightnessParamExt() { }

        public BrightnessParamExt(ROI findRoi)
        {
            FindROI = findRoi.Clone() as ROI;
        }

        /// <summary>
        /// The ROI is cloned as well, which makes this a deep copy.
        /// </summary>
        public Object Clone()
        {
            var brightnessParamExt = new BrightnessParamExt();
            brightnessParamExt.AvgLow = this.AvgLow;
            brightnessParamExt.AvgHigh = this.AvgHigh;
            brightnessParamExt.FindROI = this.FindROI.Clone() as ROI;
            return brightnessParamExt;
        }

        internal static BrightnessParamExt Load(string dirPath)
        {
            var filePath = Path.Combine(dirPath, FILE_NAME);
            // A missing file yields default parameters instead of an error.
            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject(data, typeof(BrightnessParamExt)) as BrightnessParamExt;
            }
            return new BrightnessParamExt();
        }

        internal static int Save(string dirPath, BrightnessParamExt brightnessParamExt)
        {
            var filePath = Path.Combine(dirPath, FILE_NAME);
            if (Directory.Exists(dirPath) == false)
            {
                Directory.CreateDirectory(dirPath);
            }

            // File.Create overwrites any existing file, so each save replaces the JSON in full.
            using (FileStream fs = File.Create(filePath))
            {
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    using (JsonWriter writer = new JsonTextWriter(sw)
                    {
                        Formatting = Newtonsoft.Json.Formatting.Indented,
                        Indentation = 2
                    })
                    {
                        var jsonSerializer = new JsonSerializer();
                        jsonSerializer.Serialize(writer, brightnessParamExt);
                    }
                }
            }

            // Failures surface as exceptions; when the method returns, the code is OK.
            return Constants.RetCode.OK;
        }
    }
}
