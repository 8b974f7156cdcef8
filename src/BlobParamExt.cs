/*
 * Holds blob-analysis settings, an area range and a search ROI, and stores them as indented JSON
 * under a fixed file name within a given directory. Load returns defaults when the file is absent:
 * area bounds of 0 and an empty ROI. Clone makes a deep copy, so a clone and its source do not
 * share a ROI.
 */
namespace MilPattern
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using VisionCommon;

    public class BlobParamExt : ICloneable
    {
        private const string FILE_NAME = "BlobParamExt.json";

        public double AreaLow { get; set; } = 0;
        public double AreaHigh { get; set; } = 0;
        public ROI FindROI { get; set; } = new ROI();

        public BlobParamExt()
        {
        }

        public BlobParamExt(ROI findRoi)
        {
            // Copies the ROI so the caller's instance can change without affecting these settings;
            // a null argument throws.
            FindROI = findRoi.Clone() as ROI;
        }

        public object Clone()
        {
            BlobParamExt newData = new BlobParamExt();
            newData.AreaLow = AreaLow;
            newData.AreaHigh = AreaHigh;
            newData.FindROI = FindROI.Clone() as ROI;
            return newData;
        }

        internal static BlobParamExt Load(string dirPath)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject(json, typeof(BlobParamExt)) as BlobParamExt;
            }
            return new BlobParamExt();
        }

        internal static int Save(string dirPath, BlobParamExt blobParamExt)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            // Creates the directory on demand. File.Create below replaces any earlier file, and
            // I/O errors are thrown rather than reported through the always-zero return value.
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            using (FileStream s = File.Create(filePath))
            using (StreamWriter ws = new StreamWriter(s))
            using (JsonTextWriter writer = new JsonTextWriter(ws) { Formatting = Formatting.Indented, Indentation = 2 })
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(writer, blobParamExt);
            }
            return 0;
        }
    }
}
