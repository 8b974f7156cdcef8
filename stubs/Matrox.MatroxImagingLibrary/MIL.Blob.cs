// Stand-in for the Matrox Imaging Library: blob analysis (Mblob).
using System;
using System.Collections.Generic;

namespace Matrox.MatroxImagingLibrary
{
    // A blob is an 8-connected region of the identifier image's foreground, its non-zero pixels (the
    // code sets identifier type 4096 and foreground value 128: a binary image). Its area is its pixel
    // count; its binary centre of gravity, the mean of its pixel coordinates, is computed when
    // M_CENTER_OF_GRAVITY is enabled. Blobs are indexed in the order their first pixel is met, row by row.
    public static partial class MIL
    {
        private const string BlobKind = "blob context";

        public static MIL_ID MblobAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextBlobId)
        {
            contextBlobId = MilControlContext.Alloc(BlobKind, systemId);
            return contextBlobId;
        }

        public static MIL_ID MblobAllocResult(MIL_ID systemId, MIL_INT resultType, MIL_INT controlFlag, MIL_INT nullResultIdPtr)
        {
            return MilObjects.Add(new MilBlobResult());
        }

        /// <summary>
        /// This stub ignores grayImageId and the context's foreground-value control: any non-zero
        /// pixel of the identifier image counts as blob. MIL honours M_FOREGROUND_VALUE and uses
        /// the grey image for grey-level features.
        /// </summary>
        public static void MblobCalculate(MIL_ID contextBlobId, MIL_ID identImageId, MIL_ID grayImageId, MIL_ID blobResultId)
        {
            MilControlContext context = MilControlContext.Get(contextBlobId, BlobKind);
            MilBlobResult result = MilObjects.Get<MilBlobResult>(blobResultId);
            MilBuffer image = MilObjects.Get<MilBuffer>(identImageId);
            bool[] foreground = Array.ConvertAll(image.GreyPixels(), v => v != 0);
            result.HasCenterOfGravity = context.Get(M_CENTER_OF_GRAVITY) == M_ENABLE;
            result.Blobs.Clear();
            foreach (List<int> pixels in ConnectedComponents(foreground, image.SizeX, image.SizeY))
            {
                double sumX = 0, sumY = 0;
                foreach (int i in pixels)
                {
                    sumX += i % image.SizeX;
                    sumY += i / image.SizeX;
                }
                result.Blobs.Add(new double[] { pixels.Count, sumX / pixels.Count, sumY / pixels.Count });
            }
        }

        /// <summary>
        /// Accepts only a blob context, so a result id throws here, whereas MIL also sets result
        /// controls through this call.
        /// </summary>
        public static void MblobControl(MIL_ID contextOrResultBlobId, MIL_INT controlType, double controlValue)
        {
            MilControlContext.Get(contextOrResultBlobId, BlobKind).Set(controlType, controlValue);
        }

        public static void MblobFree(MIL_ID contextOrResultBlobId)
        {
            MilControlContext.Free<MilBlobResult>(contextOrResultBlobId, BlobKind);
        }

        public static MIL_INT MblobGetResult(MIL_ID blobResultId, MIL_INT labelOrIndex, MIL_INT resultType, ref MIL_INT resultValue)
        {
            resultValue = (long)Math.Round(BlobResult(blobResultId, labelOrIndex, resultType));
            return resultValue;
        }

        public static MIL_INT MblobGetResult(MIL_ID blobResultId, MIL_INT labelOrIndex, MIL_INT resultType, ref double resultValue)
        {
            resultValue = BlobResult(blobResultId, labelOrIndex, resultType);
            return (long)Math.Round(resultValue);
        }

        /// <summary>
        /// As with MblobControl, only a context is accepted here; a result id throws.
        /// </summary>
        public static MIL_INT MblobInquire(MIL_ID contextOrResultBlobId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            return (long)MilControlContext.Get(contextOrResultBlobId, BlobKind).Inquire(inquireType);
        }

        public static MIL_ID MblobRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextBlobId)
        {
            contextBlobId = MilControlContext.Restore(fileName, BlobKind, systemId);
            return contextBlobId;
        }

        public static void MblobSave(string fileName, MIL_ID contextBlobId, MIL_INT controlFlag)
        {
            MilControlContext.Get(contextBlobId, BlobKind).Save(fileName);
        }

        // M_EXCLUDE_ONLY + M_OUT_RANGE: drops the blobs whose feature lies below condLow or above condHigh.
        public static void MblobSelect(MIL_ID blobResultId, MIL_INT operation, MIL_INT selectionCriterion, MIL_INT condition, double condLow, double condHigh)
        {
            // Only this one selection is modelled; any other operation, criterion or condition
            // that MIL offers throws here.
            if (operation != M_EXCLUDE_ONLY || selectionCriterion != M_AREA || condition != M_OUT_RANGE)
            {
                throw new ArgumentException($"MblobSelect: unknown selection {(long)operation}/{(long)selectionCriterion}/{(long)condition}");
            }
            MilObjects.Get<MilBlobResult>(blobResultId).Blobs.RemoveAll(blob => blob[0] < condLow || blob[0] > condHigh);
        }

        private static double BlobResult(MIL_ID blobResultId, long labelOrIndex, long resultType)
        {
            MilBlobResult result = MilObjects.Get<MilBlobResult>(blobResultId);
            long type = BaseCode(resultType);
            if (labelOrIndex == M_GENERAL && type == M_NUMBER)
            {
                return result.Blobs.Count;
            }
            if (!HasFlag(labelOrIndex, BlobIndexFlag))
            {
                throw new ArgumentException($"MblobGetResult: unknown blob {labelOrIndex}");
            }
            double[] blob = result.Blobs[(int)BaseCode(labelOrIndex)];
            if (type == M_AREA)
            {
                return blob[0];
            }
            if ((type == M_CENTER_OF_GRAVITY_X || type == M_CENTER_OF_GRAVITY_Y) && result.HasCenterOfGravity)
            {
                return blob[type == M_CENTER_OF_GRAVITY_X ? 1 : 2];
            }
            // Only the blob count, area and centre of gravity are served. Any other result type
            // throws here, whereas MIL computes many more features.
            throw new ArgumentException($"MblobGetResult: result type {resultType} was not calculated");
        }

        // The 8-connected regions of the set pixels, each as its pixel indices, in raster order of their first pixel.
        internal static List<List<int>> ConnectedComponents(bool[] set, int sizeX, int sizeY)
        {
            var components = new List<List<int>>();
            var seen = new bool[set.Length];
            var stack = new Stack<int>();
            for (int start = 0; start < set.Length; start++)
            {
                if (!set[start] || seen[start])
                {
                    continue;
                }
                var pixels = new List<int>();
                seen[start] = true;
                stack.Push(start);
                while (stack.Count > 0)
                {
                    int i = stack.Pop();
                    pixels.Add(i);
                    int x = i % sizeX, y = i / sizeX;
                    for (int ny = Math.Max(0, y - 1); ny <= Math.Min(sizeY - 1, y + 1); ny++)
                    {
                        for (int nx = Math.Max(0, x - 1); nx <= Math.Min(sizeX - 1, x + 1); nx++)
                        {
                            int n = ny * sizeX + nx;
                            if (set[n] && !seen[n])
                            {
                                seen[n] = true;
                                stack.Push(n);
                            }
                        }
                    }
                }
                components.Add(pixels);
            }
            return components;
        }
    }

    // Per blob: area, centre of gravity x, y.
    internal sealed class MilBlobResult
    {
        public List<double[]> Blobs { get; } = new List<double[]>();
        public bool HasCenterOfGravity { get; set; }
    }
}
