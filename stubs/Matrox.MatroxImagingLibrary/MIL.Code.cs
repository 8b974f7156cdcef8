// Stand-in for the Matrox Imaging Library: code reading (Mcode).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using ZXing;
using ZXing.Common;
using ZXing.QrCode.Internal;

namespace Matrox.MatroxImagingLibrary
{
    // McodeRead hands the buffer's grey pixels to ZXing.Net, once per model, and keeps the first code
    // read. Segmentation: adaptive (2048, the default) = ZXing's local binarizer; global (21) = one
    // threshold for the whole image, M_GLOBAL_THRESHOLD's grey level or, with M_USE + M_DEFAULT, ZXing's
    // histogram threshold; global with local resegmentation (4096) = global, then local if nothing was
    // read. Speeds below M_HIGH search harder. Status 0 = read, -1000000 = not read.
    public static partial class MIL
    {
        private const string CodeKind = "code context";
        private const long CodeQR = 67108864;
        private const long CodeDataMatrix = 2;
        private const long SegmentAdaptive = 2048;
        private const long SegmentGlobal = 21;
        private const long SegmentGlobalThenLocal = 4096;
        private const long CodeNotRead = -1000000;

        public static MIL_ID McodeAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID codeContextId)
        {
            codeContextId = MilControlContext.Alloc(CodeKind, systemId);
            return codeContextId;
        }

        public static MIL_ID McodeAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullCodeResultIdPtr)
        {
            return MilObjects.Add(new MilCodeResult());
        }

        public static void McodeControl(MIL_ID codeId, MIL_INT controlType, double controlValue)
        {
            MilControlContext.Get(codeId, CodeKind).Set(controlType, controlValue);
        }

        public static void McodeFree(MIL_ID codeId)
        {
            MilControlContext.Free<MilCodeResult>(codeId, CodeKind);
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            resultValue = (long)Math.Round(CodeResult(codeResultId, codeIndex, resultType));
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            resultValue = CodeResult(codeResultId, codeIndex, resultType);
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, StringBuilder resultString)
        {
            if (BaseCode(resultType) != M_STRING)
            {
                throw new ArgumentException($"McodeGetResult: unknown string result {(long)resultType}");
            }
            // As a native call fills the caller's buffer: at most Capacity characters of the text.
            string text = MilObjects.Get<MilCodeResult>(codeResultId).Codes[(int)codeIndex].Text;
            resultString.Clear().Append(text, 0, Math.Min(text.Length, resultString.Capacity));
        }

        // M_DATA_FORMAT reads the code type of the first model; M_MODEL_PRESENT the number of models.
        public static MIL_INT McodeInquire(MIL_ID codeId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            MilControlContext context = MilControlContext.Get(codeId, CodeKind);
            long type = BaseCode(inquireType);
            if (type == M_MODEL_PRESENT)
            {
                return context.Models.Count;
            }
            if (type == M_DATA_FORMAT)
            {
                return context.Models.Count > 0 ? context.Models[0] : M_DEFAULT;
            }
            return (long)context.Inquire(type);
        }

        public static MIL_INT McodeModel(MIL_ID codeContextId, MIL_INT operation, MIL_INT codeType, MIL_INT nullParam1, MIL_INT controlFlag, MIL_INT nullParam2)
        {
            MilControlContext context = MilControlContext.Get(codeContextId, CodeKind);
            if (operation != M_DEFAULT_SETUP)
            {
                throw new ArgumentException($"McodeModel: unknown operation {(long)operation}");
            }
            CodeFormat(codeType);
            context.Models.Add(codeType);
            return context.Models.Count - 1;
        }

        public static void McodeRead(MIL_ID codeContextId, MIL_ID srcImageBufId, MIL_ID codeResultId)
        {
            MilControlContext context = MilControlContext.Get(codeContextId, CodeKind);
            MilCodeResult result = MilObjects.Get<MilCodeResult>(codeResultId);
            MilBuffer image = MilObjects.Get<MilBuffer>(srcImageBufId);
            byte[] grey = image.GreyPixels();

            long mode = (long)context.Get(M_SEGMENTATION_MODE);
            double threshold = context.Get(M_GLOBAL_THRESHOLD);
            var binarizers = new List<Binarizer>();
            if (mode == SegmentGlobal || mode == SegmentGlobalThenLocal)
            {
                if (threshold != M_DEFAULT && threshold != M_USE + M_DEFAULT)
                {
                    grey = grey.Select(v => v < threshold ? (byte)0 : (byte)255).ToArray();
                }
                binarizers.Add(new GlobalHistogramBinarizer(new RGBLuminanceSource(grey, image.SizeX, image.SizeY, RGBLuminanceSource.BitmapFormat.Gray8)));
            }
            if (mode == SegmentAdaptive || mode == SegmentGlobalThenLocal || mode == M_DEFAULT)
            {
                binarizers.Add(new HybridBinarizer(new RGBLuminanceSource(grey, image.SizeX, image.SizeY, RGBLuminanceSource.BitmapFormat.Gray8)));
            }
            if (binarizers.Count == 0)
            {
                throw new ArgumentException($"McodeRead: unknown segmentation mode {mode}");
            }

            double speed = context.Get(M_SPEED);
            bool tryHarder = speed != M_HIGH && speed != M_VERY_HIGH;
            result.Codes.Clear();
            foreach (long model in context.Models)
            {
                var hints = new Dictionary<DecodeHintType, object>
                {
                    { DecodeHintType.POSSIBLE_FORMATS, new List<BarcodeFormat> { CodeFormat(model) } },
                    { DecodeHintType.TRY_HARDER, tryHarder }
                };
                // ZXing.Net does the decoding here, whereas the real MIL uses its own code reader,
                // so which images give a code, and the position, size and angle reported for it,
                // need not match the library.
                ZXing.Result read = binarizers.Select(b => new MultiFormatReader().decode(new BinaryBitmap(b), hints)).FirstOrDefault(r => r != null);
                if (read != null)
                {
                    result.Codes.Add(CodeFromRead(model, read));
                    // Reading stops at the first model that yields a code, so each call keeps at
                    // most one code whatever the number of models, while the real MIL can report
                    // several codes from one read.
                    break;
                }
            }
        }

        public static MIL_ID McodeRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID codeContextId)
        {
            codeContextId = MilControlContext.Restore(fileName, CodeKind, systemId);
            return codeContextId;
        }

        public static void McodeSave(string fileName, MIL_ID codeContextId, MIL_INT controlFlag)
        {
            MilControlContext.Get(codeContextId, CodeKind).Save(fileName);
        }

        private static BarcodeFormat CodeFormat(long codeType)
        {
            if (codeType == CodeQR)
            {
                return BarcodeFormat.QR_CODE;
            }
            if (codeType == CodeDataMatrix)
            {
                return BarcodeFormat.DATA_MATRIX;
            }
            throw new ArgumentException($"McodeModel: unknown code type {codeType}");
        }

        // Centre, width and angle (of the code's top edge) from ZXing's points: a QR code gives the centres of
        // its bottom-left, top-left and top-right finder patterns, a DataMatrix its corners from top-left anticlockwise.
        private static MilCodeRead CodeFromRead(long model, ZXing.Result read)
        {
            ResultPoint[] p = read.ResultPoints;
            double cx, cy, ux, uy, size;
            if (model == CodeQR)
            {
                cx = (p[0].X + p[2].X) / 2;
                cy = (p[0].Y + p[2].Y) / 2;
                ux = p[2].X - p[1].X;
                uy = p[2].Y - p[1].Y;
                size = Math.Sqrt(ux * ux + uy * uy) + 7 * ((FinderPattern)p[1]).EstimatedModuleSize;
            }
            else
            {
                cx = p.Average(q => q.X);
                cy = p.Average(q => q.Y);
                ux = (p[3].X - p[0].X + p[2].X - p[1].X) / 2;
                uy = (p[3].Y - p[0].Y + p[2].Y - p[1].Y) / 2;
                size = Math.Sqrt(ux * ux + uy * uy);
            }
            return new MilCodeRead { Text = read.Text, X = cx, Y = cy, Size = size, Angle = Math.Atan2(-uy, ux) * 180 / Math.PI };
        }

        private static double CodeResult(MIL_ID codeResultId, long codeIndex, long resultType)
        {
            MilCodeResult result = MilObjects.Get<MilCodeResult>(codeResultId);
            long type = BaseCode(resultType);
            if (type == M_STATUS)
            {
                return result.Codes.Count > 0 ? 0 : CodeNotRead;
            }
            MilCodeRead code = result.Codes[(int)codeIndex];
            if (type == M_POSITION_X)
            {
                return code.X;
            }
            if (type == M_POSITION_Y)
            {
                return code.Y;
            }
            if (type == M_OBJECT_SIZE_X)
            {
                return code.Size;
            }
            if (type == M_ANGLE)
            {
                return code.Angle;
            }
            if (type == M_STRING_SIZE)
            {
                return code.Text.Length + 1;
            }
            throw new ArgumentException($"McodeGetResult: unknown result type {resultType}");
        }
    }

    internal sealed class MilCodeResult
    {
        public List<MilCodeRead> Codes { get; } = new List<MilCodeRead>();
    }

    internal sealed class MilCodeRead
    {
        public string Text;
        public double X;
        public double Y;
        public double Size;
        public double Angle;
    }
}
