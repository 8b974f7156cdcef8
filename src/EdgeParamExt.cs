/*
 * Holds the search ROI of an edge sub-pattern and stores it as indented JSON under a fixed file
 * name in the sub-pattern directory; Clone deep-copies the ROI.
 */
namespace MilPattern
{
    using Aurora.Api.DataType;
    using Newtonsoft.Json;
    using System;
    using System.IO;
    using VisionCommon;

    public class EdgeParamExt : ICloneable
    {
        const string FILE_NAME = "EdgeParamExt.json";

        public ROI FindROI { get; set; } = new ROI();

        // Constructor
        public EdgeParamExt() { }

        public EdgeParamExt(ROI findRoi)
        {
            FindROI = findRoi.Clone() as ROI;
        }

        public Object Clone()
        {
            var edgeParamExt = new EdgeParamExt();
            edgeParamExt.FindROI = this.FindROI.Clone() as ROI;
            return edgeParamExt;
        }

        /// <summary>
        /// Without the file, a new instance with a default ROI is returned, so a missing file is
        /// not treated as an error.
        /// </summary>
        internal static EdgeParamExt Load(string dirPath)
        {
            var filePath = Path.Combine(dirPath, FILE_NAME);
            if (File.Exists(filePath))
            {
                var data = File.ReadAllText(filePath);
                return JsonConvert.DeserializeObject(data, typeof(EdgeParamExt)) as EdgeParamExt;
            }
            return new EdgeParamExt();
        }

        internal static int Save(string dirPath, EdgeParamExt edgeParamExt)
        {
            var filePath = Path.Combine(dirPath, FILE_NAME);
            if (Directory.Exists(dirPath) == false)
            {
                Directory.CreateDirectory(dirPath);
            }

            // File.Create truncates any existing file, so the JSON is rewritten in full each time.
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
                        jsonSerializer.Serialize(writer, edgeParamExt);
                    }
                }
            }

            // Errors arrive as exceptions; when the method returns, the code is OK.
            return Constants.RetCode.OK;
        }
    }
}
