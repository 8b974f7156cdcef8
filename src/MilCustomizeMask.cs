/*
 * Lazily created singleton that caches one mask image buffer together with its file path, so
 * repeated preprocessing with the same mask file loads it once. LoadMaskingImage must run before
 * Mask has anything to apply. Mask combines source and cached mask with MimArith, or copies the
 * source when no mask is loaded. The lock covers only instance creation, not loading or masking.
 */
using Matrox.MatroxImagingLibrary;
using System.IO;

namespace MilPattern
{
    internal class MilCustomizeMask
    {
        private static readonly object _lock = new object();
        private static MilCustomizeMask _instance;
        public static MilCustomizeMask Instance
        {
            get
            {
                // The lock ensures concurrent first calls create only one instance.
                lock (_lock)
                {
                    if (_instance == null) _instance = new MilCustomizeMask();
                }
                return _instance;
            }
        }

        private MIL_ID _activatedMilId = MIL.M_NULL;
        private string _activatedFilePath = "";

        private MilCustomizeMask()
        {
        }

        public MIL_ID GetActivatedMilId()
        {
            return _activatedMilId;
        }

        public string GetActivatedFilePath()
        {
            return _activatedFilePath;
        }

        public bool IsImageFile(string filePath)
        {
            // The match is case-insensitive through ToLower; any other extension, or none at all,
            // counts as not an image.
            string[] imageExtension = { ".mim", ".jpg", ".jpeg", ".png", ".bmp", ".tif", ".tiff" };
            string ext = Path.GetExtension(filePath).ToLower();

            foreach (string e in imageExtension)
            {
                if (ext == e) return true;
            }
            return false;
        }
        public void LoadMaskingImage(string filePath, MIL_ID milSystem)
        {
            if (!IsImageFile(filePath)) return;

            // Reloads when nothing is cached or the path differs, freeing the previous buffer
            // first so only one mask buffer is held at a time.
            if (_activatedMilId == MIL.M_NULL || _activatedFilePath != filePath)
            {
                if (_activatedMilId != MIL.M_NULL) MIL.MbufFree(_activatedMilId);
                _activatedMilId = MilCommon.MilEnvironment.LoadImage(filePath, milSystem);
                _activatedFilePath = filePath;
            }
        }

        public void Mask(MIL_ID srcImage, MIL_ID dstImage)
        {
            if (_activatedFilePath != "" && _activatedMilId != MIL.M_NULL)
                MIL.MimArith(srcImage, _activatedMilId, dstImage, 23L);
            else
                MilCommon.MilEnvironment.CopyImage(srcImage, dstImage);
        }
    }
}
