/*
 * Says where a pattern's files live and how patterns are told apart. PatternIndex and its two
 * subclasses build a relative folder path, and that string alone drives equality, hashing and
 * display, so two indexes naming the same folder are the same key. PatternInfo takes its equality
 * from its index, which lets agents key dictionaries by infos read from JSON once the index is set
 * from the folder. PatternConstants resolves the full folder: under the settings root for camera
 * patterns, and under the current recipe directory for all others. The interfaces state what a
 * finder, a trainable finder, a line-pattern block and a display must offer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using Newtonsoft.Json;

namespace VisionCommon
{
    /// <summary>
    /// Where a pattern lives; its relative folder under &lt;root&gt;/Pattern/ is also its identity.
    /// </summary>
    public class PatternIndex : ICloneable
    {
        public int PatternId { get; set; }
        public int PatternSubId { get; set; }

        public virtual string GetSubPatternDirectoryPath()
        {
            // Base layout <PatternSubId>/<PatternId, two digits>; for example, sub id 3 and id 7
            // give 3/07.
            return Path.Combine(PatternSubId.ToString(), PatternId.ToString("00"));
        }

        public virtual object Clone()
        {
            // A shallow copy of the runtime type, so subclass fields such as FovName or CamId come
            // along.
            return MemberwiseClone();
        }

        public override bool Equals(object obj)
        {
            // Compares folder paths only. FovName is not part of the path, so it never affects
            // equality.
            return obj is PatternIndex other && other.GetSubPatternDirectoryPath() == GetSubPatternDirectoryPath();
        }

        public override int GetHashCode()
        {
            // Hashes the same string Equals compares, keeping the two consistent.
            return GetSubPatternDirectoryPath().GetHashCode();
        }

        public override string ToString()
        {
            // For example, 1/2/3/0/07 becomes 1_2_3_0_07.
            return GetSubPatternDirectoryPath().Replace(Path.DirectorySeparatorChar, '_');
        }
    }

    /// <summary>
    /// Folder: &lt;unit&gt;/&lt;subsystem&gt;/&lt;fov&gt;/&lt;block (PatternSubId)&gt;/&lt;PatternId, two digits&gt;.
    /// </summary>
    public class FovPatternIndex : PatternIndex
    {
        public eUnitId UnitId { get; set; }
        public eSubSysId SubSysId { get; set; }
        public eFovId FovId { get; set; }
        /// <summary>
        /// Display name only; it is left out of the path, equality and hash.
        /// </summary>
        public string FovName { get; set; }

        public FovPatternIndex(eUnitId unitId, eSubSysId subSysId, eFovId fovId, int patternId, int patternSubId)
        {
            UnitId = unitId;
            SubSysId = subSysId;
            FovId = fovId;
            PatternId = patternId;
            PatternSubId = patternSubId;
        }

        /// <summary>
        /// Note the order: blockId becomes PatternSubId and patternId becomes PatternId, the
        /// reverse of the other constructor's parameter order.
        /// </summary>
        public FovPatternIndex(SubSysInfo subSysInfo, eFovId fovId, string fovName, int blockId, int patternId)
            : this(subSysInfo.UnitId, subSysInfo.SubSysId, fovId, patternId, blockId)
        {
            FovName = fovName;
        }

        public static string GetPrefix(eUnitId unitId, eSubSysId subSysId, eFovId fovId)
        {
            // Uses the enums' numeric values. The trailing separator makes prefix tests match
            // whole path components; for example, unit 1, subsystem 2 and fov 3 give 1/2/3/.
            return Path.Combine(((int)unitId).ToString(), ((int)subSysId).ToString(), ((int)fovId).ToString()) + Path.DirectorySeparatorChar;
        }

        public override string GetSubPatternDirectoryPath()
        {
            // For example, 1/2/3/ followed by block 4 and pattern 7 gives 1/2/3/4/07.
            return GetPrefix(UnitId, SubSysId, FovId) + base.GetSubPatternDirectoryPath();
        }
    }

    /// <summary>
    /// Folder: &lt;camera&gt;/&lt;PatternId&gt;/&lt;PatternSubId, two digits&gt;.
    /// </summary>
    public class CamPatternIndex : PatternIndex
    {
        public eCamId CamId { get; set; }

        /// <summary>
        /// id1 is stored as PatternId and id2 as PatternSubId.
        /// </summary>
        public CamPatternIndex(eCamId camId, int id1, int id2)
        {
            CamId = camId;
            PatternId = id1;
            PatternSubId = id2;
        }

        public static string GetPrefix(eCamId camId)
        {
            return ((int)camId).ToString() + Path.DirectorySeparatorChar;
        }

        public override string GetSubPatternDirectoryPath()
        {
            // Here PatternSubId is the padded part, unlike the base layout; for example, camera 2,
            // id1 5 and id2 1 give 2/5/01.
            return GetPrefix(CamId) + Path.Combine(PatternId.ToString(), PatternSubId.ToString("00"));
        }
    }

    /// <summary>
    /// A pattern's settings as kept in its PatternInfo.json; the index comes from its folder, so
    /// two infos are the same key when their indexes are.
    /// </summary>
    public class PatternInfo
    {
        public int MilSystemId { get; set; }
        /// <summary>
        /// The index is not saved in the JSON and must be set after loading. Infos whose index is
        /// still null all hash to 0 and compare equal to one another.
        /// </summary>
        [JsonIgnore]
        public PatternIndex PatternIndex { get; set; }
        public ePatternType PatternType { get; set; }
        public bool IsActivated { get; set; }
        public bool IsQuickFind { get; set; }
        public PreProcessingParam PreProcParam { get; set; } = new PreProcessingParam();

        public PatternIndex GetPatternIndex()
        {
            return PatternIndex;
        }

        public override bool Equals(object obj)
        {
            // The static object.Equals handles nulls on either side before deferring to
            // PatternIndex.Equals.
            return obj is PatternInfo other && Equals(other.PatternIndex, PatternIndex);
        }

        public override int GetHashCode()
        {
            return PatternIndex?.GetHashCode() ?? 0;
        }

        public override string ToString()
        {
            return $"{PatternType}[{PatternIndex}]";
        }
    }

    public class FovPatternInfo : PatternInfo
    {
    }

    public class CamPatternInfo : PatternInfo
    {
    }

    public static class PatternConstants
    {
        public static string GetSubPatternDirPath(PatternInfo patternInfo)
        {
            var patternIndex = patternInfo.GetPatternIndex();
            // Camera patterns are kept under the settings root, and every other index type under
            // the current recipe directory.
            string rootDirPath = patternIndex is CamPatternIndex ? VisionSettingManager.VisionSetting.RootDirPath : GetCurrentRecipeFilePath();
            return Path.Combine(rootDirPath, SubPath.Pattern, patternIndex.GetSubPatternDirectoryPath());
        }

        public static string GetCurrentRecipeFilePath()
        {
            return VisionSettingManager.VisionSetting.CurrentRecipeDirPath;
        }

        public static bool IsPatternBlock(ePatternType patternType)
        {
            // Only these two types are blocks built from two line patterns.
            return patternType == ePatternType.LineIntersection || patternType == ePatternType.LineWidth;
        }
    }

    /// <summary>
    /// The dirty flag marks a finder whose files changed since it was loaded.
    /// </summary>
    public class PatternBase
    {
        private bool _isDirty;

        public bool IsDirty()
        {
            return _isDirty;
        }

        public void CleanDirty()
        {
            _isDirty = false;
        }
    }

    public interface IPatternFinder : IDisposable
    {
        string FILE_EXT_PATTERN { get; set; }
        string GetPatternFilePath();
        int Load();
        int Save();
        int Create();
        int Remove();
        /// <summary>
        /// May return null; the agent's callers fall back to an empty ROI.
        /// </summary>
        ROI GetFindROI();
        int SetFindROI(ROI findRoi);
        IRunParam GetRunParam();
        int SetRunParam(IRunParam runParam);
        PatternResult Find(object image);
        /// <summary>
        /// Find(image) searches the finder's own find ROI and this overload searches the given one.
        /// PatternAgentBase.Find chooses between the two.
        /// </summary>
        PatternResult Find(object image, ROI findRoi);
        PatternResult GetNotFoundPatternResult();
        object GetTool();
        void Draw(PatternResult patternResult, ICameraDisplay cameraDisplay, bool isFixturePattern = false);
        Bitmap GetThumbnail();
    }

    public interface IPatternTrain
    {
        bool IsTrained();
        ITrainParam GetTrainParam();
        int Train(ITrainParam trainParam);
    }

    public interface IPatternBlock
    {
        List<int> GetPatternBlockIds();
        PatternResult Find(List<PatternResult> patternResults);
        Bitmap GetThumbnail(List<ROI> findRois);
    }

    public interface ICameraDisplay
    {
        void SetPatternTracking(Cross cross);
        void DrawPatternTrackings(List<Cross> crosses);
        void AddTextList(object color, ImagePoint position, List<string> texts);
    }

    /// <summary>
    /// The machine's own pattern types, handed in by the host.
    /// </summary>
    public interface IMachinePatternManager
    {
        IPatternFinder GetPattern(PatternInfo patternInfo);
    }

    public class EquipAdapter
    {
        /// <summary>
        /// A single shared instance. MachinePatternManager stays null until the host sets it.
        /// </summary>
        public static EquipAdapter Instance { get; } = new EquipAdapter();

        public IMachinePatternManager MachinePatternManager { get; set; }
    }
}

namespace VisionCommon.Strip.Pattern
{
}
