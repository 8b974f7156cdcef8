/*
 * Holds, as static state, the recipe and settings the host fills in: subsystems with their FOVs
 * and cameras, the root and recipe directories, and device configs. Alongside them are the
 * subjects that announce recipe changes. The query methods on VisionRecipeManager walk
 * SubSysRecipes on every call, so they reflect whichever list was assigned last. SubSysInfo
 * equality rests on its unit and subsystem key, which lets agent registries and recipe lookups
 * match instances built afresh.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using Aurora.Api.DataType;

namespace VisionCommon
{
    public class SubSysInfo
    {
        public eUnitId UnitId { get; set; }
        public eSubSysId SubSysId { get; set; }

        public string GetKey()
        {
            // The enum names of the unit and subsystem, joined with an underscore.
            return $"{UnitId}_{SubSysId}";
        }

        public override bool Equals(object obj)
        {
            // Two infos with the same unit and subsystem are equal even when they are different
            // objects.
            return obj is SubSysInfo other && other.GetKey() == GetKey();
        }

        public override int GetHashCode()
        {
            return GetKey().GetHashCode();
        }
    }

    public class FovInfo
    {
        public eUnitId UnitId { get; set; }
        public eSubSysId SubSysId { get; set; }
        public eFovId FovId { get; set; }
    }

    public class CamRecipe
    {
        public eCamId CamId { get; set; }
    }

    public class FovRecipe
    {
        public eFovId FovId { get; set; }
        public string FovName { get; set; }
        public CamRecipe CamRecipe { get; set; }
    }

    public class SubSysRecipe
    {
        public SubSysInfo SubSysInfo { get; set; }
        public List<FovRecipe> FovRecipes { get; set; } = new List<FovRecipe>();
    }

    /// <summary>
    /// The recipe the host fills: its subsystems, each with its FOVs and their cameras.
    /// </summary>
    public static class VisionRecipeManager
    {
        public static List<SubSysRecipe> SubSysRecipes { get; set; } = new List<SubSysRecipe>();

        public static List<eCamId> GetCamIds()
        {
            // Every FovRecipe needs a CamRecipe here, or the select throws. Distinct keeps the
            // order of first appearance.
            return SubSysRecipes.SelectMany(s => s.FovRecipes).Select(f => f.CamRecipe.CamId).Distinct().ToList();
        }

        public static List<eUnitId> GetUnitIds()
        {
            return GetSubSysInfos().Select(s => s.UnitId).Distinct().ToList();
        }

        public static List<SubSysInfo> GetSubSysInfos()
        {
            return SubSysRecipes.Select(s => s.SubSysInfo).ToList();
        }

        public static List<SubSysInfo> GetSubSysInfos(eUnitId unitId)
        {
            return GetSubSysInfos().Where(s => s.UnitId == unitId).ToList();
        }

        public static SubSysRecipe GetSubSysRecipe(SubSysInfo subSysInfo)
        {
            // First match, or null when the subsystem is not in the recipe.
            return SubSysRecipes.FirstOrDefault(s => s.SubSysInfo.Equals(subSysInfo));
        }

        public static FovRecipe GetFovRecipe(eUnitId unitId, eSubSysId subSysId, eFovId fovId)
        {
            // A temporary key built from the ids is enough, because lookup compares by key and not
            // by reference.
            var subSysRecipe = GetSubSysRecipe(new SubSysInfo { UnitId = unitId, SubSysId = subSysId });
            // Null when either the subsystem or the FOV is missing.
            return subSysRecipe?.FovRecipes.FirstOrDefault(f => f.FovId == fovId);
        }

        public static FovRecipe GetFovRecipe(FovInfo fovInfo)
        {
            return GetFovRecipe(fovInfo.UnitId, fovInfo.SubSysId, fovInfo.FovId);
        }
    }

    /// <summary>
    /// The host raises these when the recipe's structure changes and when a recipe is activated.
    /// </summary>
    public static class VisionEventId
    {
        /// <summary>
        /// Subjects only pass on events raised after a subscriber joins; earlier events are not
        /// replayed.
        /// </summary>
        public static Subject<object> RecipeUpdate { get; } = new Subject<object>();
        public static Subject<object> RecipeActivated { get; } = new Subject<object>();

        public static IObservable<object> GetRecipeUpdateObservable()
        {
            // AsObservable hides OnNext, so subscribers can listen but cannot raise the event.
            return RecipeUpdate.AsObservable();
        }

        public static IObservable<object> GetRecipeActivatedObservable()
        {
            return RecipeActivated.AsObservable();
        }
    }

    public class VisionSetting
    {
        public string RootDirPath { get; set; }
        public string CurrentRecipeDirPath { get; set; }
        /// <summary>
        /// The default of 1.0 leaves measurements in pixels until the host sets a real size.
        /// </summary>
        public double PixelSizeMm { get; set; } = 1.0;
    }

    public static class VisionSettingManager
    {
        public static VisionSetting VisionSetting { get; set; } = new VisionSetting();
    }

    public enum eBoardType
    {
        Host,
        FrameGrabber
    }

    public class CamConnConfig
    {
        public eBoardType BoardType { get; set; }
        public int BoardSlotPos { get; set; }
    }

    public class CamConfig
    {
        public CamConnConfig CamConnConfig { get; set; } = new CamConnConfig();
    }

    /// <summary>
    /// Device configs by device name (a camera's is its eCamId name).
    /// </summary>
    public class DeviceManager
    {
        /// <summary>
        /// Configs are stored untyped; the caller casts to the type it expects, such as CamConfig.
        /// </summary>
        private readonly Dictionary<string, object> _configs = new Dictionary<string, object>();

        public object GetDeviceConfig(string deviceName)
        {
            // Null for an unknown device name.
            return _configs.TryGetValue(deviceName, out var config) ? config : null;
        }

        public void SetDeviceConfig(string deviceName, object config)
        {
            // Replaces any config already held under that name.
            _configs[deviceName] = config;
        }
    }

    public class AuroraEnv
    {
        public DeviceManager DeviceManager { get; set; } = new DeviceManager();
    }

    public static class VisionEnv
    {
        public static AuroraEnv AuroraEnv { get; set; } = new AuroraEnv();
    }

    public static class ThumbnailUtil
    {
        public static ImageSize GetImageSize()
        {
            // Fixed thumbnail size of 160 by 120.
            return new ImageSize(160, 120);
        }

        /// <summary>
        /// A blank placeholder for a pattern with no picture of its own.
        /// </summary>
        public static Bitmap GetDefaultImage()
        {
            var size = GetImageSize();
            // The caller owns the new bitmap and must dispose it.
            return new Bitmap(size.Width, size.Height);
        }
    }
}
