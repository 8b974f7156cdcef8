using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;

namespace VisionCommon
{
    /// <summary>
    /// Base of the tools' run parameters (a class, despite the name: the members below are
    /// inherited, not implemented).
    /// </summary>
    public abstract class IRunParam
    {
        public PatternIndex PatternIndex { get; set; }
    }

    public interface ITrainParam
    {
    }

    /// <summary>
    /// Training from an image: TrainImage is the boxed MIL_ID; a null TrainRoi means the whole
    /// image, a null TrainOrigin the centre of the train ROI.
    /// </summary>
    public class ImageTrainParam : ITrainParam
    {
        public object TrainImage { get; set; }
        public ROI TrainRoi { get; set; }
        public Cross TrainOrigin { get; set; }
        public Cross TrainOriginInModel { get; set; }
    }

    public interface ICloneCopy<T>
    {
        T Clone();
        void CopyTo(T target);
    }

    public class BinarizationParam
    {
        public bool Enabled { get; set; }
        public double ThresholdLow { get; set; } = 128;
        public double ThresholdHigh { get; set; } = 255;
        public eForegroundColor ForegroundColor { get; set; }
    }

    /// <summary>
    /// Five slots, applied in order: Types[i] repeated RepeatCounts[i] times.
    /// </summary>
    public class MorphologyParam
    {
        public bool Enabled { get; set; }

        // Replace: with the default reuse, the JSON entries would be appended after the defaults.
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<eMorphologyType> Types { get; set; } = Enumerable.Repeat(eMorphologyType.None, 5).ToList();
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<int> RepeatCounts { get; set; } = Enumerable.Repeat(0, 5).ToList();

        public bool IsAllZero()
        {
            return RepeatCounts == null || RepeatCounts.All(count => count == 0);
        }
    }

    /// <summary>
    /// Five slots, like MorphologyParam; filtering is on when any repeat count is set.
    /// </summary>
    public class FilteringParam
    {
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<eFilteringType> Types { get; set; } = Enumerable.Repeat(eFilteringType.None, 5).ToList();
        [JsonProperty(ObjectCreationHandling = ObjectCreationHandling.Replace)]
        public List<int> RepeatCounts { get; set; } = Enumerable.Repeat(0, 5).ToList();

        public bool IsAllZero()
        {
            return RepeatCounts == null || RepeatCounts.All(count => count == 0);
        }
    }

    /// <summary>
    /// MaskingImageName is a file under &lt;RootDirPath&gt;/MaskingImages.
    /// </summary>
    public class CustomizeMaskParam
    {
        public string MaskingImageName { get; set; }
    }

    public class CommonParam
    {
        public bool IsOverlayToCameraDisplay { get; set; }
    }

    /// <summary>
    /// Preprocessing of a pattern (PatternInfo.json). IsEnabled is the master switch the agents
    /// test; each stage has its own switch, so a stage can also be run on its own.
    /// </summary>
    public class PreProcessingParam
    {
        public bool IsEnabled { get; set; }
        public BinarizationParam BinParam { get; set; } = new BinarizationParam();
        public MorphologyParam MorphParam { get; set; } = new MorphologyParam();
        public FilteringParam FilParam { get; set; } = new FilteringParam();
        public CustomizeMaskParam CustomizeMaskParam { get; set; } = new CustomizeMaskParam();
        public CommonParam CommonParam { get; set; } = new CommonParam();

        public bool Enabled()
        {
            return IsEnabled;
        }

        public bool FilteringEnabled()
        {
            return FilParam?.Types != null && !FilParam.IsAllZero()
                && FilParam.Types.Where((type, i) => type != eFilteringType.None && FilParam.RepeatCounts[i] > 0).Any();
        }

        public bool BinaryEnabled()
        {
            return BinParam?.Enabled == true;
        }

        public bool MorphEnabled()
        {
            return MorphParam?.Enabled == true && MorphParam.Types != null && !MorphParam.IsAllZero();
        }

        public bool CustomizeMaskEnable()
        {
            return !string.IsNullOrEmpty(CustomizeMaskParam?.MaskingImageName);
        }
    }

    /// <summary>
    /// The two line patterns a block (line intersection, line width) is made of, saved as
    /// PatternBlockParamExt.json in the pattern directory.
    /// </summary>
    public class PatternBlockParamExt
    {
        private const string FILE_NAME = "PatternBlockParamExt.json";

        public int PatternId1 { get; set; } = -1;
        public int PatternId2 { get; set; } = -1;

        public static bool Exists(string dirPath)
        {
            return File.Exists(Path.Combine(dirPath, FILE_NAME));
        }

        /// <summary>
        /// A missing file gives the defaults (no patterns).
        /// </summary>
        public static PatternBlockParamExt Load(string dirPath)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            if (File.Exists(filePath))
            {
                return JsonConvert.DeserializeObject(File.ReadAllText(filePath), typeof(PatternBlockParamExt)) as PatternBlockParamExt;
            }
            return new PatternBlockParamExt();
        }

        public static int Save(string dirPath, PatternBlockParamExt paramExt)
        {
            string filePath = Path.Combine(dirPath, FILE_NAME);
            if (!Directory.Exists(dirPath))
            {
                Directory.CreateDirectory(dirPath);
            }

            using (FileStream fileStream = File.Create(filePath))
            {
                using (StreamWriter streamWriter = new StreamWriter(fileStream))
                {
                    using (JsonTextWriter jsonWriter = new JsonTextWriter(streamWriter) { Formatting = Formatting.Indented, Indentation = 2 })
                    {
                        new JsonSerializer().Serialize(jsonWriter, paramExt);
                    }
                }
            }

            return Constants.RetCode.OK;
        }
    }
}
