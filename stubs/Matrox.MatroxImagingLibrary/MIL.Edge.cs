// Stand-in for the Matrox Imaging Library: edge extraction (Medge).
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    // MedgeCalculate smooths the image (M_SMOOTHNESS 0..100, default 50: one 3 x 3 binomial pass per 25),
    // takes the Sobel gradient (its magnitude is the grey step across an edge), keeps the pixels where
    // the magnitude is a maximum along the gradient, links them by hysteresis (seeds at or above the high
    // threshold, grown through pixels at or above the low one) and counts the 8-connected chains as contours.
    public static partial class MIL
    {
        private const string EdgeKind = "edge context";
        private const long EdgeThresholdUserDefined = 21;
        private const double EdgeDefaultSmoothness = 50;

        // Neighbour steps along the gradient directions 0, 45, 90 and 135 degrees (y down).
        private static readonly int[] EdgeStepX = { 1, 1, 0, -1 };
        private static readonly int[] EdgeStepY = { 0, 1, 1, 1 };
        // Low and high gradient thresholds of the threshold modes Low 1, Medium 2 (default), High 3, VeryHigh 4.
        private static readonly double[][] EdgeThresholds = { null, new double[] { 4, 8 }, new double[] { 8, 16 }, new double[] { 16, 32 }, new double[] { 32, 64 } };

        public static MIL_ID MedgeAlloc(MIL_ID systemId, MIL_INT edgeFinderType, MIL_INT controlFlag, ref MIL_ID contextEdgeId)
        {
            if (edgeFinderType != M_CONTOUR)
            {
                throw new ArgumentException($"MedgeAlloc: unknown edge finder type {(long)edgeFinderType}");
            }
            contextEdgeId = MilControlContext.Alloc(EdgeKind, systemId);
            return contextEdgeId;
        }

        public static MIL_ID MedgeAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullEdgeResultIdPtr)
        {
            return MilObjects.Add(new MilEdgeResult());
        }

        /// <summary>
        /// The two derivative images, the support image and controlFlag are ignored, and the
        /// gradient is always computed from sourceImageId; the real MIL can take supplied
        /// derivative images instead.
        /// </summary>
        public static void MedgeCalculate(MIL_ID contextEdgeId, MIL_ID sourceImageId, MIL_ID sourceDeriv1ImageId, MIL_ID sourceDeriv2ImageId, MIL_ID sourceSupportImageId, MIL_ID resultEdgeId, MIL_INT controlFlag)
        {
            MilControlContext context = MilControlContext.Get(contextEdgeId, EdgeKind);
            MilEdgeResult result = MilObjects.Get<MilEdgeResult>(resultEdgeId);
            MilBuffer image = MilObjects.Get<MilBuffer>(sourceImageId);
            int w = image.SizeX, h = image.SizeY;
            double[] p = Array.ConvertAll(image.GreyPixels(), v => (double)v);
            double smoothness = context.Get(M_SMOOTHNESS);
            for (int pass = (int)Math.Round((smoothness == M_DEFAULT ? EdgeDefaultSmoothness : smoothness) / 25); pass > 0; pass--)
            {
                p = EdgeSmooth(p, w, h);
            }

            // Sobel gradient, border pixels repeated.
            Func<int, int, double> at = (x, y) => p[Math.Max(0, Math.Min(h - 1, y)) * w + Math.Max(0, Math.Min(w - 1, x))];
            var gx = new double[w * h];
            var gy = new double[w * h];
            var mag = new double[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    gx[i] = (at(x + 1, y - 1) + 2 * at(x + 1, y) + at(x + 1, y + 1) - at(x - 1, y - 1) - 2 * at(x - 1, y) - at(x - 1, y + 1)) / 4;
                    gy[i] = (at(x - 1, y + 1) + 2 * at(x, y + 1) + at(x + 1, y + 1) - at(x - 1, y - 1) - 2 * at(x, y - 1) - at(x + 1, y - 1)) / 4;
                    mag[i] = Math.Sqrt(gx[i] * gx[i] + gy[i] * gy[i]);
                }
            }

            // A maximum along the gradient (one of four directions): strictly above the neighbour ahead, not below the one behind.
            var peak = new bool[w * h];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    if (mag[i] <= 0)
                    {
                        continue;
                    }
                    int sector = (int)Math.Round(Math.Atan2(gy[i], gx[i]) * 4 / Math.PI + 4) % 4;
                    int dx = EdgeStepX[sector], dy = EdgeStepY[sector];
                    Func<int, int, double> magAt = (ax, ay) => ax < 0 || ay < 0 || ax >= w || ay >= h ? 0 : mag[ay * w + ax];
                    peak[i] = mag[i] > magAt(x + dx, y + dy) && mag[i] >= magAt(x - dx, y - dy);
                }
            }

            long mode = (long)context.Get(M_THRESHOLD_MODE);
            double low, high;
            if (mode == EdgeThresholdUserDefined)
            {
                low = context.Get(M_THRESHOLD_LOW_VALUE);
                high = context.Get(M_THRESHOLD_HIGH_VALUE);
            }
            else
            {
                double[] preset = mode == M_DEFAULT ? EdgeThresholds[2] : mode >= 1 && mode <= 4 ? EdgeThresholds[mode] : null;
                if (preset == null)
                {
                    throw new ArgumentException($"MedgeCalculate: unknown threshold mode {mode}");
                }
                low = preset[0];
                high = preset[1];
            }

            var edge = new bool[w * h];
            var grow = new Stack<int>();
            for (int i = 0; i < edge.Length; i++)
            {
                if (peak[i] && mag[i] >= high)
                {
                    edge[i] = true;
                    grow.Push(i);
                }
            }
            while (grow.Count > 0)
            {
                int i = grow.Pop();
                int x = i % w, y = i / w;
                for (int ny = Math.Max(0, y - 1); ny <= Math.Min(h - 1, y + 1); ny++)
                {
                    for (int nx = Math.Max(0, x - 1); nx <= Math.Min(w - 1, x + 1); nx++)
                    {
                        int n = ny * w + nx;
                        if (!edge[n] && peak[n] && mag[n] >= low)
                        {
                            edge[n] = true;
                            grow.Push(n);
                        }
                    }
                }
            }
            result.Contours = ConnectedComponents(edge, w, h);
        }

        public static void MedgeControl(MIL_ID contextOrResultEdgeId, MIL_INT controlType, double controlValue)
        {
            MilControlContext.Get(contextOrResultEdgeId, EdgeKind).Set(controlType, controlValue);
        }

        public static void MedgeFree(MIL_ID contextOrResultEdgeId)
        {
            MilControlContext.Free<MilEdgeResult>(contextOrResultEdgeId, EdgeKind);
        }

        /// <summary>
        /// Only M_NUMBER is answered here, edgeIndex is ignored and any other result type throws,
        /// while the real MedgeGetResult also returns per-edge values such as lengths and
        /// positions.
        /// </summary>
        public static void MedgeGetResult(MIL_ID resultEdgeId, MIL_INT edgeIndex, MIL_INT resultType, ref MIL_INT resultValue)
        {
            if (BaseCode(resultType) != M_NUMBER)
            {
                throw new ArgumentException($"MedgeGetResult: unknown result type {(long)resultType}");
            }
            resultValue = MilObjects.Get<MilEdgeResult>(resultEdgeId).Contours.Count;
        }

        public static MIL_INT MedgeInquire(MIL_ID contextOrResultEdgeId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            return (long)MilControlContext.Get(contextOrResultEdgeId, EdgeKind).Inquire(inquireType);
        }

        public static MIL_INT MedgeInquire(MIL_ID contextOrResultEdgeId, MIL_INT inquireType, ref double userVar)
        {
            userVar = MilControlContext.Get(contextOrResultEdgeId, EdgeKind).Inquire(inquireType);
            return (long)userVar;
        }

        public static MIL_ID MedgeRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextEdgeId)
        {
            contextEdgeId = MilControlContext.Restore(fileName, EdgeKind, systemId);
            return contextEdgeId;
        }

        public static void MedgeSave(string fileName, MIL_ID contextEdgeId, MIL_INT controlFlag)
        {
            MilControlContext.Get(contextEdgeId, EdgeKind).Save(fileName);
        }

        // One 3 x 3 binomial (1 2 1) pass, border pixels repeated.
        private static double[] EdgeSmooth(double[] p, int w, int h)
        {
            var r = new double[p.Length];
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    double sum = 0;
                    for (int dy = -1; dy <= 1; dy++)
                    {
                        for (int dx = -1; dx <= 1; dx++)
                        {
                            sum += (2 - Math.Abs(dx)) * (2 - Math.Abs(dy)) * p[Math.Max(0, Math.Min(h - 1, y + dy)) * w + Math.Max(0, Math.Min(w - 1, x + dx))];
                        }
                    }
                    r[y * w + x] = sum / 16;
                }
            }
            return r;
        }
    }

    internal sealed class MilEdgeResult
    {
        public List<List<int>> Contours { get; set; } = new List<List<int>>();
    }
}
