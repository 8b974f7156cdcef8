/*
 * Manages the pattern finders for one camera on top of PatternAgentBase. The constructor records
 * the camera id, creates a logger tagged with it and loads the patterns straight away, which needs
 * a MIL license. Pattern definitions are PatternInfo.json files stored under Pattern/<camera
 * number>/<sub-index>/<id> directories. FindPattern, FindPatternBlock and Draw look finders up in
 * the inherited _patterns dictionary, which is keyed by PatternInfo, so they only work after a
 * load has succeeded. CopyPattern replaces a destination pattern's files and hands the adjusted
 * info back to the base class for reloading.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aurora.Api;
using MilCommon;
using VisionCommon;
using Matrox.MatroxImagingLibrary;
using Newtonsoft.Json;

namespace MilPattern
{
    /// <summary>
    /// PatternAgent 기본 호출을 위한 Agent
    /// </summary>
    public class CamPatternAgent : PatternAgentBase
    {
        /// <summary>
        /// Status codes returned by LoadPatterns and CopyPattern. The results of ClearPatterns,
        /// LoadPatterns(dictionary), Remove and CopyPatternFiles are also compared against
        /// PatternSuccess, so any other value from those calls counts as failure.
        /// </summary>
        private const int PatternSuccess = 0;
        private const int PatternFail = -1000000;
        /// <summary>
        /// Directory and file names that make up the pattern path &lt;root&gt;/Pattern/&lt;sub
        /// path&gt;/PatternInfo.json, used both when copying and when scanning a recipe.
        /// </summary>
        private const string PatternDirName = "Pattern";
        private const string PatternInfoFileName = "PatternInfo.json";
        /// <summary>
        /// Exclusive upper bound on the sub-index directories scanned by
        /// GetPatternInfoListFromFiles. Only directories 0 through 19 are checked, and a directory
        /// numbered 20 or higher is ignored.
        /// </summary>
        private const int MaxPatternType = 20;

        /// <summary>
        /// The camera this agent serves. It tags the logger, names the camera directory when
        /// scanning (as its integer value) and selects the MIL system id.
        /// </summary>
        private eCamId _camId;

        public CamPatternAgent(eCamId camId)
        {
            _camId = camId;

            _logger = new Logger($"PA{_camId}");

            // The return code is discarded, so a failed load does not stop construction. Only the
            // missing-license case is logged here.
            this.LoadPatterns();
        }

        /// <summary>
        /// Returns the dictionary itself, not a copy, so callers see later reloads and any change
        /// they make affects this agent.
        /// </summary>
        public override Dictionary<PatternInfo, IPatternFinder> GetPatterns()
        {
            return _patterns;
        }

        public override List<PatternInfo> GetMainPatterns(SubSysInfo subSysInfo, eFovId fovId)
        {
            // The camera comes from the FOV recipe, not from _camId, and its prefix filters the
            // main patterns.
            var fovRecipe = VisionRecipeManager.GetFovRecipe(subSysInfo.UnitId, subSysInfo.SubSysId, fovId);
            return base.GetMainPatterns(CamPatternIndex.GetPrefix(fovRecipe.CamRecipe.CamId));
        }

        public override List<PatternInfo> GetMainPatterns(FovInfo fovInfo)
        {
            // Same as the overload above, but the FOV recipe is resolved directly from the
            // FovInfo.
            var fovRecipe = VisionRecipeManager.GetFovRecipe(fovInfo);
            return base.GetMainPatterns(CamPatternIndex.GetPrefix(fovRecipe.CamRecipe.CamId));
        }

        public override PatternInfo GetPatternInfo(FovInfo fovInfo, int patternId)
        {
            // Builds the lookup index from the recipe's camera and the given id, with 0 as the
            // third component, and queries the base registry.
            var fovRecipe = VisionRecipeManager.GetFovRecipe(fovInfo.UnitId, fovInfo.SubSysId, fovInfo.FovId);
            return base.GetPatternInfo(new CamPatternIndex(fovRecipe.CamRecipe.CamId, patternId, 0));
        }

        public override string GetPatternInfoPath()
        {
            // Root that CopyPattern combines with the Pattern directory and each index's sub-path.
            return VisionSettingManager.VisionSetting.RootDirPath;
        }

        /// <summary>
        /// Reloads every pattern: clears the dictionary, then refills it. The first failing step
        /// returns PatternFail and skips what follows, so a failed refill happens after the clear
        /// has already run.
        /// </summary>
        public override int LoadPatterns()
        {
            // The license is checked first, so without one neither the clear nor the load is
            // attempted.
            if (!MilEnvironment.Instance.HasValidLicense())
            {
                _logger.I("No MIL license", nameof(LoadPatterns));
                return PatternFail;
            }

            if (this.ClearPatterns(_patterns) != PatternSuccess) return PatternFail;
            if (this.LoadPatterns(_patterns) != PatternSuccess) return PatternFail;
            return PatternSuccess;
        }

        /// <summary>
        /// Copy order: Remove the destination first, copy the source files, read the copied JSON,
        /// then fix its identity and reload. A failed Remove aborts before any file is touched.
        /// </summary>
        public override int CopyPattern(PatternIndex sourcePatternIndex, PatternIndex dstPatternIndex)
        {
            string rootDirPath = GetPatternInfoPath();
            string sourcePatternDirPath = System.IO.Path.Combine(rootDirPath, PatternDirName, sourcePatternIndex.GetSubPatternDirectoryPath());
            string dstPatternDirPath = System.IO.Path.Combine(rootDirPath, PatternDirName, dstPatternIndex.GetSubPatternDirectoryPath());

            if (this.Remove(dstPatternIndex) != PatternSuccess)
            {
                _logger.FuncE("Remove error", nameof(CopyPattern));
                return PatternFail;
            }

            if (this.CopyPatternFiles(sourcePatternDirPath, dstPatternDirPath) != PatternSuccess)
            {
                _logger.FuncE("CopyPatternFiles error", nameof(CopyPattern));
                return PatternFail;
            }

            string patternInfoFilePath = System.IO.Path.Combine(dstPatternDirPath, PatternInfoFileName);
            // Without a copied PatternInfo.json there is nothing to reload, so the copy is
            // reported as failed even though the files were copied.
            if (!File.Exists(patternInfoFilePath))
            {
                _logger.FuncE($"patternInfoFilePath does NOT exist : {patternInfoFilePath}", nameof(CopyPattern));
                return PatternFail;
            }

            // The source must still be registered in the base class. Taking its MilSystemId keeps
            // the copy on the same MIL system as the source.
            var sourcePatternInfo = base.GetPatternInfo(sourcePatternIndex);
            var dstPatternInfo = LoadPatternInfoFromFile(patternInfoFilePath);
            dstPatternInfo.MilSystemId = sourcePatternInfo.MilSystemId;
            // The copied JSON describes the source, so its index is replaced with a clone of the
            // destination index. The cast yields null if the clone is not a CamPatternIndex.
            dstPatternInfo.PatternIndex = dstPatternIndex.Clone() as CamPatternIndex;

            return base.ReloadPattern(dstPatternInfo);
        }

        /// <summary>
        /// Unlike the overload below, this one does not check ContainsKey. patternInfo must already
        /// be a key of _patterns, or the indexer throws. The image must be a boxed MIL_ID.
        /// </summary>
        public override PatternResult FindPattern(PatternInfo patternInfo, object image,
            ICameraDisplay cameraDisplay, FixtureResult fixtureResult)
        {
            var cameraImage = (MIL_ID)image;
            var findResult = new PatternResult();
            var pattern = _patterns[patternInfo];

            // A pattern marked dirty is reloaded before searching so edits take effect. The flag
            // is cleared before Load runs.
            if (((PatternBase)pattern).IsDirty())
            {
                ((PatternBase)pattern).CleanDirty();
                pattern.Load();
            }

            // The search region comes from the fixture result. It is cloned so the returned result
            // does not share the ROI object with later searches.
            var findROI = GetFixtureROI(patternInfo, fixtureResult);
            findResult.FindRoi = findROI.Clone() as ROI;
            // A deactivated pattern still yields a result: the finder's NotFound result carrying
            // the fixture region, so the region can still be drawn and logged.
            if (!patternInfo.IsActivated)
            {
                _logger.I($"{patternInfo} : NOT activated", nameof(FindPattern));
                findResult = pattern.GetNotFoundPatternResult();
                findResult.FindRoi = findROI.Clone() as ROI;
            }
            else
            {
                if (patternInfo.PreProcParam.Enabled())
                {
                    // Starting at M_NULL gives the finally block a defined handle even when
                    // GetPreProcessedImage throws. The image is owned here and freed after use.
                    MIL_ID preProcImage = MIL.M_NULL;

                    try
                    {
                        preProcImage = ImgPreProcessor.GetPreProcessedImage(cameraImage, patternInfo.PreProcParam);
                        findResult = Find(patternInfo, preProcImage, findROI);

                        // 전처리 이미지 화면에 표출, GetImage 는 복사 됨.
                        CopyImageToDisplay(cameraDisplay as IMilCameraDisplay, preProcImage);

                    }
                    catch (Exception e)
                    {
                        // An exception here is logged as an error; findResult is the pattern's
                        // NotFound result with the fixture region, and is still logged and returned.
                        _logger.E(e.Message ?? "", nameof(FindPattern));
                        findResult = pattern.GetNotFoundPatternResult();
                        findResult.FindRoi = findROI.Clone() as ROI;
                    }
                    finally
                    {
                        MilEnvironment.FreeImage(preProcImage);
                    }
                }
                else
                {
                    // Without preprocessing, the raw camera image is searched in the same fixture
                    // region.
                    findResult = Find(patternInfo, cameraImage, findROI);
                }
            }

            // A Normal status logs one line per individual result; any other status logs a single
            // line with the status.
            if (findResult.Status == eFoundStatus.Normal)
            {
                foreach (var result in findResult.Results)
                {
                    _logger.I($"{patternInfo} : {findResult.Status} : {result}", nameof(FindPattern));
                }
            }
            else
            {
                _logger.I($"{patternInfo} : {findResult.Status}", nameof(FindPattern));

            }
            // Runs on every path, including the deactivated and exception paths, so every result
            // gets the pattern's parameters.
            SetPatternParams(patternInfo, findResult);
            
            // Only Line results get a center point, computed with the display passed in.
            if (findResult.PatternType == ePatternType.Line)
            {
                SetLineCenterPoint(findResult, patternInfo, cameraDisplay);
            }

            return findResult;
        }

        /// <summary>
        /// The preprocessed image is copied into the display buffer only when both sizes match;
        /// otherwise the display is left unchanged.
        /// </summary>
        private void CopyImageToDisplay(IMilCameraDisplay milCameraDisplay, MIL_ID preProcImage)
        {
            MIL_ID displayPreProcImage = milCameraDisplay.GetImage();

            if (MilEnvironment.ImageSizeEquals(preProcImage, displayPreProcImage))
            {
                MilEnvironment.CopyImage(preProcImage, displayPreProcImage);
            }
        }

        /// <summary>
        /// Safe-lookup overload. A missing or deactivated pattern returns a result holding only a
        /// clone of the pattern index, with no ROI set. A null findRoi searches the whole image.
        /// </summary>
        public override PatternResult FindPattern(PatternInfo patternInfo, object image, 
            ROI findRoi = null)
        {
            var findImage = (MIL_ID) image;

            var findResult = new PatternResult{PatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex};
            if (!_patterns.ContainsKey(patternInfo))
            {
                _logger.I("Pattern does not exist.", nameof(FindPattern));
            }
            else if (!patternInfo.IsActivated)
            {
                _logger.I("Pattern is not activated.", nameof(FindPattern));
            }
            else
            {
                var pattern = _patterns[patternInfo];
                if (findRoi == null)
                {
                    findResult = pattern.Find(findImage);
                }
                else
                {
                    findResult = pattern.Find(findImage, findRoi);
                }

                // The recorded ROI is the caller's region, or the pattern's own find ROI when no
                // region was given.
                findResult.FindRoi = findRoi ?? GetFindROI(patternInfo);
            }

            SetPatternParams(patternInfo, findResult);

            return findResult;
        }

        /// <summary>
        /// A block pattern is built from sub-patterns. Each id from GetPatternBlockIds is searched
        /// on its own, with the same index except for the pattern id, and the block finder then
        /// combines the sub-results. For example, block ids 3 and 4 give two sub-searches whose
        /// results are passed together to pattern.Find(resultList).
        /// </summary>
        public override PatternResult FindPatternBlock(PatternInfo patternInfo, object image,
            ROI findRoi = null)
        {
            var findImage = (MIL_ID)image;

            var findResult = new PatternResult { PatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex };
            if (!_patterns.ContainsKey(patternInfo))
            {
                _logger.I("Pattern does not exist.", nameof(FindPatternBlock));
            }
            else if (!patternInfo.IsActivated)
            {
                _logger.I("Pattern is not activated.", nameof(FindPatternBlock));
            }
            else
            {
                var pattern = _patterns[patternInfo] as IPatternBlock;

                var resultList = new List<PatternResult>();
                foreach (var patternId in pattern.GetPatternBlockIds())
                {
                    // Clones the index so the block's own index is not changed when the id is
                    // swapped.
                    var patternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex;
                    patternIndex.PatternId = patternId;
                    var subPatternInfo = this.GetPatternInfo(patternIndex);
                    var subPattern = this.GetPattern(subPatternInfo);

                    PatternResult result;
                    if (findRoi == null)
                    {
                        result = subPattern.Find(findImage);
                    }
                    else
                    {
                        result = subPattern.Find(findImage, findRoi);
                    }

                    // Each sub-result keeps its own find ROI so DrawPatternBlockResult can outline
                    // it.
                    result.FindRoi = findRoi ?? GetFindROI(subPatternInfo);
                    resultList.Add(result);
                }

                findResult = pattern.Find(resultList);
                findResult.FindRoi = findRoi ?? GetFindROI(patternInfo);
            }

            base.SetPatternParams(patternInfo, findResult);

            return findResult;
        }

        /// <summary>
        /// Draws only patterns registered with this agent. A found result that carries an index is
        /// drawn by the finder of that index; otherwise the registered finder is used. Block types
        /// outline their sub-results' regions.
        /// </summary>
        public override void Draw(PatternInfo patternInfo, PatternResult patternResult,
            ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            if (_patterns.ContainsKey(patternInfo))
            {
                var milCameraDisplay = cameraDisplay as IMilCameraDisplay;

                IPatternFinder pattern;
                if (patternResult.Status != eFoundStatus.NotFound && patternResult.PatternIndex != null)
                {
                    pattern = GetPattern(patternResult.PatternIndex);
                }
                else
                {
                    pattern = _patterns[patternInfo];
                }

                if (PatternConstants.IsPatternBlock(patternInfo.PatternType))
                {
                    DrawPatternBlockResult(pattern, patternResult, milCameraDisplay, isFixturePattern);
                }
                else
                {
                    DrawPatternResult(pattern, patternResult, milCameraDisplay, isFixturePattern);
                }
            }
        }

        private void DrawPatternResult(IPatternFinder pattern, PatternResult patternResult,
            IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            DrawFindROI(patternResult, milCameraDisplay, isFixturePattern);

            pattern.Draw(patternResult, milCameraDisplay, isFixturePattern);
        }

        /// <summary>
        /// Only results whose exact type is LineIntersectionResult or CaliperResult supply two
        /// sub-results. Any other type, including subclasses, leaves both null, so DrawFindROI
        /// draws nothing for them.
        /// </summary>
        private void DrawPatternBlockResult(IPatternFinder pattern, PatternResult patternResult,
            IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            foreach (var result in patternResult.Results)
            {
                PatternResult subPatternResult1 = null;
                PatternResult subPatternResult2 = null;

                if (result.GetType() == typeof(LineIntersectionResult))
                {
                    var lineIntersectionResult = result as LineIntersectionResult;
                    subPatternResult1 = lineIntersectionResult.Line1PatternResult;
                    subPatternResult2 = lineIntersectionResult.Line2PatternResult;
                }
                else if (result.GetType() == typeof(CaliperResult))
                {
                    var caliperResult = result as CaliperResult;
                    subPatternResult1 = caliperResult.PatternResultFirst;
                    subPatternResult2 = caliperResult.PatternResultSecond;
                }

                DrawFindROI(subPatternResult1, milCameraDisplay, isFixturePattern);
                DrawFindROI(subPatternResult2, milCameraDisplay, isFixturePattern);

                pattern.Draw(patternResult, milCameraDisplay, isFixturePattern);
            }
        }

        /// <summary>
        /// Colour rules: a null result draws nothing. A Brightness result in Normal status is drawn
        /// black, otherwise in the status colour. A MultiLine result draws each line's ROI in that
        /// line's own status colour and skips the overall ROI. Every other type uses the status
        /// colour.
        /// </summary>
        private void DrawFindROI(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            MIL_INT color = MIL.M_NULL;
            if (patternResult == null)
            {
                return;
            }
            else if (patternResult.PatternType == ePatternType.Brightness)
            {
                if (patternResult.Status == eFoundStatus.Normal)
                {
                    color = MilCommon.ColorConverter.ConvertColor(eColor.Black);
                }
                else
                {
                    color = GraphicColors.GetFindRoiColor(patternResult.Status, isFixturePattern);
                }
            }
            else if (patternResult.PatternType == ePatternType.MultiLine)
            {
                // Each element of Results is cast to LineFinderResult here.
                foreach (LineFinderResult result in patternResult.Results)
                {
                    color = GraphicColors.GetFindRoiColor(result.Status, isFixturePattern);
                    milCameraDisplay.AddPatternResultFindRoi(color, result.FindRoi);
                }

                return;
            }
            else
            {
                color = GraphicColors.GetFindRoiColor(patternResult.Status, isFixturePattern);
            }

            milCameraDisplay.AddPatternResultFindRoi(color, patternResult.FindRoi);
        }

        public override IPatternFinder CreatePattern(PatternInfo patternInfo)
        {
            // Maps a pattern type to a finder object. Types handled here get a local finder. The
            // grouped types below fall through to an error log and null. Every other type is
            // delegated to the machine pattern manager.
            switch (patternInfo.PatternType)
            {
                case ePatternType.ImageModel:
                    return new ImageModelFinder(patternInfo);
                case ePatternType.ShapeModel:
                    return new ShapeModelFinder(patternInfo);
                case ePatternType.PatternMatching:
                    return new PatternMatching(patternInfo);
                case ePatternType.Line:
                    return new LineFinder(patternInfo);
                case ePatternType.MultiLine:
                    return new MultiLineFinder(patternInfo);
                case ePatternType.Caliper:
                    return new Caliper(patternInfo);
                case ePatternType.EdgeFinder:
                    return new EdgeFinder(patternInfo);
                case ePatternType.Blob:
                    return new Blob(patternInfo);
                case ePatternType.BarCodeReader:
                    return new BarCodeReader(patternInfo);
                case ePatternType.Brightness:
                    return new Brightness(patternInfo);
                case ePatternType.LineIntersection:
                    return new LineIntersection(patternInfo);
                case ePatternType.LineWidth:
                    return new LineWidth(patternInfo);
                case ePatternType.SimpleLinePositionFinder:
                case ePatternType.ScanLineLookaround:
                case ePatternType.RealFovFiducialModel:
                case ePatternType.icsToolPatternInline:
                case ePatternType.Ascal:
                case ePatternType.AscalLine:
                case ePatternType.AscalBlock:
                case ePatternType.AscalCircle:                
                case ePatternType.OCV_V1:
                case ePatternType.OCV_V2:
                case ePatternType.OCV_V3:
                case ePatternType.HalconCaliper:
                case ePatternType.MeasureCaliper:
                case ePatternType.HalconLabel:
                case ePatternType.HalconKSimMacWBlobV1:
                case ePatternType.InfinityIC:
                    break;
                default:
                    return EquipAdapter.Instance.MachinePatternManager.GetPattern(patternInfo);
            }

            // Reached only by the grouped types listed before the default case.
            _logger.E
                ($"No matching of PatternType : {patternInfo.PatternType}", nameof(CreatePattern));
            return null;
        }

        /// <summary>
        /// Scans &lt;recipe&gt;/Pattern/&lt;camera number&gt;/&lt;sub-index&gt; for sub-indexes 0
        /// to 19, then each child directory whose name matches the "??" wildcard. Only children
        /// that contain PatternInfo.json produce an entry.
        /// </summary>
        public override List<PatternInfo> GetPatternInfoListFromFiles(string curRecipePath)
        {
            var patternInfoList = new List<PatternInfo>();

            for (int subPatternIndex = 0; subPatternIndex < MaxPatternType; subPatternIndex++)
            {
                string camPatternDirName = System.IO.Path.Combine(curRecipePath, PatternDirName, ((int)this._camId).ToString(), subPatternIndex.ToString());
                if (Directory.Exists(camPatternDirName))
                {
                    // The directory name is later parsed as the pattern id, so a name that is not
                    // numeric makes Convert.ToInt32 throw.
                    string[] patternIdDirPaths = Directory.GetDirectories(camPatternDirName, "??", SearchOption.TopDirectoryOnly);

                    foreach (var patternIdDirPath in patternIdDirPaths)
                    {
                        if (Directory.Exists(patternIdDirPath))
                        {
                            string patternInfoFilePath =
                                System.IO.Path.Combine(patternIdDirPath, PatternInfoFileName);

                            if (File.Exists(patternInfoFilePath))
                            {
                                var patternInfo = LoadPatternInfoFromFile(patternInfoFilePath);
                                // The MIL system is taken from the camera's device configuration,
                                // or 0 when none is found.
                                patternInfo.MilSystemId = GetMilSystemId(_camId);
                                // Example: <recipe>/Pattern/2/1/05/PatternInfo.json gives the
                                // index (camera, 1, 5), because "05" parses to 5. The index comes
                                // from the path, not from the JSON.
                                patternInfo.PatternIndex =
                                    new CamPatternIndex(_camId, subPatternIndex, Convert.ToInt32(Path.GetFileName(patternIdDirPath)));
                                patternInfoList.Add(patternInfo);
                            }
                        }
                    }
                }
            }

            return patternInfoList;
        }

        private CamPatternInfo LoadPatternInfoFromFile(string filePath)
        {
            // Reads the whole file and deserializes it with Json.NET as CamPatternInfo.
            var json = File.ReadAllText(filePath);

            var patternInfo = JsonConvert.DeserializeObject(json, typeof(CamPatternInfo)) as CamPatternInfo;

            return patternInfo;
        }

        /// <summary>
        /// Looks up the device configuration by the camera id's name. Only a CamConfig resolves to
        /// a MIL system, chosen by board type and slot and returned as an int. Anything else
        /// returns 0.
        /// </summary>
        public static int GetMilSystemId(eCamId camId)
        {
            if (VisionEnv.AuroraEnv.DeviceManager.GetDeviceConfig(camId.ToString()) is CamConfig camConfig)
            {
                var milSystem = MilEnvironment.Instance.GetSystem(camConfig.CamConnConfig.BoardType, camConfig.CamConnConfig.BoardSlotPos);
                return (int)milSystem;
            }

            return 0;
        }

        private Dictionary<T, U> SortDictionary<T, U>(Dictionary<T, U> dict)
        {
            return dict.OrderBy(item => item.Key).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Builds a new finder on every call to read the find count for the three model types.
        /// Every other type reports 1.
        /// </summary>
        public override int GetFindNumber(PatternInfo patternInfo)
        {
            if (patternInfo.PatternType == ePatternType.ImageModel)
            {
                var imageModelFinder = new ImageModelFinder(patternInfo);
                return imageModelFinder.GetFindNumber();
            }
            else if (patternInfo.PatternType == ePatternType.ShapeModel)
            {
                var shapeModelFinder = new ShapeModelFinder(patternInfo);
                return shapeModelFinder.GetFindNumber();
            }
            else if (patternInfo.PatternType == ePatternType.PatternMatching)
            {
                var patternMatching = new PatternMatching(patternInfo);
                return patternMatching.GetFindNumber();
            }
            else
            {
                return 1;
            }
        }

        public override bool IsTrainPattern(PatternInfo patternInfo)
        {
            // True only when the finder resolved for this info implements IPatternTrain.
            var pattern = GetPattern(patternInfo);
            if (pattern is IPatternTrain)
            {
                return true;
            }

            return false;
        }
    }   
}
