// Stand-in for the Matrox Imaging Library: image processing (Mim).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    // Every function reads the grey of its source (the luminance of a colour buffer) and writes the
    // result into each band of its destination; source and destination may be the same buffer.
    // Neighbourhoods are 3 x 3, with the border pixels repeated outside the image.
    public static partial class MIL
    {
        // The raw codes the library passes (MIL.cs, value rules).
        private const long BinarizeOutRange = 81;   // 255 where the pixel < low or > high, else 0
        private const long BinarizeInRange = 82;    // 255 where low <= pixel <= high, else 0
        private const long ArithAnd = 23;
        private const long KernelGaussian = 0x900000;
        private const long KernelSmooth = 0x900003;
        private const long KernelSharpen = 0x900004;
        private const long StructElement3x3 = 0x90001E;
        private const long RankMedian = 65536;

        /// <summary>
        /// Only the AND code is accepted, and any other operation throws ArgumentException. The
        /// real MimArith also adds, subtracts and applies other logical operations.
        /// </summary>
        public static void MimArith(MIL_ID src1ImageBufId, MIL_ID src2ImageBufId, MIL_ID destImageBufId, MIL_INT operation)
        {
            if (operation != ArithAnd)
            {
                throw new ArgumentException($"MimArith: unknown operation {(long)operation}");
            }
            MilBuffer src1 = MilObjects.Get<MilBuffer>(src1ImageBufId);
            MilBuffer src2 = MilObjects.Get<MilBuffer>(src2ImageBufId);
            byte[] a = src1.GreyPixels(), b = src2.GreyPixels();
            byte[] r = new byte[a.Length];
            for (int y = 0; y < Math.Min(src1.SizeY, src2.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(src1.SizeX, src2.SizeX); x++)
                {
                    r[y * src1.SizeX + x] = (byte)(a[y * src1.SizeX + x] & b[y * src2.SizeX + x]);
                }
            }
            ImPut(destImageBufId, src1.SizeX, src1.SizeY, r);
        }

        /// <summary>
        /// Only the in-range and out-of-range conditions are accepted. The real MimBinarize also
        /// takes single-threshold conditions, such as greater or less than a value, which throw
        /// here.
        /// </summary>
        public static void MimBinarize(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT condition, double condLow, double condHigh)
        {
            if (condition != BinarizeOutRange && condition != BinarizeInRange)
            {
                throw new ArgumentException($"MimBinarize: unknown condition {(long)condition}");
            }
            MilBuffer src = MilObjects.Get<MilBuffer>(srcImageBufId);
            byte[] p = src.GreyPixels();
            for (int i = 0; i < p.Length; i++)
            {
                bool inRange = p[i] >= condLow && p[i] <= condHigh;
                p[i] = inRange == (condition == BinarizeInRange) ? (byte)255 : (byte)0;
            }
            ImPut(destImageBufId, src.SizeX, src.SizeY, p);
        }

        public static void MimOpen(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            ImMorph(srcImageBufId, destImageBufId, procMode, Enumerable.Repeat(false, (int)nbIteration).Concat(Enumerable.Repeat(true, (int)nbIteration)));
        }

        public static void MimClose(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            ImMorph(srcImageBufId, destImageBufId, procMode, Enumerable.Repeat(true, (int)nbIteration).Concat(Enumerable.Repeat(false, (int)nbIteration)));
        }

        public static void MimErode(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            ImMorph(srcImageBufId, destImageBufId, procMode, Enumerable.Repeat(false, (int)nbIteration));
        }

        public static void MimDilate(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            ImMorph(srcImageBufId, destImageBufId, procMode, Enumerable.Repeat(true, (int)nbIteration));
        }

        /// <summary>
        /// kernelId is matched only against three fixed codes, and anything else throws. The real
        /// MimConvolve applies a kernel buffer that the caller allocates.
        /// </summary>
        public static void MimConvolve(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_ID kernelId)
        {
            int[] kernel;
            switch ((long)kernelId)
            {
                case KernelGaussian:
                    kernel = new[] { 1, 2, 1, 2, 4, 2, 1, 2, 1 };
                    break;
                case KernelSmooth:
                    kernel = new[] { 1, 1, 1, 1, 1, 1, 1, 1, 1 };
                    break;
                case KernelSharpen:
                    kernel = new[] { -1, -1, -1, -1, 9, -1, -1, -1, -1 };
                    break;
                default:
                    throw new ArgumentException($"MimConvolve: unknown kernel {kernelId}");
            }
            int sum = kernel.Sum();
            ImNeighbourhood(srcImageBufId, destImageBufId, n =>
            {
                double v = Math.Round((double)n.Select((value, i) => value * kernel[i]).Sum() / sum);
                return (byte)Math.Max(0, Math.Min(255, v));
            });
        }

        /// <summary>
        /// Only the 3 x 3 median in greyscale mode is accepted. The real MimRank also takes other
        /// ranks and structuring elements, which throw here.
        /// </summary>
        public static void MimRank(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_ID structElementBufId, MIL_INT rank, MIL_INT procMode)
        {
            if ((long)structElementBufId != StructElement3x3 || rank != RankMedian || procMode != M_GRAYSCALE)
            {
                throw new ArgumentException($"MimRank: unknown element {structElementBufId}, rank {(long)rank} or mode {(long)procMode}");
            }
            ImNeighbourhood(srcImageBufId, destImageBufId, n => n.OrderBy(v => v).ElementAt(4));
        }

        // One 3 x 3 maximum (dilate) or minimum (erode) per step; in binary mode every non-zero
        // pixel counts as 255.
        private static void ImMorph(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT procMode, IEnumerable<bool> dilateSteps)
        {
            if (procMode != M_BINARY && procMode != M_GRAYSCALE)
            {
                throw new ArgumentException($"Mim morphology: unknown mode {(long)procMode}");
            }
            MilBuffer src = MilObjects.Get<MilBuffer>(srcImageBufId);
            byte[] p = src.GreyPixels();
            if (procMode == M_BINARY)
            {
                p = p.Select(v => v != 0 ? (byte)255 : (byte)0).ToArray();
            }
            foreach (bool dilate in dilateSteps)
            {
                p = ImFilter3x3(p, src.SizeX, src.SizeY, n => dilate ? n.Max() : n.Min());
            }
            ImPut(destImageBufId, src.SizeX, src.SizeY, p);
        }

        private static void ImNeighbourhood(MIL_ID srcImageBufId, MIL_ID destImageBufId, Func<byte[], byte> f)
        {
            MilBuffer src = MilObjects.Get<MilBuffer>(srcImageBufId);
            ImPut(destImageBufId, src.SizeX, src.SizeY, ImFilter3x3(src.GreyPixels(), src.SizeX, src.SizeY, f));
        }

        private static byte[] ImFilter3x3(byte[] p, int sizeX, int sizeY, Func<byte[], byte> f)
        {
            byte[] r = new byte[p.Length];
            byte[] n = new byte[9];
            for (int y = 0; y < sizeY; y++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    for (int i = 0; i < 9; i++)
                    {
                        int nx = Math.Max(0, Math.Min(sizeX - 1, x + i % 3 - 1));
                        int ny = Math.Max(0, Math.Min(sizeY - 1, y + i / 3 - 1));
                        n[i] = p[ny * sizeX + nx];
                    }
                    r[y * sizeX + x] = f(n);
                }
            }
            return r;
        }

        private static void ImPut(MIL_ID destImageBufId, int sizeX, int sizeY, byte[] p)
        {
            MilBuffer dst = MilObjects.Get<MilBuffer>(destImageBufId);
            for (int y = 0; y < Math.Min(sizeY, dst.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(sizeX, dst.SizeX); x++)
                {
                    for (int b = 0; b < dst.Bands; b++)
                    {
                        dst.Set(x, y, p[y * sizeX + x], b);
                    }
                }
            }
        }
    }
}
