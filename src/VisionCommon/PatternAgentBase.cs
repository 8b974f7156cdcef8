/*
 * Keeps each agent's table of pattern finders, keyed by PatternInfo, and does the folder work
 * behind them. Remove deletes the pattern's folder under the agent's root along with its entry.
 * ReloadPattern disposes and rebuilds a single finder, and LoadPatterns builds one finder for each
 * info read back from the files. Lookups by PatternIndex scan the keys, because PatternInfo
 * equality rests only on its index. GetFixtureROI works out a fixture-moved ROI that Find then
 * uses only when it differs from the finder's own ROI. Two static registries keep one agent per
 * camera and one per subsystem; they are filled with SetAgent and pruned against the ids still in
 * use.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Aurora.Api;
using Matrox.MatroxImagingLibrary;

namespace VisionCommon
{
    /// <summary>
    /// What the Fov and Cam agents share: the patterns they hold, keyed by PatternInfo, and the
    /// folder work behind loading, reloading, removing and copying them.
    /// </summary>
    public abstract class PatternAgentBase
    {
        /// <summary>
        /// The finders are owned by this table. DropPattern and ClearPatterns dispose them as they
        /// leave it. Because keys compare by PatternIndex, a newly built PatternInfo with the same
        /// index finds the same entry.
        /// </summary>
        protected Dictionary<PatternInfo, IPatternFinder> _patterns = new Dictionary<PatternInfo, IPatternFinder>();
        /// <summary>
        /// May stay null; CopyPatternFiles logs through it only when it is set.
        /// </summary>
        protected Logger _logger;
        protected SubSysInfo _subSysInfo;

        public abstract Dictionary<PatternInfo, IPatternFinder> GetPatterns();
        public abstract List<PatternInfo> GetMainPatterns(SubSysInfo subSysInfo, eFovId fovId);
        public abstract List<PatternInfo> GetMainPatterns(FovInfo fovInfo);
        public abstract PatternInfo GetPatternInfo(FovInfo fovInfo, int patternId);
        public abstract string GetPatternInfoPath();
        public abstract int LoadPatterns();
        public abstract int CopyPattern(PatternIndex sourcePatternIndex, PatternIndex dstPatternIndex);
        public abstract PatternResult FindPattern(PatternInfo patternInfo, object image, ICameraDisplay cameraDisplay, FixtureResult fixtureResult);
        public abstract PatternResult FindPattern(PatternInfo patternInfo, object image, ROI findRoi = null);
        public abstract PatternResult FindPatternBlock(PatternInfo patternInfo, object image, ROI findRoi = null);
        public abstract void Draw(PatternInfo patternInfo, PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false);
        public abstract IPatternFinder CreatePattern(PatternInfo patternInfo);
        public abstract List<PatternInfo> GetPatternInfoListFromFiles(string curRecipePath);
        public abstract int GetFindNumber(PatternInfo patternInfo);
        public abstract bool IsTrainPattern(PatternInfo patternInfo);

        /// <summary>
        /// Null when no finder is held for the info.
        /// </summary>
        public virtual object GetTool(PatternInfo patternInfo)
        {
            return GetPattern(patternInfo)?.GetTool();
        }

        /// <summary>
        /// Keeps the infos whose relative folder starts with the prefix, sorted as strings. The
        /// prefixes from FovPatternIndex.GetPrefix and CamPatternIndex.GetPrefix end with a
        /// separator, so fov 3 does not also match fov 30. Block ids are not padded, so string
        /// order puts block 10 before block 2.
        /// </summary>
        public List<PatternInfo> GetMainPatterns(string prefix)
        {
            return _patterns.Keys.Where(info => info.GetPatternIndex().GetSubPatternDirectoryPath().StartsWith(prefix))
                .OrderBy(info => info.GetPatternIndex().GetSubPatternDirectoryPath()).ToList();
        }

        /// <summary>
        /// Linear scan over the keys. At most one key can match, since keys are equal exactly when
        /// their indexes are. Returns null when none matches.
        /// </summary>
        public PatternInfo GetPatternInfo(PatternIndex patternIndex)
        {
            return _patterns.Keys.FirstOrDefault(info => info.GetPatternIndex().Equals(patternIndex));
        }

        /// <summary>
        /// A null info gives null instead of reaching TryGetValue, which would throw on a null key.
        /// </summary>
        public IPatternFinder GetPattern(PatternInfo patternInfo)
        {
            return patternInfo != null && _patterns.TryGetValue(patternInfo, out var pattern) ? pattern : null;
        }

        public IPatternFinder GetPattern(PatternIndex patternIndex)
        {
            return GetPattern(GetPatternInfo(patternIndex));
        }

        /// <summary>
        /// Null both when no finder is held and when the finder has no find ROI.
        /// </summary>
        public ROI GetFindROI(PatternInfo patternInfo)
        {
            return GetPattern(patternInfo)?.GetFindROI();
        }

        /// <summary>
        /// Deletes the pattern's folder and entry; an index with neither is no error.
        /// </summary>
        public int Remove(PatternIndex patternIndex)
        {
            // The finder is disposed and dropped before its files go, so no live tool is left over
            // a deleted folder.
            DropPattern(patternIndex);

            // The full folder is <GetPatternInfoPath()>/<SubPath.Pattern>/<relative index path>,
            // for example <root>/Pattern/1/2/3/0/07 for a FOV pattern.
            string dirPath = Path.Combine(GetPatternInfoPath(), SubPath.Pattern, patternIndex.GetSubPatternDirectoryPath());
            if (Directory.Exists(dirPath))
            {
                // Recursive, so sub-folders and every file under the pattern go too.
                Directory.Delete(dirPath, true);
            }
            return 0;
        }

        /// <summary>
        /// The host calls this after it adds or edits a pattern: the tool of that index is built
        /// anew from its folder.
        /// </summary>
        public int ReloadPattern(PatternInfo patternInfo)
        {
            // The old entry goes first: setting an equal key would keep the old PatternInfo.
            DropPattern(patternInfo.GetPatternIndex());

            // If this fails, the old entry is already gone, so the index is left with no finder at
            // all.
            var pattern = CreatePattern(patternInfo);
            if (pattern == null)
            {
                // Failure code shared with CopyPatternFiles.
                return -1000000;
            }
            _patterns[patternInfo] = pattern;
            return 0;
        }

        /// <summary>
        /// Disposes before removing. A null finder stored under the key is tolerated.
        /// </summary>
        private void DropPattern(PatternIndex patternIndex)
        {
            var patternInfo = GetPatternInfo(patternIndex);
            if (patternInfo != null)
            {
                _patterns[patternInfo]?.Dispose();
                _patterns.Remove(patternInfo);
            }
        }

        /// <summary>
        /// Works on whatever dictionary is passed, not only _patterns. Each finder is disposed
        /// before the dictionary is emptied.
        /// </summary>
        public int ClearPatterns(Dictionary<PatternInfo, IPatternFinder> patterns)
        {
            foreach (var pattern in patterns.Values)
            {
                pattern?.Dispose();
            }
            patterns.Clear();
            return 0;
        }

        /// <summary>
        /// Adds into the given dictionary without clearing it, so an info already present is
        /// overwritten by index. Infos whose finder cannot be created are skipped silently, and 0
        /// is returned even then.
        /// </summary>
        public int LoadPatterns(Dictionary<PatternInfo, IPatternFinder> patterns)
        {
            foreach (var patternInfo in GetPatternInfoListFromFiles(GetPatternInfoPath()))
            {
                var pattern = CreatePattern(patternInfo);
                if (pattern != null)
                {
                    patterns[patternInfo] = pattern;
                }
            }
            return 0;
        }

        /// <summary>
        /// Copies recursively, overwriting existing files. CreateDirectory does nothing when the
        /// target exists. A missing source is logged and returns -1000000 before anything is
        /// created.
        /// </summary>
        public int CopyPatternFiles(string srcPath, string dstPath)
        {
            if (!Directory.Exists(srcPath))
            {
                _logger?.FuncE($"Source does NOT exist : {srcPath}", nameof(CopyPatternFiles));
                return -1000000;
            }

            Directory.CreateDirectory(dstPath);
            foreach (var filePath in Directory.GetFiles(srcPath))
            {
                File.Copy(filePath, Path.Combine(dstPath, Path.GetFileName(filePath)), true);
            }
            foreach (var dirPath in Directory.GetDirectories(srcPath))
            {
                CopyPatternFiles(dirPath, Path.Combine(dstPath, Path.GetFileName(dirPath)));
            }
            return 0;
        }

        /// <summary>
        /// The pattern's find ROI moved by the fixture's offset, then turned by its rotation (a MIL
        /// angle) about the fixture's origin; without a fixture, the find ROI itself.
        /// </summary>
        public ROI GetFixtureROI(PatternInfo patternInfo, FixtureResult fixtureResult)
        {
            // Cloned so the finder's own ROI is never moved. A finder with no ROI yields an empty
            // ROI.
            var findRoi = GetFindROI(patternInfo)?.Clone() as ROI ?? new ROI();
            if (fixtureResult == null)
            {
                return findRoi;
            }

            // Missing parts of the fixture result count as no rotation, origin (0,0) and no
            // offset.
            var rotation = fixtureResult.Rotation ?? new Angle();
            var origin = fixtureResult.Origin ?? new ImagePoint(0, 0);
            var offset = fixtureResult.Offset ?? new ImagePoint(0, 0);
            // The offset is added first, then the point is turned about the origin by the negated
            // rotation. For example, centre (100,50) with offset (10,0), origin (0,0) and zero
            // rotation gives (110,50).
            var center = MathUtil.Rotate(new ImagePoint(findRoi.CenterX + offset.X, findRoi.CenterY + offset.Y), -rotation, origin);
            findRoi.CenterX = center.X;
            findRoi.CenterY = center.Y;
            // The ROI's own angle gains the rotation with its sign kept. A null angle counts as 0
            // degrees.
            findRoi.Angle = Angle.CreateWithDegree((findRoi.Angle?.Degree ?? 0) + rotation.Degree);
            return findRoi;
        }

        /// <summary>
        /// Finds in the given ROI when a fixture moved it away from the pattern's own find ROI, else
        /// with the pattern's own find; the result keeps the ROI it was found in.
        /// </summary>
        public PatternResult Find(PatternInfo patternInfo, object image, ROI findRoi)
        {
            // The indexer throws KeyNotFoundException when no finder is held for the info.
            var pattern = _patterns[patternInfo];
            var ownRoi = pattern.GetFindROI() ?? new ROI();
            // Only the centre and angle are compared, exactly as doubles; width and height are
            // not. A null or empty findRoi means the finder's own search. An angle that is null on
            // one side and set on the other counts as moved.
            bool isMoved = !ROI.IsNullOrEmpty(findRoi) && (findRoi.CenterX != ownRoi.CenterX || findRoi.CenterY != ownRoi.CenterY || findRoi.Angle?.Degree != ownRoi.Angle?.Degree);
            var result = isMoved ? pattern.Find(image, findRoi) : pattern.Find(image);
            // A ROI set by the finder wins. Otherwise a copy of the given ROI is stored, which
            // stays null when none was given.
            result.FindRoi = result.FindRoi ?? findRoi?.Clone() as ROI;
            return result;
        }

        public void SetPatternParams(PatternInfo patternInfo, PatternResult patternResult)
        {
            // Cloned so later edits to the result's index do not reach the info's.
            patternResult.PatternIndex = patternInfo.GetPatternIndex().Clone() as PatternIndex;
            patternResult.PatternType = patternInfo.PatternType;
        }

        /// <summary>
        /// Moves each found line's position to the point of its fitted line nearest the centre of
        /// its find ROI, and marks it on the display.
        /// </summary>
        public void SetLineCenterPoint(PatternResult patternResult, PatternInfo patternInfo, ICameraDisplay cameraDisplay)
        {
            // Only LineFinderResult entries are touched. A null Results list means nothing is
            // done.
            foreach (var result in (patternResult.Results ?? new List<BaseResult>()).OfType<LineFinderResult>())
            {
                var line = result.LineEquation;
                // The line's own ROI is preferred; the pattern result's ROI is the fallback.
                var roi = result.FindRoi ?? patternResult.FindRoi;
                // norm is A²+B². It is zero when the line or ROI is missing or the line is
                // degenerate, and then the position is left as found.
                double norm = line == null || roi == null ? 0 : line.A * line.A + line.B * line.B;
                if (norm > 0)
                {
                    // This is the foot of the perpendicular from the ROI centre to Ax+By+C=0. For
                    // example, line x−5=0 (A=1, B=0, C=−5) and centre (8,3) give distance 3 and
                    // position (5,3).
                    double distance = (line.A * roi.CenterX + line.B * roi.CenterY + line.C) / norm;
                    result.ImagePosition = new ImagePoint(roi.CenterX - distance * line.A, roi.CenterY - distance * line.B);
                }
                // A cross is set even when the position was left unchanged.
                cameraDisplay?.SetPatternTracking(new Cross(result.ImagePosition));
            }
        }
    }

    public static class CamPatternAgentManager
    {
        /// <summary>
        /// One agent per camera. Static, so it is shared by every caller in the process.
        /// </summary>
        private static readonly Dictionary<eCamId, PatternAgentBase> _agents = new Dictionary<eCamId, PatternAgentBase>();

        public static PatternAgentBase GetAgent(eCamId camId)
        {
            // Null for a camera with no agent yet.
            return _agents.TryGetValue(camId, out var agent) ? agent : null;
        }

        public static void Clear()
        {
            _agents.Clear();
        }

        /// <summary>
        /// Removes the agents of cameras missing from the list. The ToList snapshot is needed
        /// because removing while enumerating Keys would throw.
        /// </summary>
        public static void DeleteUnusedAgent(IEnumerable<eCamId> usedCamIds)
        {
            foreach (var camId in _agents.Keys.Except(usedCamIds).ToList())
            {
                _agents.Remove(camId);
            }
        }

        public static bool IsNewCamId(eCamId camId)
        {
            return !_agents.ContainsKey(camId);
        }

        /// <summary>
        /// Replaces any agent already held for the camera.
        /// </summary>
        public static void SetAgent(eCamId camId, PatternAgentBase agent)
        {
            _agents[camId] = agent;
        }
    }

    public static class FovPatternAgentManager
    {
        /// <summary>
        /// Keyed by SubSysInfo, which compares by unit and subsystem. A freshly built SubSysInfo
        /// with the same ids therefore finds the same agent.
        /// </summary>
        private static readonly Dictionary<SubSysInfo, PatternAgentBase> _agents = new Dictionary<SubSysInfo, PatternAgentBase>();

        public static PatternAgentBase GetAgent(SubSysInfo subSysInfo)
        {
            return _agents.TryGetValue(subSysInfo, out var agent) ? agent : null;
        }

        public static void Clear()
        {
            _agents.Clear();
        }

        public static void DeleteUnusedAgent(IEnumerable<SubSysInfo> usedSubSysInfos)
        {
            // Snapshot taken for the same reason as in CamPatternAgentManager.DeleteUnusedAgent.
            foreach (var subSysInfo in _agents.Keys.Except(usedSubSysInfos).ToList())
            {
                _agents.Remove(subSysInfo);
            }
        }

        public static bool IsNewSubSysInfo(SubSysInfo subSysInfo)
        {
            return !_agents.ContainsKey(subSysInfo);
        }

        public static void SetAgent(SubSysInfo subSysInfo, PatternAgentBase agent)
        {
            _agents[subSysInfo] = agent;
        }
    }
}
