/*
 * Runs the inspection host from the command line. Setup builds an in-memory recipe for the single
 * SubSys/Fov/Cam slot, points the recipe folders at the given directory and registers both agent
 * factories, so it must run before any GetAgent call. Main then reads the teach entries from JSON
 * and teaches all of them on the first image only. After that it runs every entry on each image in
 * turn, printing one text line per result and saving the annotated display as a PNG. Run keeps
 * each entry's result by PatternId so that later entries can use an earlier result as their
 * fixture, which makes entry order significant.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using MilPattern.Host;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using VisionCommon;

namespace MilPattern.Example
{
    /// <summary>
    /// One pattern as the host's teach screen gives it.
    /// </summary>
    public class TeachEntry
    {
        /// <summary>
        /// "Cam" selects the camera-level agent; any other value, including this default, selects
        /// the FOV agent of SubSys.
        /// </summary>
        public string Agent { get; set; } = "Fov";
        public int PatternId { get; set; }
        public int SubId { get; set; }
        /// <summary>
        /// Deserialized into CamPatternInfo or FovPatternInfo by GetPatternInfo, which then
        /// overwrites its index and MIL system id.
        /// </summary>
        public JObject Info { get; set; }
        public ROI FindRoi { get; set; }
        /// <summary>
        /// Read as the class TrainParamTypes maps from the pattern's type; null means the entry is
        /// not trained.
        /// </summary>
        public JObject TrainParam { get; set; }
        /// <summary>
        /// Merged onto the pattern's current run param, so only the properties present here change.
        /// </summary>
        public JObject RunParam { get; set; }
        /// <summary>
        /// PatternId of an earlier entry whose result's MoreInfo supplies the fixture; block
        /// patterns ignore it.
        /// </summary>
        public int? Fixture { get; set; }
    }

    /// <summary>
    /// Does the inspection host's part: a recipe of one unit, subsystem, FOV and camera, the two
    /// agent factories, then teaching patterns and running them on images.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// SubSys, Fov and Cam form the one recipe slot that every entry's pattern index is built
        /// from.
        /// </summary>
        public static readonly SubSysInfo SubSys = new SubSysInfo { UnitId = eUnitId.Unit1, SubSysId = eSubSysId.SubSys1 };
        public const eFovId Fov = eFovId.Fov1;
        public const eCamId Cam = eCamId.Cam1;

        public static int Main(string[] args)
        {
            // The recipe dir, the teach file and at least one image are required; otherwise the
            // exit code is 2.
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: MilPatternHost <recipe-dir> <teach.json> <image>...");
                return 2;
            }

            Setup(args[0]);
            var entries = JsonConvert.DeserializeObject<List<TeachEntry>>(File.ReadAllText(args[1]));
            // All images are restored on the MIL system that FovPatternAgent reports for Cam, and
            // all are loaded before teaching starts.
            var system = (MIL_ID)FovPatternAgent.GetMilSystemId(Cam);
            var images = args.Skip(2).Select(path => MilEnvironment.LoadImage(path, system)).ToList();
            Teach(entries, images[0]);
            for (int i = 0; i < images.Count; i++)
            {
                // Images start at the third argument, so image i came from args[i + 2].
                Console.WriteLine($"== {args[i + 2]}");
                using (var display = new CameraDisplay(images[i]))
                {
                    foreach (var line in Run(entries, images[i], display))
                    {
                        Console.WriteLine(line);
                    }
                    // The output name is the input path with ".result.png" appended, e.g. a.bmp
                    // gives a.bmp.result.png.
                    display.Save(args[i + 2] + ".result.png");
                }
                MilEnvironment.FreeImage(images[i]);
            }
            return 0;
        }

        public static void Setup(string recipeDir)
        {
            // Root and current recipe paths both point at recipeDir, so the pattern folders
            // written in Teach land under it.
            Directory.CreateDirectory(recipeDir);
            VisionSettingManager.VisionSetting.RootDirPath = recipeDir;
            VisionSettingManager.VisionSetting.CurrentRecipeDirPath = recipeDir;
            VisionRecipeManager.SubSysRecipes = new List<SubSysRecipe>
            {
                new SubSysRecipe
                {
                    SubSysInfo = SubSys,
                    FovRecipes = { new FovRecipe { FovId = Fov, FovName = "FOV1", CamRecipe = new CamRecipe { CamId = Cam } } }
                }
            };
            // The device config is keyed by the camera's enum name, here "Cam1".
            VisionEnv.AuroraEnv.DeviceManager.SetDeviceConfig(Cam.ToString(), new CamConfig());
            EquipAdapter.Instance.MachinePatternManager = new MachinePatternManager();
            FovPatternAgentFactory.Register();
            CamPatternAgentFactory.Register();
        }

        public static PatternAgentBase GetAgent(TeachEntry entry)
        {
            // The comparison is case-sensitive, so "cam" falls through to the FOV agent.
            return entry.Agent == "Cam" ? CamPatternAgentManager.GetAgent(Cam) : FovPatternAgentManager.GetAgent(SubSys);
        }

        /// <summary>
        /// Builds a PatternInfo from the entry's Info and replaces its index with the fixed slot
        /// plus the entry's PatternId and SubId. Both branches take the system id for Cam.
        /// </summary>
        public static PatternInfo GetPatternInfo(TeachEntry entry)
        {
            if (entry.Agent == "Cam")
            {
                var camInfo = entry.Info.ToObject<CamPatternInfo>();
                camInfo.PatternIndex = new CamPatternIndex(Cam, entry.PatternId, entry.SubId);
                camInfo.MilSystemId = CamPatternAgent.GetMilSystemId(Cam);
                return camInfo;
            }
            var fovInfo = entry.Info.ToObject<FovPatternInfo>();
            fovInfo.PatternIndex = new FovPatternIndex(SubSys.UnitId, SubSys.SubSysId, Fov, entry.PatternId, entry.SubId);
            fovInfo.MilSystemId = FovPatternAgent.GetMilSystemId(Cam);
            return fovInfo;
        }

        /// <summary>
        /// Writes each pattern's PatternInfo.json, has its agent reload it, then trains it and sets
        /// its run param and find ROI, and saves the tool.
        /// </summary>
        public static void Teach(List<TeachEntry> entries, MIL_ID trainImage)
        {
            foreach (var entry in entries)
            {
                var agent = GetAgent(entry);
                var patternInfo = GetPatternInfo(entry);
                // The sub-pattern folder is derived from patternInfo, so its index has to be set
                // before this call.
                string dirPath = PatternConstants.GetSubPatternDirPath(patternInfo);
                Directory.CreateDirectory(dirPath);
                // The JSON is written before ReloadPattern so that the agent loads this entry's
                // info from disk.
                File.WriteAllText(Path.Combine(dirPath, "PatternInfo.json"), JsonConvert.SerializeObject(patternInfo, Formatting.Indented));
                // A nonzero result aborts the whole teach, and later entries are left untaught.
                if (agent.ReloadPattern(patternInfo) != 0)
                {
                    throw new InvalidOperationException($"{patternInfo} : ReloadPattern failed");
                }

                var pattern = agent.GetPattern(patternInfo);
                // Training is skipped without a TrainParam or when the pattern does not implement
                // IPatternTrain.
                if (entry.TrainParam != null && pattern is IPatternTrain trainer)
                {
                    // The indexer throws for pattern types that have no entry, for example a
                    // LineFinder entry that carries a TrainParam.
                    var trainParam = entry.TrainParam.ToObject(TrainParamTypes[patternInfo.PatternType]);
                    if (trainParam is ImageTrainParam imageTrainParam)
                    {
                        // JSON cannot carry a MIL_ID, so image-based train params get the training
                        // image assigned here.
                        imageTrainParam.TrainImage = trainImage;
                    }
                    Check(trainer.Train((ITrainParam)trainParam), patternInfo, "Train");
                }
                if (entry.RunParam != null)
                {
                    var runParam = pattern.GetRunParam();
                    // PopulateObject overwrites only the properties named in the JSON; a RunParam
                    // with one property changes only that one.
                    JsonConvert.PopulateObject(entry.RunParam.ToString(), runParam);
                    Check(pattern.SetRunParam(runParam), patternInfo, "SetRunParam");
                }
                if (entry.FindRoi != null)
                {
                    Check(pattern.SetFindROI(entry.FindRoi), patternInfo, "SetFindROI");
                }
                // Save runs for every entry, including one that was only reloaded.
                Check(pattern.Save(), patternInfo, "Save");
            }
        }

        /// <summary>
        /// The alias Shape has ShapeModel's value, so it finds the same entry.
        /// </summary>
        private static readonly Dictionary<ePatternType, Type> TrainParamTypes = new Dictionary<ePatternType, Type>
        {
            { ePatternType.ImageModel, typeof(ImageModelFinderTrainParam) },
            { ePatternType.ShapeModel, typeof(ShapeModelFinderTrainParam) },
            { ePatternType.PatternMatching, typeof(PatternMatchingTrainParam) },
        };

        /// <summary>
        /// Turns a nonzero code into an exception naming the pattern and step; for example, code
        /// -1000000 from Save gives "{patternInfo} : Save returned -1000000".
        /// </summary>
        private static void Check(int code, PatternInfo patternInfo, string step)
        {
            if (code != 0)
            {
                throw new InvalidOperationException($"{patternInfo} : {step} returned {code}");
            }
        }

        /// <summary>
        /// Runs every pattern in order with its agent's cycle find, draws each result on the display
        /// and returns a line per result.
        /// </summary>
        public static List<string> Run(List<TeachEntry> entries, MIL_ID image, CameraDisplay display)
        {
            var lines = new List<string>();
            // Keyed by PatternId alone, so a later entry with the same PatternId and another SubId
            // replaces the stored result.
            var results = new Dictionary<int, PatternResult>();
            foreach (var entry in entries)
            {
                var agent = GetAgent(entry);
                // Uses the info the agent holds after Teach's reload, looked up by index, rather
                // than the freshly built copy.
                var patternInfo = agent.GetPatternInfo(GetPatternInfo(entry).GetPatternIndex());
                PatternResult result;
                // Block pattern types are found without the display or a fixture.
                if (PatternConstants.IsPatternBlock(patternInfo.PatternType))
                {
                    result = agent.FindPatternBlock(patternInfo, image);
                }
                else
                {
                    // The fixture is null when Fixture is unset, when no earlier entry stored that
                    // id, or when its MoreInfo is not a FixtureResult.
                    var fixture = entry.Fixture.HasValue && results.TryGetValue(entry.Fixture.Value, out var fixtureResult) ? fixtureResult.MoreInfo as FixtureResult : null;
                    result = agent.FindPattern(patternInfo, image, display, fixture);
                }
                results[entry.PatternId] = result;
                lines.Add($"{patternInfo.GetPatternIndex()} {result}");
                // A null Results list adds no lines; each sub-result is indented by two spaces.
                lines.AddRange((result.Results ?? new List<BaseResult>()).Select(r => $"  {r}"));
                // Each result is drawn onto the display that Main saves after the loop.
                agent.Draw(patternInfo, result, display);
            }
            return lines;
        }
    }
}
