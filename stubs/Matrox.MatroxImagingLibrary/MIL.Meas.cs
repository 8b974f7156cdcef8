// Stand-in for the Matrox Imaging Library: measurement (Mmeas) and MimRotate.
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        // Turns the image about a centre (M_DEFAULT: the image centre), counter-clockwise for a positive angle;
        // nearest neighbour, pixels from outside the source are black. Source and destination may be one buffer.
        public static void MimRotate(MIL_ID srcImageBufId, MIL_ID destImageBufId, double angle, double srcCenX, double srcCenY, double dstCenX, double dstCenY, MIL_INT interpolationMode)
        {
            MilBuffer src = MilObjects.Get<MilBuffer>(srcImageBufId);
            MilBuffer dst = MilObjects.Get<MilBuffer>(destImageBufId);
            double scx = srcCenX == M_DEFAULT ? src.SizeX / 2.0 : srcCenX, scy = srcCenY == M_DEFAULT ? src.SizeY / 2.0 : srcCenY;
            double dcx = dstCenX == M_DEFAULT ? dst.SizeX / 2.0 : dstCenX, dcy = dstCenY == M_DEFAULT ? dst.SizeY / 2.0 : dstCenY;
            double cos = Math.Cos(angle * Math.PI / 180.0), sin = Math.Sin(angle * Math.PI / 180.0);
            var copy = new byte[dst.Bands, dst.SizeY, dst.SizeX];
            for (int y = 0; y < dst.SizeY; y++)
            {
                for (int x = 0; x < dst.SizeX; x++)
                {
                    // interpolationMode is ignored, and every pixel is taken by nearest neighbour.
                    // The real MimRotate honours bilinear and bicubic modes.
                    int sx = (int)Math.Round(scx + (x - dcx) * cos - (y - dcy) * sin);
                    int sy = (int)Math.Round(scy + (x - dcx) * sin + (y - dcy) * cos);
                    bool inside = sx >= 0 && sy >= 0 && sx < src.SizeX && sy < src.SizeY;
                    for (int b = 0; b < dst.Bands; b++)
                    {
                        copy[b, y, x] = inside ? src.Get(sx, sy, src.Bands == dst.Bands ? b : 0) : (byte)0;
                    }
                }
            }
            for (int b = 0; b < dst.Bands; b++)
            {
                for (int y = 0; y < dst.SizeY; y++)
                {
                    for (int x = 0; x < dst.SizeX; x++)
                    {
                        dst.Set(x, y, copy[b, y, x], b);
                    }
                }
            }
        }

        public static MIL_ID MmeasAllocMarker(MIL_ID systemId, MIL_ID markerType, MIL_INT controlFlag, ref MIL_ID markerId)
        {
            if ((long)markerType != M_LINE && (long)markerType != M_CALIPER)
            {
                throw new ArgumentException($"MmeasAllocMarker: unknown marker type {markerType}");
            }
            markerId = MilObjects.Add(new MilMarker(systemId, (long)markerType));
            return markerId;
        }

        /// <summary>
        /// resultType is ignored, and the returned object never receives results, since Find stores
        /// them on the marker. In the real library, MmeasFindMarker can fill such a result buffer.
        /// </summary>
        public static MIL_ID MmeasAllocResult(MIL_ID systemId, MIL_INT resultType, IntPtr resultIdPtr)
        {
            return MilObjects.Add(new MilMeasResult());
        }

        public static void MmeasFindMarker(MIL_ID contextId, MIL_ID imageId, MIL_ID markerId, MIL_INT measurementList)
        {
            // contextId and measurementList are ignored, and Find computes every result the marker
            // supports. The real call measures what the list names.
            MilObjects.Get<MilMarker>(markerId).Find(imageId);
        }

        public static void MmeasFree(MIL_ID markerOrResultId)
        {
            if (MilObjects.TryGet<MilMeasResult>(markerOrResultId) == null)
            {
                MilObjects.Get<MilMarker>(markerOrResultId);
            }
            MilObjects.Remove(markerOrResultId);
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref MIL_INT firstResult)
        {
            firstResult = (long)MeasResult(markerOrResultId, resultType)[0];
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult)
        {
            firstResult = MeasResult(markerOrResultId, resultType)[0];
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult, ref double secondResult)
        {
            double[] values = MeasResult(markerOrResultId, resultType);
            firstResult = values[0];
            secondResult = values[1];
        }

        // The sub-results (item 220): OriginFlag gives the points found in the sub-regions, 2^30 the second set.
        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, double[] firstResultArray, double[] secondResultArray)
        {
            MilMarker marker = MilObjects.Get<MilMarker>(markerOrResultId);
            if (BaseCode(resultType) != MilMarker.SubResults)
            {
                throw new ArgumentException($"MmeasGetResult: unknown array result {(long)resultType}");
            }
            var points = HasFlag(resultType, OriginFlag) ? marker.SubOrigins : marker.SubPositions;
            for (int i = 0; i < Math.Min(points.Count, firstResultArray.Length); i++)
            {
                firstResultArray[i] = points[i][0];
                secondResultArray[i] = points[i][1];
            }
        }

        public static void MmeasGetResultSingle(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult, ref double secondResult, MIL_INT resultIndex)
        {
            // resultIndex is ignored, so every index yields the single stored result. The real
            // call returns the result of the indexed occurrence.
            MmeasGetResult(markerOrResultId, resultType, ref firstResult, ref secondResult);
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue)
        {
            firstValue = MeasInquire(markerOrResultId, inquireType)[0];
            return (long)firstValue;
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue, ref double secondValue)
        {
            double[] values = MeasInquire(markerOrResultId, inquireType);
            firstValue = values[0];
            secondValue = values[1];
            return (long)firstValue;
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref int firstValue, ref int secondValue)
        {
            double[] values = MeasInquire(markerOrResultId, inquireType);
            firstValue = (int)values[0];
            secondValue = (int)values[1];
            return firstValue;
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue, IntPtr secondValuePtr)
        {
            return MmeasInquire(markerOrResultId, inquireType, ref firstValue);
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref MIL_INT firstValue, IntPtr secondValuePtr)
        {
            firstValue = (long)MeasInquire(markerOrResultId, inquireType)[0];
            return firstValue;
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, IntPtr firstValuePtr, IntPtr secondValuePtr)
        {
            return (long)MeasInquire(markerOrResultId, inquireType)[0];
        }

        public static long MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, long nullFirstValuePtr, long nullSecondValuePtr)
        {
            return (long)MeasInquire(markerOrResultId, inquireType)[0];
        }

        // The file holds the marker type, then a line per setting and per score function.
        public static MIL_ID MmeasRestoreMarker(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID markerId)
        {
            // Only the text lines written by MmeasSaveMarker here can be read. A marker file saved
            // by the real library is in another format.
            string[] lines = File.ReadAllLines(fileName);
            var marker = new MilMarker(systemId, long.Parse(lines[0].Split(' ')[1], CultureInfo.InvariantCulture));
            foreach (string line in lines.Skip(1))
            {
                string[] parts = line.Split(' ');
                double[] values = parts.Skip(2).Select(v => double.Parse(v, CultureInfo.InvariantCulture)).ToArray();
                (parts[0] == "score" ? marker.Scores : marker.Controls)[long.Parse(parts[1], CultureInfo.InvariantCulture)] = values;
            }
            markerId = MilObjects.Add(marker);
            return markerId;
        }

        public static void MmeasSaveMarker(string fileName, MIL_ID markerId, MIL_INT controlFlag)
        {
            MilMarker marker = MilObjects.Get<MilMarker>(markerId);
            var lines = new[] { "type " + marker.Type }
                .Concat(marker.Controls.Select(c => $"control {c.Key} {Join(c.Value)}"))
                .Concat(marker.Scores.Select(s => $"score {s.Key} {Join(s.Value)}"));
            File.WriteAllLines(fileName, lines);
        }

        public static void MmeasSetMarker(MIL_ID markerId, MIL_INT characteristicToSet, double firstValue, double secondValue)
        {
            MilObjects.Get<MilMarker>(markerId).Controls[BaseCode(characteristicToSet)] = new[] { firstValue, secondValue };
        }

        // Score function of a characteristic (M_CONTRAST, M_STRENGTH of an edge, the pair's width for the caliper
        // code 0x10800000): 0 outside min..max, 1 within low..high, linear between.
        public static void MmeasSetScore(MIL_ID markerId, MIL_INT characteristicToSet, double minFunctionValue, double lowFunctionValue, double highFunctionValue, double maxFunctionValue, double offsetFunctionValue, MIL_INT scoreType, MIL_INT controlFlag)
        {
            MilObjects.Get<MilMarker>(markerId).Scores[BaseCode(characteristicToSet)] = new[] { minFunctionValue, lowFunctionValue, highFunctionValue, maxFunctionValue, offsetFunctionValue };
        }

        private static double[] MeasResult(MIL_ID markerId, long resultType)
        {
            MilMarker marker = MilObjects.Get<MilMarker>(markerId);
            long key = resultType & ~(M_TYPE_MIL_INT | M_TYPE_DOUBLE | M_RESULT_VALUE_ARRAY);
            if (!marker.Results.TryGetValue(key, out double[] values))
            {
                throw new ArgumentException($"MmeasGetResult: no result {resultType}");
            }
            return values;
        }

        private static double[] MeasInquire(MIL_ID markerId, long inquireType)
        {
            MilMarker marker = MilObjects.Get<MilMarker>(markerId);
            long code = BaseCode(inquireType);
            if (code == M_OWNER_SYSTEM)
            {
                return new double[] { (long)marker.OwnerSystem, 0 };
            }
            if (code == M_INPUT_IMAGE)
            {
                return new double[] { (long)marker.InputImage, 0 };
            }
            if (code == MilMarker.SubPositionCount && HasFlag(inquireType, CountFlag))
            {
                return new double[] { marker.SubOrigins.Count, 0 };
            }
            if (!marker.Controls.TryGetValue(code, out double[] values))
            {
                throw new ArgumentException($"MmeasInquire: unknown inquire type {inquireType}");
            }
            return values;
        }

        private static string Join(double[] values) => string.Join(" ", values.Select(v => v.ToString("R", CultureInfo.InvariantCulture)));
    }

    internal sealed class MilMeasResult
    {
    }
}
