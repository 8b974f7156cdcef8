/*
 * Manages the pattern finders of one subsystem's fields of view, kept in the _patterns dictionary
 * keyed by PatternInfo. The constructor loads patterns once and subscribes to recipe activation,
 * so each activation clears and reloads them. GetPatternInfoListFromFiles reads pattern infos from
 * the recipe's folder tree, and CreatePattern maps each PatternType to a finder. FindPattern takes
 * a MIL image, optionally preprocesses it, searches inside the fixture-adjusted region, logs the
 * outcome and fills result parameters. Draw then puts the find region and the finder's own
 * graphics on a MIL camera display.
 */
using Aurora.Api;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using VisionCommon;

namespace MilPattern
{
    public class FovPatternAgent : PatternAgentBase
    {
        public FovPatternAgent(SubSysInfo subSysInfo)
        {
            // _subSysInfo must be set before anything else, because the logger key and the recipe
            // lookup in GetPatternInfoListFromFiles both read it.
            _subSysInfo = subSysInfo;
            _logger = new Logger("PA" + _subSysInfo.GetKey());
            
            LoadPatterns();
            SetObservable();
        }

        private void SetObservable()
        {
            // Every recipe activation reloads all patterns of this subsystem. The int returned by
            // LoadPatterns is not checked here.
            VisionEventId.GetRecipeActivatedObservable().Subscribe(_ => LoadPatterns());
        }

        /// <summary>
        /// Returns the agent's own dictionary rather than a copy, so callers see the finders
        /// swapped in by later reloads.
        /// </summary>
        public override Dictionary<PatternInfo, IPatternFinder> GetPatterns()
        {
            return _patterns;
        }

        public override List<PatternInfo> GetMainPatterns(SubSysInfo subSysInfo, eFovId fovId)
        {
            // Both GetMainPatterns overloads build the same unit, subsystem and FOV prefix and let
            // the base class filter main patterns by it.
            string prefix = FovPatternIndex.GetPrefix(subSysInfo.UnitId, subSysInfo.SubSysId, fovId);
            return base.GetMainPatterns(prefix);
        }

        public override List<PatternInfo> GetMainPatterns(FovInfo fovInfo)
        {
            string prefix = FovPatternIndex.GetPrefix(fovInfo.UnitId, fovInfo.SubSysId, fovInfo.FovId);
            return base.GetMainPatterns(prefix);
        }

        public override PatternInfo GetPatternInfo(FovInfo fovInfo, int patternId)
        {
            // Wraps the FOV coordinates and pattern id in a FovPatternIndex and leaves the lookup
            // to the base class.
            return base.GetPatternInfo(new FovPatternIndex(fovInfo.UnitId, fovInfo.SubSysId, fovInfo.FovId, patternId, 0));
        }

        public override string GetPatternInfoPath()
        {
            // The current recipe path is the root under which CopyPattern combines SubPath.Pattern
            // and each index's sub-directory.
            return PatternConstants.GetCurrentRecipeFilePath();
        }

        public override int LoadPatterns()
        {
            // Without a valid MIL license this returns E_FAIL before clearing, so the finders
            // already in _patterns stay as they were.
            if (!MilEnvironment.Instance.HasValidLicense())
            {
                //No license
                _logger.I("No MIL license", nameof(LoadPatterns));
                return ErrorCode.E_FAIL;
            }

            // Clearing must succeed before loading starts. A failed clear returns E_FAIL and
            // nothing new is loaded.
            if (base.ClearPatterns(_patterns) != ErrorCode.S_OK)
            {
                return ErrorCode.E_FAIL;
            }
            if (base.LoadPatterns(_patterns) != ErrorCode.S_OK)
            {
                return ErrorCode.E_FAIL;
            }
            return ErrorCode.S_OK;
        }
        
        /// <summary>
        /// Copies a pattern's folder from the source index to the destination index under the
        /// current recipe, then registers the copy. Steps run in order: remove the destination,
        /// copy the files, check that the copied JSON exists, then re-key and reload. The first
        /// step that fails logs its name and returns E_FAIL.
        /// </summary>
        public override int CopyPattern(PatternIndex sourcePatternIndex, PatternIndex dstPatternIndex)
        {
            string patternInfoFilePath = GetPatternInfoPath();
            string srcPath = Path.Combine(patternInfoFilePath, SubPath.Pattern, sourcePatternIndex.GetSubPatternDirectoryPath());
            string dstPath = Path.Combine(patternInfoFilePath, SubPath.Pattern, dstPatternIndex.GetSubPatternDirectoryPath());

            //Remove DST if ALREADY exists
            if (base.Remove(dstPatternIndex) != ErrorCode.S_OK)
            {
                _logger.FuncE("Remove error", nameof(CopyPattern));
                return ErrorCode.E_FAIL;
            }

            if (base.CopyPatternFiles(srcPath, dstPath) != ErrorCode.S_OK)
            {
                _logger.FuncE("CopyPatternFiles error", nameof(CopyPattern));
                return ErrorCode.E_FAIL;
            }

            string dstPathInfoFilePath = Path.Combine(dstPath, SubPath.PatternInfoJson);
            if (!File.Exists(dstPathInfoFilePath))
            {
                _logger.FuncE("patternInfoFilePath does NOT exist : " + dstPathInfoFilePath, nameof(CopyPattern));
                return ErrorCode.E_FAIL;
            }

            // The copy takes the source's MIL system id. Its index becomes a clone of the
            // destination index, so the copied JSON's own contents do not decide where it is
            // registered.
            PatternInfo srcPatternInfo = GetPatternInfo(sourcePatternIndex);
            FovPatternInfo newPatternInfo = LoadPatternInfoFromFile(dstPathInfoFilePath);
            newPatternInfo.MilSystemId = srcPatternInfo.MilSystemId;
            // If dstPatternIndex is not a FovPatternIndex, the as-cast sets PatternIndex to null.
            newPatternInfo.PatternIndex = dstPatternIndex.Clone() as FovPatternIndex;
            return base.ReloadPattern(newPatternInfo);
        }

        public override object GetTool(PatternInfo patternInfo)
        {
            throw new NotImplementedException();
        }

        public override PatternResult FindPattern(PatternInfo patternInfo, object image, ICameraDisplay cameraDisplay, FixtureResult fixtureResult)
        {
            MIL_ID roiImage = (MIL_ID)image;
            PatternResult patternResult = new PatternResult();

            // patternInfo must already be a key of _patterns, because the indexer throws
            // otherwise. The other FindPattern overload checks with ContainsKey first.
            IPatternFinder pattern = _patterns[patternInfo];
            // A finder marked dirty has its flag cleared and is reloaded once before this search
            // uses it.
            if (((PatternBase)pattern).IsDirty())
            {
                ((PatternBase)pattern).CleanDirty();
                pattern.Load();
            }


            // The search region comes from GetFixtureROI with the fixture result. The result
            // stores a clone, so later changes to findRoi do not alter it.
            ROI findRoi = GetFixtureROI(patternInfo, fixtureResult);
            patternResult.FindRoi = findRoi.Clone() as ROI;

            // An inactive pattern skips the search. It gets the finder's NotFound result with the
            // region attached, and it is still logged and passed through SetPatternParams below.
            if (!patternInfo.IsActivated)
            {
                _logger.I($"{patternInfo} : NOT activated", nameof(FindPattern));
                patternResult = pattern.GetNotFoundPatternResult();
                patternResult.FindRoi = findRoi.Clone() as ROI;
            }
            else
            {
                if (patternInfo.PreProcParam.Enabled())
                {
                    MIL_ID preProcImage = MIL.M_NULL;
                    // The preprocessed image is freed in finally on every path. An exception is
                    // logged as an error, and the result is the pattern's NotFound result with the
                    // fixture region set.
                    try
                    {
                        preProcImage = ImgPreProcessor.GetPreProcessedImage(roiImage, patternInfo.PreProcParam);
                        // When preprocessing is enabled, the search runs on the preprocessed
                        // image, not on roiImage.
                        patternResult = base.Find(patternInfo, preProcImage, findRoi);
                        // The preprocessed image is shown only when the flag asks for it, and
                        // CopyImageToDisplay copies it only when the sizes match.
                        if (patternInfo.PreProcParam.CommonParam.IsOverlayToCameraDisplay)
                            CopyImageToDisplay(cameraDisplay as IMilCameraDisplay, preProcImage);
                    }
                    catch (Exception ex)
                    {
                        _logger.E(ex.Message ?? "", nameof(FindPattern));
                        patternResult = pattern.GetNotFoundPatternResult();
                        patternResult.FindRoi = findRoi.Clone() as ROI;
                    }
                    finally
                    {
                        MilEnvironment.FreeImage(preProcImage);
                    }
                }
                else
                {
                    patternResult = base.Find(patternInfo, roiImage, findRoi);
                }
            }


            // A found result logs one line for each entry in Results. Any other status logs a
            // single line with the status.
            if (patternResult.Status == eFoundStatus.Found)
            {
                foreach (BaseResult result in patternResult.Results)
                {
                    _logger.I($"{patternInfo} : {patternResult.Status} : {result}", nameof(FindPattern));
                }
            }
            else
            {
                _logger.I($"{patternInfo} : {patternResult.Status}", nameof(FindPattern));
            }

            // SetPatternParams runs on every path, including inactive patterns and patterns whose
            // search threw.
            base.SetPatternParams(patternInfo, patternResult);

            // Only LineFinder results get a center point computed, using the camera display.
            if (patternResult.PatternType == ePatternType.LineFinder)
            {
                base.SetLineCenterPoint(patternResult, patternInfo, cameraDisplay);
            }
            return patternResult;
        }

        /// <summary>
        /// Copies only when the preprocessed image and the display's image have equal size.
        /// Otherwise the display keeps its current image.
        /// </summary>
        private void CopyImageToDisplay(IMilCameraDisplay milCameraDisplay, MIL_ID preProcImage)
        {
            MIL_ID milDisplayImage = milCameraDisplay.GetImage();
            if (MilEnvironment.ImageSizeEquals(preProcImage, milDisplayImage))
            {
                MilEnvironment.CopyImage(preProcImage, milDisplayImage);
            }
        }

        /// <summary>
        /// Plain search with no fixture and no preprocessing. The result starts as an empty
        /// PatternResult holding a clone of the pattern's index. A missing or inactive pattern
        /// returns that default after a log line, not a NotFound result from a finder.
        /// </summary>
        public override PatternResult FindPattern(PatternInfo patternInfo, object image, ROI findRoi = null)
        {
            MIL_ID targetImage = (MIL_ID)image;
            PatternResult result = new PatternResult() { PatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex };
            if (_patterns.ContainsKey(patternInfo))
            {
                if (patternInfo.IsActivated)
                {
                    IPatternFinder pattern = _patterns[patternInfo];
                    if (findRoi == null)
                    {
                        // With no findRoi, the finder's single-argument Find is used, and the
                        // result records GetFindROI(patternInfo) as its region.
                        result = pattern.Find(targetImage);
                    }
                    else
                    {
                        result = pattern.Find(targetImage, findRoi);
                    }
                    result.FindRoi = findRoi != null ? findRoi : GetFindROI(patternInfo);
                }
                else
                {
                    _logger.I("Pattern is not activated.", nameof(FindPattern));
                }
            }
            else
            {
                _logger.I("Pattern does not exist.", nameof(FindPattern));
            }

            base.SetPatternParams(patternInfo, result);
            return result;
        }

        /// <summary>
        /// Runs each sub-pattern of a block and lets the block finder merge the sub-results into
        /// one result. Missing or inactive patterns return the default result, as in FindPattern.
        /// </summary>
        public override PatternResult FindPatternBlock(PatternInfo patternInfo, object image, ROI findRoi = null)
        {
            MIL_ID targetImage = (MIL_ID)image;
            PatternResult result = new PatternResult() { PatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex };
            if (_patterns.ContainsKey(patternInfo))
            {
                if (patternInfo.IsActivated)
                {
                    IPatternFinder pattern = _patterns[patternInfo];
                    // The finder for a block pattern must implement IPatternBlock, or the as-cast
                    // gives null.
                    IPatternBlock patternBlock = pattern as IPatternBlock;
                    List<PatternResult> patternResultList = new List<PatternResult>();
                    foreach (var id in patternBlock.GetPatternBlockIds())
                    {
                        // Each sub-pattern index is a clone of the block's index with only
                        // PatternId changed. For example, block ids 3 and 4 give two indexes in
                        // the same FOV, two searches and a two-item list for patternBlock.Find.
                        var subPatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex;
                        subPatternIndex.PatternId = id;
                        PatternInfo subPatternInfo = GetPatternInfo(subPatternIndex);
                        IPatternFinder subPattern = GetPattern(subPatternInfo);

                        PatternResult subPatternResult;
                        if (findRoi == null)
                        {
                            subPatternResult = subPattern.Find(targetImage);
                        }
                        else
                        {
                            subPatternResult = subPattern.Find(targetImage, findRoi);
                        }
                        // Each sub-result follows the same region rule: the given findRoi, or that
                        // sub-pattern's own GetFindROI.
                        subPatternResult.FindRoi = findRoi != null ? findRoi : GetFindROI(subPatternInfo);
                        patternResultList.Add(subPatternResult);
                    }
                    result = patternBlock.Find(patternResultList);
                    result.FindRoi = findRoi != null ? findRoi : GetFindROI(patternInfo);
                }
                else
                {
                    _logger.I("Pattern is not activated.", nameof(FindPatternBlock));
                }
            }
            else
            {
                _logger.I("Pattern does not exist.", nameof(FindPatternBlock));
            }

            base.SetPatternParams(patternInfo, result);
            return result;
        }

        public override void Draw(PatternInfo patternInfo, PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false)
        {
            // Patterns not in _patterns draw nothing.
            if (_patterns.ContainsKey(patternInfo))
            {
                IMilCameraDisplay milCameraDisplay = cameraDisplay as IMilCameraDisplay;
                IPatternFinder pattern;
                // A result that is not NotActivated and carries an index draws with the finder for
                // that index, which can differ from patternInfo's finder. Any other result falls
                // back to patternInfo's finder.
                if (patternResult.Status != eFoundStatus.NotActivated && patternResult.PatternIndex != null)
                {
                    pattern = base.GetPattern(patternResult.PatternIndex);
                }
                else
                {
                    pattern = _patterns[patternInfo];
                }

                // Block types such as line intersection and caliper draw the find regions of their
                // sub-results instead of their own.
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

        private void DrawPatternResult(IPatternFinder pattern, PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            DrawFindROI(patternResult, milCameraDisplay, isFixturePattern);

            pattern.Draw(patternResult, milCameraDisplay, isFixturePattern);
        }

        private void DrawPatternBlockResult(IPatternFinder pattern, PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            // For each merged result, takes the two sub-results of a LineIntersectionResult or a
            // CaliperResult. Any other result type leaves both null, and DrawFindROI then draws
            // nothing for them.
            foreach (BaseResult baseResult in patternResult.Results)
            {
                PatternResult subPattern1 = null;
                PatternResult subPattern2 = null;

                if (baseResult.GetType() == typeof(LineIntersectionResult))
                {
                    LineIntersectionResult lineIntersect = baseResult as LineIntersectionResult;
                    subPattern1 = lineIntersect.Line1PatternResult;
                    subPattern2 = lineIntersect.Line2PatternResult;
                }
                else if (baseResult.GetType() == typeof(CaliperResult))
                {
                    CaliperResult caliper = baseResult as CaliperResult;
                    subPattern1 = caliper.PatternResultFirst;
                    subPattern2 = caliper.PatternResultSecond;
                }
                DrawFindROI(subPattern1, milCameraDisplay, isFixturePattern);
                DrawFindROI(subPattern2, milCameraDisplay, isFixturePattern);

                pattern.Draw(patternResult, milCameraDisplay, isFixturePattern);
            }
        }

        /// <summary>
        /// Picks a color, then adds the result's find region to the display. A null result adds
        /// nothing.
        /// </summary>
        private void DrawFindROI(PatternResult patternResult, IMilCameraDisplay milCameraDisplay, bool isFixturePattern)
        {
            MIL_INT milColor = MIL.M_NULL;
            if (patternResult == null)
            {

            }
            else
            {
                // A Brightness result that was found is always green. Other statuses and types
                // take their color from GraphicColors by status and fixture flag.
                if (patternResult.PatternType == ePatternType.Brightness && patternResult.Status == eFoundStatus.Found)
                {
                    milColor = ColorConverter.ConvertColor(eColor.Green);
                }
                else if (patternResult.PatternType == ePatternType.MultiLineFinder)
                {
                    // Each entry in Results must be a LineFinderResult, or the foreach cast
                    // throws. Every line draws its own region in its own status color, and the
                    // return skips the outer region.
                    foreach (LineFinderResult patRes in patternResult.Results)
                    {
                        milColor = GraphicColors.GetFindRoiColor(patRes.Status, isFixturePattern);
                        milCameraDisplay.AddPatternResultFindRoi(milColor, patRes.FindRoi);
                    }
                    return;
                }
                else
                {
                    milColor = GraphicColors.GetFindRoiColor(patternResult.Status, isFixturePattern);
                }
                milCameraDisplay.AddPatternResultFindRoi(milColor, patternResult.FindRoi);
            }
        }

        /// <summary>
        /// Creates a new finder bound to patternInfo for its PatternType. The three V-prefixed
        /// device types are fetched from the machine pattern manager instead of being created here.
        /// Any other type logs an error and returns null, so callers must handle null.
        /// </summary>
        public override IPatternFinder CreatePattern(PatternInfo patternInfo)
        {
            switch (patternInfo.PatternType)
            {
                case ePatternType.ImageModel:
                    return new ImageModelFinder(patternInfo);
                case ePatternType.ShapeModel:
                    return new ShapeModelFinder(patternInfo);
                case ePatternType.PatternMatching:
                    return new PatternMatching(patternInfo);

                case ePatternType.LineFinder:
                    return new LineFinder(patternInfo);
                case ePatternType.MultiLineFinder:
                    return new MultiLineFinder(patternInfo);
                case ePatternType.Calliper:
                    return new Caliper(patternInfo);
                case ePatternType.EdgeFinder:
                    return new EdgeFinder(patternInfo);
                case ePatternType.Blob:
                    return new Blob(patternInfo);
                case ePatternType.MCodeReader:
                    return new BarCodeReader(patternInfo);
                case ePatternType.Brightness:
                    return new Brightness(patternInfo);
                case ePatternType.LineIntersect:
                    return new LineIntersection(patternInfo);
                case ePatternType.LineWidth:
                    return new LineWidth(patternInfo);
                
                //below are Device pattern
                case ePatternType.VPatternMatching:
                case ePatternType.VShapeModel:
                case ePatternType.VImageModel:
                    return EquipAdapter.Instance.MachinePatternManager.GetPattern(patternInfo);
                default:
                    _logger.E(
                        $"No matching of PatternType : {patternInfo.PatternType}", nameof(CreatePattern));
                    return null;
            }
        }

        /// <summary>
        /// Builds pattern infos from the folder layout
        /// curRecipePath/SubPath.Pattern/unit/subsystem/FOV/block/pattern. For example, unit 1,
        /// subsystem 2, FOV 0, block 3 and folder "05" give pattern id 5 in block 3. A missing
        /// subsystem recipe yields an empty list.
        /// </summary>
        public override List<PatternInfo> GetPatternInfoListFromFiles(string curRecipePath)
        {
            List<PatternInfo> patternInfoList = new List<PatternInfo>();

            SubSysRecipe subSysRecipe = VisionRecipeManager.GetSubSysRecipe(_subSysInfo);
            if (subSysRecipe != null)
            {
                foreach (var fovRecipe in subSysRecipe.FovRecipes)
                {
                    var camRecipe = fovRecipe.CamRecipe;

                    // Only block folders 0 to 9 are scanned. Higher block numbers are never read.
                    for (int blockId = 0; blockId < 10; blockId++)
                    {
                        string srcPath = Path.Combine(curRecipePath,
                            SubPath.Pattern,
                            ((int)_subSysInfo.UnitId).ToString(),
                            ((int)_subSysInfo.SubSysId).ToString(),
                            ((int)fovRecipe.FovId).ToString(),
                            blockId.ToString());

                        if (Directory.Exists(srcPath))
                        {
                            // The "??" filter matches folder names of up to two characters, such
                            // as "7" or "05". Convert.ToInt32 below throws on a name like "ab".
                            string[] patternDirs = Directory.GetDirectories(srcPath, "??", SearchOption.TopDirectoryOnly);
                            foreach (var patternDir in patternDirs)
                            {
                                if (Directory.Exists(patternDir))
                                {
                                    string patternInfoFilePath = Path.Combine(patternDir, SubPath.PatternInfoJson);
                                    if (File.Exists(patternInfoFilePath))
                                    {
                                        FovPatternInfo newPatternInfo = LoadPatternInfoFromFile(patternInfoFilePath);

                                        // The MIL system id comes from the FOV's camera and is 0
                                        // when that camera has no CamConfig.
                                        newPatternInfo.MilSystemId = GetMilSystemId(camRecipe.CamId);
                                        // The index is rebuilt from the folder position and recipe
                                        // data, so where the folder sits decides the pattern's
                                        // index, whatever the JSON contains.
                                        newPatternInfo.PatternIndex = new FovPatternIndex(
                                            _subSysInfo,
                                            fovRecipe.FovId,
                                            fovRecipe.FovName,
                                            blockId,
                                            Convert.ToInt32(Path.GetFileName(patternDir)));
                                        patternInfoList.Add(newPatternInfo);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            return patternInfoList;
        }
        
        private FovPatternInfo LoadPatternInfoFromFile(string filePath)
        {
            // Reads the whole file and deserializes it with Json.NET. The as-cast gives null if
            // the result is not a FovPatternInfo.
            return JsonConvert.DeserializeObject(File.ReadAllText(filePath), typeof(FovPatternInfo)) as FovPatternInfo;
        }

        public static int GetMilSystemId(eCamId camId)
        {
            // Looks up the device config by the camera enum's name. A missing config, or one that
            // is not a CamConfig, returns 0. Otherwise it returns the MIL system for the board
            // type and slot.
            var cameraConfig = VisionEnv.AuroraEnv.DeviceManager.GetDeviceConfig(camId.ToString()) as CamConfig;
            if (cameraConfig != null)
            {
                return (int)MilEnvironment.Instance.GetSystem(cameraConfig.CamConnConfig.BoardType,
                    cameraConfig.CamConnConfig.BoardSlotPos);
            }
            return 0;
        }

        private Dictionary<T, U> SortDictionary<T, U>(Dictionary<T, U> dict)
        {
            // Orders entries by key with the key type's default comparer, then builds a new
            // dictionary in that order.
            return dict.OrderBy(item => item.Key).ToDictionary(x => x.Key, x => x.Value);
        }

        /// <summary>
        /// Only ImageModel, ShapeModel and PatternMatching construct a new finder, not the one in
        /// _patterns, to read the count. Every other type reports 1.
        /// </summary>
        public override int GetFindNumber(PatternInfo patternInfo)
        {
            if (patternInfo.PatternType == ePatternType.ImageModel)
            {
                ImageModelFinder finder = new ImageModelFinder(patternInfo);
                return finder.GetFindNumber();
            }
            else if (patternInfo.PatternType == ePatternType.ShapeModel)
            {
                ShapeModelFinder finder = new ShapeModelFinder(patternInfo);
                return finder.GetFindNumber();
            }
            else if (patternInfo.PatternType == ePatternType.PatternMatching)
            {
                PatternMatching finder = new PatternMatching(patternInfo);
                return finder.GetFindNumber();
            }
            return 1;
        }

        public override bool IsTrainPattern(PatternInfo patternInfo)
        {
            // True when the finder the base class holds for patternInfo implements IPatternTrain.
            IPatternFinder finder = base.GetPattern(patternInfo);
            if (finder is IPatternTrain)
            {
                return true;
            }
            else
            {
                return false;
            }
        }
    }
}
