// Stand-in for the host's camera display (IMilCameraDisplay): keeps the image it shows, draws the overlay it is asked for and saves one PNG, the image with its overlay.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;
using Matrox.MatroxImagingLibrary;
using MilCommon;
using VisionCommon;

namespace MilPattern.Host
{
    public class CameraDisplay : IMilCameraDisplay, IDisposable
    {
        private readonly MIL_ID _displayId = MIL.M_NULL;
        private readonly MIL_ID _image;
        private readonly List<Action<Graphics>> _overlay = new List<Action<Graphics>>();
        private readonly List<Cross> _trackings = new List<Cross>();

        /// <summary>
        /// Shows a copy of the image, so finds may go on using the original.
        /// </summary>
        public CameraDisplay(MIL_ID image)
        {
            MIL_ID system = MilEnvironment.GetSystemOfBuffer(image);
            MIL.MdispAlloc(system, ref _displayId);
            MIL.MbufAllocColor(system, MIL.MbufInquire(image, MIL.M_SIZE_BAND, MIL.M_NULL), MIL.MbufInquire(image, MIL.M_SIZE_X, MIL.M_NULL),
                MIL.MbufInquire(image, MIL.M_SIZE_Y, MIL.M_NULL), MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, ref _image);
            MIL.MbufCopy(image, _image);
        }

        public int OverlayCount => _overlay.Count;

        public MIL_ID GetMilDisplayId() => _displayId;

        public MIL_ID GetImage() => _image;

        public void SetPatternTracking(Cross cross) => _trackings.Add(cross);

        public void DrawPatternTrackings(List<Cross> crosses)
        {
            foreach (var cross in crosses.Concat(_trackings.ToList()))
            {
                AddCross(cross, MIL.M_RGB888(255, 0, 255));
            }
            _trackings.Clear();
        }

        public void AddTextList(object color, ImagePoint position, List<string> texts)
        {
            var brush = new SolidBrush(ToColor(color is MIL_INT milColor ? (long)milColor : Convert.ToInt64(color)));
            _overlay.Add(g =>
            {
                using (var font = new Font(FontFamily.GenericSansSerif, 9))
                {
                    for (int i = 0; i < texts.Count; i++)
                    {
                        g.DrawString(texts[i], font, brush, (float)position.X, (float)position.Y + i * 13);
                    }
                }
            });
        }

        public void AddCross(Cross cross, MIL_INT color)
        {
            var pen = new Pen(ToColor(color));
            var p = cross.Origin;
            _overlay.Add(g =>
            {
                g.DrawLine(pen, (float)p.X - 6, (float)p.Y, (float)p.X + 6, (float)p.Y);
                g.DrawLine(pen, (float)p.X, (float)p.Y - 6, (float)p.X, (float)p.Y + 6);
            });
        }

        public void AddCrosses(List<Cross> crosses, MIL_INT color) => crosses.ForEach(cross => AddCross(cross, color));

        public void AddLine(MIL_INT color, Line<ImagePoint> line, bool isArrow) => AddLines(color, new List<Line<ImagePoint>> { line }, isArrow);

        public void AddLines(MIL_INT color, List<Line<ImagePoint>> lines) => AddLines(color, lines, false);

        public void AddVectors(MIL_INT color, List<Line<ImagePoint>> lines, bool isArrow) => AddLines(color, lines, isArrow);

        private void AddLines(MIL_INT color, List<Line<ImagePoint>> lines, bool isArrow)
        {
            var pen = new Pen(ToColor(color));
            if (isArrow)
            {
                pen.CustomEndCap = new AdjustableArrowCap(4, 4);
            }
            _overlay.Add(g => lines.ForEach(l => g.DrawLine(pen, (float)l.Start.X, (float)l.Start.Y, (float)l.End.X, (float)l.End.Y)));
        }

        public void AddPatternResultFindRoi(MIL_INT color, ROI roi)
        {
            if (roi == null)
            {
                return;
            }
            var pen = new Pen(ToColor(color));
            _overlay.Add(g =>
            {
                var state = g.Save();
                g.TranslateTransform((float)roi.CenterX, (float)roi.CenterY);
                // MIL angles turn counter-clockwise on screen.
                g.RotateTransform(-(float)(roi.Angle?.Degree ?? 0));
                g.DrawRectangle(pen, -(float)roi.Width / 2, -(float)roi.Height / 2, (float)roi.Width, (float)roi.Height);
                g.Restore(state);
            });
        }

        /// <summary>
        /// Draws the model edges of a model finder result where they were found; a find in a ROI
        /// gives positions in its crop, which starts at the ROI's top-left corner.
        /// </summary>
        public void AddPatternEdge(MIL_ID resultContextId, ROI roi)
        {
            var size = MilEnvironment.GetImageSize(_image);
            var crop = ROI.IsNullOrEmpty(roi) ? new ROI() : ROI.FitRoiToImage(roi, size);
            MIL_ID edges = MilEnvironment.GetCompatibleImageBuffer(size, MilEnvironment.GetSystemOfBuffer(_image));
            MilEnvironment.ClearImage(edges);
            MIL.MmodDraw(MIL.M_DEFAULT, resultContextId, edges, MIL.M_DRAW_EDGES, MIL.M_DEFAULT, MIL.M_DEFAULT);
            var pixels = new byte[size.Width * size.Height];
            MIL.MbufGet(edges, pixels);
            MilEnvironment.FreeImage(edges);
            var brush = new SolidBrush(Color.Lime);
            _overlay.Add(g =>
            {
                for (int i = 0; i < pixels.Length; i++)
                {
                    if (pixels[i] != 0)
                    {
                        g.FillRectangle(brush, (float)crop.Left + i % size.Width, (float)crop.Top + i / size.Width, 1, 1);
                    }
                }
            });
        }

        /// <summary>
        /// The shown image with the overlay drawn over it.
        /// </summary>
        public void Save(string filePath)
        {
            DrawPatternTrackings(new List<Cross>());
            using (var bitmap = MilEnvironment.ConvertToBitmap(_image))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    _overlay.ForEach(draw => draw(g));
                }
                bitmap.Save(filePath, ImageFormat.Png);
            }
        }

        private static Color ToColor(long milColor)
        {
            return Color.FromArgb((int)(milColor & 0xFF), (int)((milColor >> 8) & 0xFF), (int)((milColor >> 16) & 0xFF));
        }

        public void Dispose()
        {
            MilEnvironment.FreeImage(_image);
            MIL.MdispFree(_displayId);
        }
    }
}
