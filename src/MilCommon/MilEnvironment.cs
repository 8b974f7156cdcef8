/*
 * Wraps the MIL application in a singleton whose constructor allocates the application once, and
 * caches MIL systems per board type and slot. Static helpers create, convert, crop, measure, load
 * and export buffers; a helper that makes a new buffer places it on the owner system of its input.
 * GetBrightnessWithCropRoi chains ROI fitting, CropImage and a pixel read, then frees the crop
 * itself. The file also defines the display interface the tools draw on, a colour mapper, a timing
 * config, and enums whose values are MIL constants so that a cast passes them straight to MIL
 * calls.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;
using Aurora.Api.DataType;
using Matrox.MatroxImagingLibrary;
using VisionCommon;

namespace MilCommon
{
    /// <summary>
    /// The MIL application, its systems and the buffer helpers the tools share. Every method that
    /// returns a buffer returns a new one that the caller frees with FreeImage.
    /// </summary>
    public class MilEnvironment
    {
        public static MilEnvironment Instance { get; } = new MilEnvironment();

        /// <summary>
        /// Set by MappAlloc in the private constructor.
        /// </summary>
        private readonly MIL_ID _application = MIL.M_NULL;
        /// <summary>
        /// Keyed "boardType:slot", for example the board name followed by ":0" for slot 0.
        /// </summary>
        private readonly Dictionary<string, MIL_ID> _systems = new Dictionary<string, MIL_ID>();

        private MilEnvironment()
        {
            MIL.MappAlloc(MIL.M_DEFAULT, ref _application);
        }

        public bool HasValidLicense()
        {
            MIL_INT licensedModules = 0;
            MIL.MappInquire(MIL.M_LICENSE_MODULES, ref licensedModules);
            // A zero mask means no licensed module, which returns false.
            return licensedModules != 0;
        }

        public MIL_ID GetSystem(eBoardType boardType, int boardSlotPos)
        {
            string key = $"{boardType}:{boardSlotPos}";
            // The first request for a key allocates the system; later requests return the cached
            // id.
            if (!_systems.TryGetValue(key, out var system))
            {
                MIL.MsysAlloc(boardType.ToString(), boardSlotPos, MIL.M_DEFAULT, ref system);
                _systems[key] = system;
            }
            return system;
        }

        public static bool IsColorImage(MIL_ID image)
        {
            // More than one band counts as colour, so a 3-band RGB buffer returns true and a
            // 1-band buffer false.
            return MIL.MbufInquire(image, MIL.M_SIZE_BAND, MIL.M_NULL) > 1;
        }

        public static MIL_ID ConvertToGray(MIL_ID image)
        {
            // The result is a new 8-bit single-band buffer of the same size on the same system;
            // the input is not freed.
            MIL_ID gray = GetCompatibleGrayImageBuffer(image);
            MIL.MimConvert(image, gray, MIL.M_RGB_TO_L);
            return gray;
        }

        public static void FreeImage(MIL_ID image)
        {
            // M_NULL is skipped, so passing an id that was never allocated does nothing.
            if (image != MIL.M_NULL)
            {
                MIL.MbufFree(image);
            }
        }

        public static void ClearImage(MIL_ID image)
        {
            MIL.MbufClear(image, 0);
        }

        public static void CopyImage(MIL_ID srcImage, MIL_ID dstImage)
        {
            MIL.MbufCopy(srcImage, dstImage);
        }

        /// <summary>
        /// Copies the axis-aligned box at (Left, Top) of the ROI's size into a new buffer.
        /// </summary>
        public static MIL_ID CropImage(MIL_ID image, ROI roi)
        {
            MIL_ID child = MIL.M_NULL;
            MIL_ID crop = MIL.M_NULL;
            // Left, Top, Width and Height are rounded to whole pixels; CenterX 10.4 with Width 5
            // gives Left 7.9, which rounds to 8. The child is only a view and is freed once its
            // pixels are copied.
            MIL.MbufChild2d(image, (long)Math.Round(roi.Left), (long)Math.Round(roi.Top), (long)Math.Round(roi.Width), (long)Math.Round(roi.Height), ref child);
            // The crop keeps the source's band count but is always 8-bit unsigned.
            MIL.MbufAllocColor(GetSystemOfBuffer(image), MIL.MbufInquire(image, MIL.M_SIZE_BAND, MIL.M_NULL),
                (long)Math.Round(roi.Width), (long)Math.Round(roi.Height), MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, ref crop);
            MIL.MbufCopy(child, crop);
            MIL.MbufFree(child);
            return crop;
        }

        public static ImagePoint GetImageCenter(MIL_ID image)
        {
            var size = GetImageSize(image);
            // The centre is in fractional pixels; 640x480 gives (320, 240).
            return new ImagePoint(size.Width / 2.0, size.Height / 2.0);
        }

        public static ImageSize GetImageSize(MIL_ID image)
        {
            return new ImageSize((int)MIL.MbufInquire(image, MIL.M_SIZE_X, MIL.M_NULL), (int)MIL.MbufInquire(image, MIL.M_SIZE_Y, MIL.M_NULL));
        }

        public static bool ImageSizeEquals(MIL_ID image1, MIL_ID image2)
        {
            var size1 = GetImageSize(image1);
            var size2 = GetImageSize(image2);
            return size1.Width == size2.Width && size1.Height == size2.Height;
        }

        public static MIL_ID GetCompatibleImageBuffer(ImageSize imageSize, MIL_ID milSystemId)
        {
            MIL_ID image = MIL.M_NULL;
            // A single-band 8-bit buffer with image and processing attributes.
            MIL.MbufAlloc2d(milSystemId, imageSize.Width, imageSize.Height, MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, ref image);
            return image;
        }

        public static MIL_ID GetCompatibleGrayImageBuffer(MIL_ID image)
        {
            return GetCompatibleImageBuffer(GetImageSize(image), GetSystemOfBuffer(image));
        }

        public static MIL_ID GetSystemOfBuffer(MIL_ID image)
        {
            return (MIL_ID)MIL.MbufInquire(image, MIL.M_OWNER_SYSTEM, MIL.M_NULL);
        }

        /// <summary>
        /// The id passed may be a system or a buffer; the image is restored on that system.
        /// </summary>
        public static MIL_ID LoadImage(string filePath, MIL_ID milSystemId)
        {
            MIL_ID image = MIL.M_NULL;
            MIL.MbufRestore(filePath, milSystemId, ref image);
            return image;
        }

        public static Bitmap ConvertToBitmap(MIL_ID image)
        {
            var size = GetImageSize(image);
            int bands = (int)MIL.MbufInquire(image, MIL.M_SIZE_BAND, MIL.M_NULL);
            // The indexing below reads the buffer as whole planes in band order, with each plane
            // being Width*Height bytes.
            int planeSize = size.Width * size.Height;
            var pixels = new byte[planeSize * bands];
            MIL.MbufGet(image, pixels);

            var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, size.Width, size.Height), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var row = new byte[data.Stride];
            for (int y = 0; y < size.Height; y++)
            {
                for (int x = 0; x < size.Width; x++)
                {
                    int i = y * size.Width + x;
                    // Format24bppRgb stores blue, green, red, so band 0 goes to offset 2 and band
                    // 2 to offset 0. With one band, the grey value fills all three offsets.
                    row[x * 3 + 2] = pixels[i];
                    row[x * 3 + 1] = pixels[bands > 1 ? planeSize + i : i];
                    row[x * 3] = pixels[bands > 1 ? 2 * planeSize + i : i];
                }
                // The whole stride is copied; padding bytes past Width*3 are still zero from the
                // array's allocation.
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, data.Stride);
            }
            bitmap.UnlockBits(data);
            return bitmap;
        }

        /// <summary>
        /// The grey level of one pixel: Min, Max and Avg are all that value.
        /// </summary>
        public static BrightnessResult GetBrightness(MIL_ID image, ImagePoint point)
        {
            // Snaps to the pixel centre; point (3.7, 5.2) gives a 1x1 ROI centred at (3.5, 5.5),
            // whose Left/Top (3, 5) is that pixel.
            var roi = new ROI(new ImagePoint(Math.Floor(point.X) + 0.5, Math.Floor(point.Y) + 0.5), 1, 1);
            return GetBrightnessWithCropRoi(image, roi);
        }

        /// <summary>
        /// Min, Max and Avg of the grey levels in the ROI's axis-aligned box, placed at the ROI's
        /// centre.
        /// </summary>
        public static BrightnessResult GetBrightnessWithCropRoi(MIL_ID image, ROI roi)
        {
            // The box is clipped to the image first, so the crop origin and size lie inside the
            // buffer.
            var roiInImage = ROI.FitRoiToImage(roi, GetImageSize(image));
            MIL_ID crop = CropImage(image, roiInImage);
            var size = GetImageSize(crop);
            var pixels = new byte[size.Width * size.Height * (int)MIL.MbufInquire(crop, MIL.M_SIZE_BAND, MIL.M_NULL)];
            MIL.MbufGet(crop, pixels);
            FreeImage(crop);

            // Only the first plane is used, so for a colour buffer only band 0 is measured.
            var plane = pixels.Take(size.Width * size.Height).ToList();
            return new BrightnessResult
            {
                Min = plane.Min(),
                Max = plane.Max(),
                Avg = plane.Average(p => (double)p),
                ImagePosition = new ImagePoint(roi.CenterX, roi.CenterY)
            };
        }
    }

    public static class MilIdExtensions
    {
        public static ImagePoint GetImageCenter(this MIL_ID image)
        {
            return MilEnvironment.GetImageCenter(image);
        }

        public static ImageSize GetImageSize(this MIL_ID image)
        {
            return MilEnvironment.GetImageSize(image);
        }
    }

    /// <summary>
    /// The overlay of the camera display the host hands in, in MIL colours.
    /// </summary>
    public interface IMilCameraDisplay : ICameraDisplay
    {
        MIL_ID GetMilDisplayId();
        MIL_ID GetImage();
        void AddCross(Cross cross, MIL_INT color);
        void AddCrosses(List<Cross> crosses, MIL_INT color);
        void AddLine(MIL_INT color, Line<ImagePoint> line, bool isArrow);
        void AddLines(MIL_INT color, List<Line<ImagePoint>> lines);
        void AddVectors(MIL_INT color, List<Line<ImagePoint>> lines, bool isArrow);
        void AddPatternResultFindRoi(MIL_INT color, ROI roi);
        void AddPatternEdge(MIL_ID resultContextId, ROI roi);
    }

    public static class ColorConverter
    {
        /// <summary>
        /// Black and any value not listed map to RGB (0, 0, 0).
        /// </summary>
        public static MIL_INT ConvertColor(eColor color)
        {
            switch (color)
            {
                case eColor.Red:
                    return MIL.M_RGB888(255, 0, 0);
                case eColor.Green:
                    return MIL.M_RGB888(0, 255, 0);
                case eColor.Blue:
                    return MIL.M_RGB888(0, 0, 255);
                default:
                    return MIL.M_RGB888(0, 0, 0);
            }
        }
    }

    public class ResultTimmingConfig
    {
        /// <summary>
        /// Seconds; a line search slower than this is logged.
        /// </summary>
        public double ExecutionTatTimeThresholdDetect { get; set; } = 1.0;
    }

    public class MatroxConfigReader
    {
        /// <summary>
        /// One shared instance; its timing threshold starts at 1.0 second unless it is replaced.
        /// </summary>
        public static MatroxConfigReader Instance { get; } = new MatroxConfigReader();

        public ResultTimmingConfig ResultTimming { get; set; } = new ResultTimmingConfig();
    }

    /// <summary>
    /// Each value is the MIL constant itself, so a cast to MIL_INT can be passed directly as a MIL
    /// control value.
    /// </summary>
    public enum eMilSpeed
    {
        VeryLow = MIL.M_VERY_LOW,
        Low = MIL.M_LOW,
        Medium = MIL.M_MEDIUM,
        High = MIL.M_HIGH,
        VeryHigh = MIL.M_VERY_HIGH,
        Default = MIL.M_DEFAULT
    }

    public enum eMilAccuracy
    {
        eMilLow = MIL.M_LOW,
        eMilMedium = MIL.M_MEDIUM,
        eMilHigh = MIL.M_HIGH,
        Default = MIL.M_DEFAULT
    }

    public enum eMilDetailLevel
    {
        Medium = MIL.M_MEDIUM,
        High = MIL.M_HIGH,
        VeryHigh = MIL.M_VERY_HIGH,
        Default = MIL.M_DEFAULT
    }

    public enum eMilPolarity
    {
        Any = MIL.M_ANY
    }

    /// <summary>
    /// The MIL foreground values: black objects or white objects.
    /// </summary>
    public enum eMilForegroundColor
    {
        Black = 0x11000000,
        White = 0x10C08080
    }

    /// <summary>
    /// The MIL model types of the synthetic shapes.
    /// </summary>
    public enum eModelType
    {
        Circle = 0x4001,
        Cross = 0x4002,
        Ellipse = 0x4003,
        Box = 0x4004,
        Diamond = 0x4005,
        Oval = 0x4006,
        Rectangle = 0x4007,
        Arc = 0x4008
    }

    public enum eMilMeasureType
    {
        Contrast = MIL.M_CONTRAST,
        Strength = MIL.M_STRENGTH
    }
}
