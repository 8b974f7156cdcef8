/*
 * Holds the barcode reader's extra settings, which here is just the search ROI, and stores them as
 * indented JSON in a fixed file inside a given directory. Load gives a fresh default instance when
 * the file is absent. Clone makes a deep copy, so a copy and its source never share a ROI.
 */
namespace MilPattern
{
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using VisionCommon;

    public class BarCodeParamExt : ICloneable
    {
        private const string FILE_NAME = "BarCodeParamExt.json";

        public ROI FindROI { get; set; } = new ROI();

        public BarCodeParamExt()
        {
        }

        public BarCodeParamExt(ROI findRoi)
        {
            // Clones the given ROI so later edits by the caller do not move this search area; a
            // null argument throws here.
            FindROI = findRoi.Clone() as ROI;
        }

        public object Clone()
        {
            BarCodeParamExt newData = new BarCodeParamExt();
            newData.FindROI = FindROI.Clone() as ROI;
            return newData;
        }

        internal static BarCodeParamExt Load(string dirPath)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject(json, typeof(BarCodeParamExt)) as BarCodeParamExt;
            }
            return new BarCodeParamExt();
        }

        internal static int Save(string dirPath, BarCodeParamExt codeParamExt)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }
            // File.Create truncates any existing file, so each save fully replaces the earlier
            // JSON. The return value is always 0, and I/O errors surface as exceptions instead.
            using (FileStream s = File.Create(filePath))
            using (StreamWriter ws = new StreamWriter(s))
            using (JsonTextWriter writer = new JsonTextWriter(ws) { Formatting = Formatting.Indented, Indentation = 2 })
            {
                JsonSerializer serializer = new JsonSerializer();
                serializer.Serialize(writer, codeParamExt);
            }
            return 0;
        }
    }
}
