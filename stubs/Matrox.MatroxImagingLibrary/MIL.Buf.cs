// Stand-in for the Matrox Imaging Library: application, system, display, timer, buffers and graphics.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        private const int RegionFromGraphicList = 525703;
        private static readonly Stopwatch _timer = Stopwatch.StartNew();

        public static MIL_ID MappAlloc(MIL_INT initFlag, ref MIL_ID appId)
        {
            appId = MilObjects.Add(new MilApplication());
            return appId;
        }

        // No module is ever licensed.
        public static MIL_INT MappInquire(MIL_INT inquireType, ref MIL_INT userVar)
        {
            if (inquireType != M_LICENSE_MODULES)
            {
                throw new ArgumentException($"MappInquire: unknown inquire type {(long)inquireType}");
            }
            userVar = 0;
            return userVar;
        }

        public static void MappTimer(MIL_ID contextAppId, MIL_INT mode, ref double time)
        {
            time = Timer(mode);
        }

        public static void MappTimer(MIL_ID contextAppId, MIL_INT mode, IntPtr timePtr)
        {
            // Runs the timer mode but never writes the time to timePtr, unlike MIL, which stores
            // it there.
            Timer(mode);
        }

        public static void MappTimer(MIL_ID contextAppId, MIL_INT mode, MIL_INT nullTimePtr)
        {
            Timer(mode);
        }

        private static double Timer(long mode)
        {
            long code = BaseCode(mode);
            lock (_timer)
            {
                if (code == M_TIMER_RESET || code == M_TIMER_RESET_AUTO)
                {
                    _timer.Restart();
                    return 0;
                }
                if (code == M_TIMER_READ || code == M_TIMER_READ_AUTO)
                {
                    return _timer.Elapsed.TotalSeconds;
                }
            }
            throw new ArgumentException($"MappTimer: unknown mode {mode}");
        }

        /// <summary>
        /// The descriptor, number and flags are ignored, and each call gives a plain object with no
        /// hardware behind it. MIL allocates the system that the descriptor names.
        /// </summary>
        public static MIL_ID MsysAlloc(string systemDescriptor, MIL_INT systemNum, MIL_INT initFlag, ref MIL_ID systemId)
        {
            systemId = MilObjects.Add(new MilSystem());
            return systemId;
        }

        public static MIL_ID MdispAlloc(MIL_ID systemId, ref MIL_ID displayId)
        {
            displayId = MilObjects.Add(new MilDisplay { OwnerSystem = systemId });
            return displayId;
        }

        public static void MdispFree(MIL_ID displayId)
        {
            MilObjects.Get<MilDisplay>(displayId);
            MilObjects.Remove(displayId);
        }

        public static MIL_INT MdispInquire(MIL_ID displayId, MIL_INT inquireType, ref MIL_ID userVar)
        {
            MilDisplay display = MilObjects.Get<MilDisplay>(displayId);
            if (inquireType == M_OWNER_SYSTEM)
            {
                userVar = display.OwnerSystem;
            }
            else if (inquireType == M_OVERLAY_ID)
            {
                // Always M_NULL in this stub, so there is no overlay buffer to draw into. MIL
                // returns the overlay buffer of a display whose overlay is enabled.
                userVar = M_NULL;
            }
            else
            {
                throw new ArgumentException($"MdispInquire: unknown inquire type {(long)inquireType}");
            }
            return (long)userVar;
        }

        /// <summary>
        /// The type and attribute are ignored, so every buffer here is 8-bit unsigned; MIL
        /// allocates the requested depth, such as 16-bit or floating point.
        /// </summary>
        public static MIL_ID MbufAlloc2d(MIL_ID systemId, MIL_INT sizeX, MIL_INT sizeY, MIL_INT type, MIL_INT attribute, ref MIL_ID bufId)
        {
            bufId = MilObjects.Add(new MilBuffer(systemId, 1, (int)sizeX, (int)sizeY));
            return bufId;
        }

        /// <summary>
        /// As in MbufAlloc2d, type and attribute are ignored and the bands are 8-bit unsigned.
        /// </summary>
        public static MIL_ID MbufAllocColor(MIL_ID systemId, MIL_INT sizeBand, MIL_INT sizeX, MIL_INT sizeY, MIL_INT type, MIL_INT attribute, ref MIL_ID bufId)
        {
            bufId = MilObjects.Add(new MilBuffer(systemId, (int)sizeBand, (int)sizeX, (int)sizeY));
            return bufId;
        }

        public static MIL_ID MbufAllocColor(MIL_ID systemId, MIL_INT sizeBand, MIL_INT sizeX, MIL_INT sizeY, MIL_INT type, MIL_INT attribute, MIL_INT nullBufIdPtr)
        {
            MIL_ID bufId = M_NULL;
            return MbufAllocColor(systemId, sizeBand, sizeX, sizeY, type, attribute, ref bufId);
        }

        public static MIL_ID MbufChild2d(MIL_ID parentBufId, MIL_INT offX, MIL_INT offY, MIL_INT sizeX, MIL_INT sizeY, ref MIL_ID childId)
        {
            MilBuffer parent = MilObjects.Get<MilBuffer>(parentBufId);
            childId = MilObjects.Add(new MilBuffer(parent, (int)offX, (int)offY, (int)sizeX, (int)sizeY));
            return childId;
        }

        public static void MbufFree(MIL_ID bufId)
        {
            MilObjects.Get<MilBuffer>(bufId);
            MilObjects.Remove(bufId);
        }

        public static void MbufClear(MIL_ID destImageBufId, double color)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(destImageBufId);
            for (int y = 0; y < buf.SizeY; y++)
            {
                for (int x = 0; x < buf.SizeX; x++)
                {
                    buf.Paint(x, y, (long)color);
                }
            }
        }

        public static void MbufClearCond(MIL_ID destImageBufId, double redOrMonoColor, double greenColor, double blueColor, MIL_ID condImageBufId, MIL_INT condition, double condValue)
        {
            MilBuffer dst = MilObjects.Get<MilBuffer>(destImageBufId);
            MilBuffer cond = MilObjects.Get<MilBuffer>(condImageBufId);
            // Only M_EQUAL is modelled; the other conditions MIL offers throw here.
            if (condition != M_EQUAL)
            {
                throw new ArgumentException($"MbufClearCond: unknown condition {(long)condition}");
            }
            byte[] values = { ToByte(redOrMonoColor), ToByte(greenColor), ToByte(blueColor) };
            for (int y = 0; y < Math.Min(dst.SizeY, cond.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(dst.SizeX, cond.SizeX); x++)
                {
                    if (cond.Luminance(x, y) == condValue)
                    {
                        for (int b = 0; b < dst.Bands; b++)
                        {
                            dst.Set(x, y, values[b], b);
                        }
                    }
                }
            }
        }

        // Same size; colour to grey takes the luminance, grey to colour fills every band.
        public static void MbufCopy(MIL_ID srcBufId, MIL_ID destBufId)
        {
            MilBuffer src = MilObjects.Get<MilBuffer>(srcBufId);
            MilBuffer dst = MilObjects.Get<MilBuffer>(destBufId);
            int sizeX = Math.Min(src.SizeX, dst.SizeX), sizeY = Math.Min(src.SizeY, dst.SizeY);
            byte[] copy = new byte[sizeX * sizeY * dst.Bands];
            for (int b = 0; b < dst.Bands; b++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        copy[(b * sizeY + y) * sizeX + x] = src.Bands == dst.Bands ? src.Get(x, y, b) : src.Luminance(x, y);
                    }
                }
            }
            for (int b = 0; b < dst.Bands; b++)
            {
                for (int y = 0; y < sizeY; y++)
                {
                    for (int x = 0; x < sizeX; x++)
                    {
                        dst.Set(x, y, copy[(b * sizeY + y) * sizeX + x], b);
                    }
                }
            }
        }

        public static void MimConvert(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT conversionType)
        {
            // Only M_RGB_TO_L is modelled; every other conversion MIL offers throws here.
            if (conversionType != M_RGB_TO_L)
            {
                throw new ArgumentException($"MimConvert: unknown conversion {(long)conversionType}");
            }
            MilBuffer src = MilObjects.Get<MilBuffer>(srcImageBufId);
            MilBuffer dst = MilObjects.Get<MilBuffer>(destImageBufId);
            for (int y = 0; y < Math.Min(src.SizeY, dst.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(src.SizeX, dst.SizeX); x++)
                {
                    byte v = src.Luminance(x, y);
                    for (int b = 0; b < dst.Bands; b++)
                    {
                        dst.Set(x, y, v, b);
                    }
                }
            }
        }

        // The whole buffer, band after band, each row-major.
        public static void MbufGet(MIL_ID srcBufId, byte[] userArray)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(srcBufId);
            int i = 0;
            for (int b = 0; b < buf.Bands; b++)
            {
                for (int y = 0; y < buf.SizeY; y++)
                {
                    for (int x = 0; x < buf.SizeX; x++)
                    {
                        userArray[i++] = buf.Get(x, y, b);
                    }
                }
            }
        }

        public static void MbufPut(MIL_ID destBufId, byte[] userArray)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(destBufId);
            int i = 0;
            for (int b = 0; b < buf.Bands; b++)
            {
                for (int y = 0; y < buf.SizeY; y++)
                {
                    for (int x = 0; x < buf.SizeX; x++)
                    {
                        buf.Set(x, y, userArray[i++], b);
                    }
                }
            }
        }

        public static MIL_INT MbufInquire(MIL_ID bufId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(bufId);
            long type = inquireType;
            if (type == M_SIZE_X)
            {
                return buf.SizeX;
            }
            if (type == M_SIZE_Y)
            {
                return buf.SizeY;
            }
            if (type == M_SIZE_BAND || type == M_NUMBER_OF_BAND)
            {
                return buf.Bands;
            }
            if (type == M_OWNER_SYSTEM)
            {
                return (long)buf.OwnerSystem;
            }
            if (type == M_TYPE)
            {
                // Always reports 8-bit unsigned, whatever type was asked for at allocation, unlike
                // MIL, which reports the buffer's real type.
                return M_UNSIGNED + 8;
            }
            throw new ArgumentException($"MbufInquire: unknown inquire type {type}");
        }

        // Loads an image file; a picture whose pixels are all grey (R = G = B) gives 1 band, else 3.
        public static MIL_ID MbufRestore(string fileName, MIL_ID systemId, ref MIL_ID bufId)
        {
            byte[] bgra;
            int sizeX, sizeY;
            using (var image = Image.FromFile(fileName))
            using (var bitmap = new Bitmap(image.Width, image.Height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.DrawImage(image, 0, 0, image.Width, image.Height);
                }
                sizeX = bitmap.Width;
                sizeY = bitmap.Height;
                bgra = new byte[sizeX * sizeY * 4];
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, sizeX, sizeY), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                for (int y = 0; y < sizeY; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, bgra, y * sizeX * 4, sizeX * 4);
                }
                bitmap.UnlockBits(data);
            }
            bool grey = true;
            for (int i = 0; i < bgra.Length && grey; i += 4)
            {
                grey = bgra[i] == bgra[i + 1] && bgra[i + 1] == bgra[i + 2];
            }
            var buf = new MilBuffer(systemId, grey ? 1 : 3, sizeX, sizeY);
            for (int y = 0; y < sizeY; y++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    int i = (y * sizeX + x) * 4;
                    for (int b = 0; b < buf.Bands; b++)
                    {
                        buf.Set(x, y, bgra[i + 2 - b], b);
                    }
                }
            }
            bufId = MilObjects.Add(buf);
            return bufId;
        }

        // Saves as PNG; a grey buffer is written with R = G = B.
        public static void MbufSave(string fileName, MIL_ID bufId)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(bufId);
            byte[] bgr = new byte[buf.SizeX * 3];
            using (var bitmap = new Bitmap(buf.SizeX, buf.SizeY, PixelFormat.Format24bppRgb))
            {
                BitmapData data = bitmap.LockBits(new Rectangle(0, 0, buf.SizeX, buf.SizeY), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < buf.SizeY; y++)
                {
                    for (int x = 0; x < buf.SizeX; x++)
                    {
                        for (int b = 0; b < 3; b++)
                        {
                            bgr[x * 3 + 2 - b] = buf.Get(x, y, buf.Bands == 1 ? 0 : b);
                        }
                    }
                    Marshal.Copy(bgr, 0, data.Scan0 + y * data.Stride, bgr.Length);
                }
                bitmap.UnlockBits(data);
                bitmap.Save(fileName, ImageFormat.Png);
            }
        }

        // RegionFromGraphicList: the region is the inside of the list's primitives; M_DELETE drops the region.
        public static void MbufSetRegion(MIL_ID imageBufId, MIL_ID srcRegionId, MIL_INT regionName, MIL_INT operation, MIL_INT param)
        {
            MilBuffer buf = MilObjects.Get<MilBuffer>(imageBufId);
            if (operation == M_DELETE)
            {
                buf.Region = null;
                buf.RegionFrame = null;
                return;
            }
            // Besides M_DELETE, only the graphic-list operation is modelled, and other MIL region
            // operations throw here.
            if (operation != RegionFromGraphicList)
            {
                throw new ArgumentException($"MbufSetRegion: unknown operation {(long)operation}");
            }
            var region = new bool[buf.SizeX * buf.SizeY];
            var items = MilObjects.Get<MilGraphicsList>(srcRegionId).Items;
            foreach (MilRect r in items)
            {
                MilGraphics.FillRotatedRect(buf.SizeX, buf.SizeY, r.CenterX, r.CenterY, r.Width, r.Height, r.Angle, true, (x, y) => region[y * buf.SizeX + x] = true);
            }
            buf.Region = region;
            buf.RegionFrame = items.Count == 1 ? new RectangleF((float)(items[0].CenterX - items[0].Width / 2), (float)(items[0].CenterY - items[0].Height / 2),
                (float)items[0].Width, (float)items[0].Height) : (RectangleF?)null;
        }

        public static MIL_ID MgraAlloc(MIL_ID systemId, ref MIL_ID graphContextId)
        {
            graphContextId = MilObjects.Add(new MilGraphicsContext());
            return graphContextId;
        }

        public static MIL_ID MgraAllocList(MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID graphListId)
        {
            graphListId = MilObjects.Add(new MilGraphicsList());
            return graphListId;
        }

        public static void MgraColor(MIL_ID graphContextId, MIL_ID foregroundColor)
        {
            MilObjects.Get<MilGraphicsContext>(graphContextId).Color = (long)foregroundColor;
        }

        public static void MgraFree(MIL_ID graphContextOrListId)
        {
            MilObjects.Get<object>(graphContextOrListId);
            MilObjects.Remove(graphContextOrListId);
        }

        // mode M_CENTER_AND_DIMENSION: (xPos, yPos) is the centre, else the top-left corner; + FilledFlag fills.
        public static void MgraRectAngle(MIL_ID graphContextId, MIL_ID destImageOrListId, double xPos, double yPos, double width, double height, double angle, MIL_INT mode)
        {
            var rect = new MilRect { CenterX = xPos, CenterY = yPos, Width = width, Height = height, Angle = angle, Filled = HasFlag(mode, FilledFlag) };
            if ((mode & ~(long)FilledFlag) != M_CENTER_AND_DIMENSION)
            {
                MilGraphics.CornerToCenter(xPos, yPos, width, height, angle, out rect.CenterX, out rect.CenterY);
            }
            Draw(graphContextId, destImageOrListId, rect);
        }

        // Fills the axis-aligned rectangle, both ends included.
        public static void MgraRectFill(MIL_ID graphContextId, MIL_ID destImageOrListId, double xStart, double yStart, double xEnd, double yEnd)
        {
            Draw(graphContextId, destImageOrListId, new MilRect
            {
                CenterX = (xStart + xEnd) / 2,
                CenterY = (yStart + yEnd) / 2,
                Width = Math.Abs(xEnd - xStart),
                Height = Math.Abs(yEnd - yStart),
                Filled = true
            });
        }

        private static void Draw(MIL_ID graphContextId, MIL_ID destImageOrListId, MilRect rect)
        {
            MilGraphicsList list = MilObjects.TryGet<MilGraphicsList>(destImageOrListId);
            if (list != null)
            {
                list.Items.Add(rect);
                return;
            }
            MilBuffer buf = MilObjects.Get<MilBuffer>(destImageOrListId);
            long color = graphContextId == M_DEFAULT ? M_COLOR_WHITE : MilObjects.Get<MilGraphicsContext>(graphContextId).Color;
            MilGraphics.FillRotatedRect(buf.SizeX, buf.SizeY, rect.CenterX, rect.CenterY, rect.Width, rect.Height, rect.Angle, rect.Filled, (x, y) => buf.Paint(x, y, color));
        }

        private static byte ToByte(double v) => (byte)Math.Max(0, Math.Min(255, Math.Round(v)));
    }

    internal sealed class MilApplication
    {
    }

    internal sealed class MilSystem
    {
    }

    internal sealed class MilDisplay
    {
        public MIL_ID OwnerSystem { get; set; }
    }
}
