// Stand-in for the Matrox Imaging Library: pattern matching (Mpat).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed class MilPatContext
    {
        public MIL_ID OwnerSystem { get; set; }
        public Dictionary<long, double> Controls { get; } = new Dictionary<long, double>();
        public MilPatModel Model { get; set; }
        public bool Preprocessed { get; set; }

        public double Control(long code) => Controls.TryGetValue(code, out double v) ? v : MIL.PatDefaults[code];
    }

    // The model's pixels as cut from its image, where it was cut (offset) and its reference point.
    internal sealed class MilPatModel
    {
        public int SizeX, SizeY, OffsetX, OffsetY;
        public double ReferenceX, ReferenceY;
        public byte[] Pixels;
        public bool[] DontCare;
    }

    internal sealed class MilPatResult
    {
        public List<MilPatOccurrence> Occurrences { get; set; } = new List<MilPatOccurrence>();
    }

    internal struct MilPatOccurrence
    {
        public double X, Y, Angle, Score;
    }

    public static partial class MIL
    {
        // Raw codes the caller passes: the model type, and the model inquiries (size, original position, offset).
        private const long PatRegularModel = 2209;
        private const long PatModelSizeX = 2, PatModelSizeY = 3, PatOriginX = 6, PatOriginY = 7, PatOffsetX = 15, PatOffsetY = 16;

        // The settings a context keeps, with the value each has until it is set (M_DEFAULT sets it back).
        internal static readonly Dictionary<long, double> PatDefaults = new Dictionary<long, double>
        {
            { M_ACCEPTANCE, 70 }, { M_CERTAINTY, 90 }, { M_NUMBER, 1 }, { M_SPEED, M_MEDIUM }, { M_ACCURACY, M_MEDIUM },
            { M_SEARCH_ANGLE_MODE, M_DISABLE }, { M_SEARCH_ANGLE_TOLERANCE, 0 }, { M_SEARCH_ANGLE_ACCURACY, 0.5 },
            { M_SEARCH_ANGLE_DELTA_POS, 0 }, { M_SEARCH_ANGLE_DELTA_NEG, 0 },
            { M_SEARCH_OFFSET_X, 0 }, { M_SEARCH_OFFSET_Y, 0 }, { M_SEARCH_SIZE_X, M_ALL }, { M_SEARCH_SIZE_Y, M_ALL },
        };

        public static MIL_ID MpatAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextPatId)
        {
            contextPatId = MilObjects.Add(new MilPatContext { OwnerSystem = systemId });
            return contextPatId;
        }

        public static MIL_ID MpatAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullResultPatIdPtr)
        {
            return MilObjects.Add(new MilPatResult());
        }

        public static void MpatControl(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT controlType, double controlValue)
        {
            // Only a context id is accepted here, although the MIL also takes a result id in
            // MpatControl for result settings.
            MilPatContext context = MilObjects.Get<MilPatContext>(contextOrResultPatId);
            long code = BaseCode(controlType);
            if (code == M_REFERENCE_X || code == M_REFERENCE_Y)
            {
                MilPatModel model = PatModel(context);
                if (code == M_REFERENCE_X)
                {
                    model.ReferenceX = controlValue;
                }
                else
                {
                    model.ReferenceY = controlValue;
                }
            }
            else if (!PatDefaults.ContainsKey(code))
            {
                // Unknown codes throw ArgumentException throughout this stub, whereas the MIL
                // reports such errors through its own error handling and does not throw.
                throw new ArgumentException($"MpatControl: unknown control type {code}");
            }
            else if (controlValue == M_DEFAULT)
            {
                context.Controls.Remove(code);
            }
            else
            {
                context.Controls[code] = controlValue;
            }
            context.Preprocessed = false;
        }

        // RegularModelType: the model is the (param1, param2) param3 x param4 box of the image, its
        // reference point the box centre. A box not wholly inside the image defines nothing. M_DELETE
        // removes the model.
        public static void MpatDefine(MIL_ID contextPatId, MIL_INT modelType, MIL_ID imageBufId, double param1, double param2, double param3, double param4, MIL_INT controlFlag)
        {
            MilPatContext context = MilObjects.Get<MilPatContext>(contextPatId);
            context.Preprocessed = false;
            if (modelType == M_DELETE)
            {
                context.Model = null;
                return;
            }
            if (modelType != PatRegularModel)
            {
                throw new ArgumentException($"MpatDefine: unknown model type {(long)modelType}");
            }
            MilBuffer image = MilObjects.Get<MilBuffer>(imageBufId);
            int x = (int)Math.Round(param1), y = (int)Math.Round(param2), w = (int)Math.Round(param3), h = (int)Math.Round(param4);
            if (x < 0 || y < 0 || w <= 0 || h <= 0 || x + w > image.SizeX || y + h > image.SizeY)
            {
                return;
            }
            var model = new MilPatModel { SizeX = w, SizeY = h, OffsetX = x, OffsetY = y, ReferenceX = w / 2.0, ReferenceY = h / 2.0, Pixels = new byte[w * h], DontCare = new bool[w * h] };
            for (int j = 0; j < h; j++)
            {
                for (int i = 0; i < w; i++)
                {
                    model.Pixels[j * w + i] = image.Luminance(x + i, y + j);
                }
            }
            context.Model = model;
        }

        // M_DRAW_IMAGE paints the model's pixels, M_DRAW_DONT_CARE its don't-care pixels in the
        // graphics context's colour (white for M_DEFAULT).
        public static void MpatDraw(MIL_ID contextGraId, MIL_ID contextOrResultPatId, MIL_ID dstImageBufOrListGraId, MIL_INT operation, MIL_INT index, MIL_INT controlFlag)
        {
            // Only a context id is read here, so results cannot be drawn, and operations other
            // than M_DRAW_IMAGE and M_DRAW_DONT_CARE throw, while the MIL also draws results, for
            // example with M_DRAW_BOX and M_DRAW_POSITION.
            MilPatModel model = PatModel(MilObjects.Get<MilPatContext>(contextOrResultPatId));
            MilBuffer dst = MilObjects.Get<MilBuffer>(dstImageBufOrListGraId);
            long color = contextGraId == M_DEFAULT ? M_COLOR_WHITE : MilObjects.Get<MilGraphicsContext>(contextGraId).Color;
            if (operation != M_DRAW_IMAGE && operation != M_DRAW_DONT_CARE)
            {
                throw new ArgumentException($"MpatDraw: unknown operation {(long)operation}");
            }
            for (int y = 0; y < Math.Min(model.SizeY, dst.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(model.SizeX, dst.SizeX); x++)
                {
                    int i = y * model.SizeX + x;
                    if (operation == M_DRAW_IMAGE)
                    {
                        dst.Paint(x, y, model.Pixels[i]);
                    }
                    else if (model.DontCare[i])
                    {
                        dst.Paint(x, y, color);
                    }
                }
            }
        }

        public static void MpatFind(MIL_ID contextPatId, MIL_ID targetImageBufId, MIL_ID resultPatId)
        {
            MilPatContext context = MilObjects.Get<MilPatContext>(contextPatId);
            MilBuffer image = MilObjects.Get<MilBuffer>(targetImageBufId);
            MilObjects.Get<MilPatResult>(resultPatId).Occurrences = context.Model == null ? new List<MilPatOccurrence>() : MilPatSearch.Find(context, image);
        }

        public static void MpatFree(MIL_ID contextOrResultPatId)
        {
            if (MilObjects.TryGet<MilPatContext>(contextOrResultPatId) == null)
            {
                MilObjects.Get<MilPatResult>(contextOrResultPatId);
            }
            MilObjects.Remove(contextOrResultPatId);
        }

        public static void MpatGetResult(MIL_ID resultPatId, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            double value = 0;
            MpatGetResult(resultPatId, index, resultType, ref value);
            resultValue = (long)value;
        }

        public static void MpatGetResult(MIL_ID resultPatId, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            List<MilPatOccurrence> occurrences = MilObjects.Get<MilPatResult>(resultPatId).Occurrences;
            long code = BaseCode(resultType);
            if (code == M_NUMBER)
            {
                resultValue = occurrences.Count;
                return;
            }
            MilPatOccurrence o = occurrences[(int)index];
            if (code == M_POSITION_X)
            {
                resultValue = o.X;
            }
            else if (code == M_POSITION_Y)
            {
                resultValue = o.Y;
            }
            else if (code == M_SCORE)
            {
                resultValue = o.Score;
            }
            else if (code == M_ANGLE)
            {
                resultValue = o.Angle;
            }
            else
            {
                throw new ArgumentException($"MpatGetResult: unknown result type {code}");
            }
        }

        public static MIL_INT MpatInquire(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT inquireType, ref double userVar)
        {
            // Only a context id is read here, whereas the MIL also answers MpatInquire on a result
            // id.
            userVar = PatInquire(MilObjects.Get<MilPatContext>(contextOrResultPatId), BaseCode(inquireType));
            return (long)userVar;
        }

        public static MIL_INT MpatInquire(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            return (long)PatInquire(MilObjects.Get<MilPatContext>(contextOrResultPatId), BaseCode(inquireType));
        }

        private static double PatInquire(MilPatContext context, long code)
        {
            switch (code)
            {
                case M_OWNER_SYSTEM:
                    return (long)context.OwnerSystem;
                case M_PREPROCESSED:
                    return context.Preprocessed ? 1 : 0;
                case M_NUMBER_MODELS:
                    return context.Model == null ? 0 : 1;
                case PatModelSizeX:
                    return PatModel(context).SizeX;
                case PatModelSizeY:
                    return PatModel(context).SizeY;
                case PatOffsetX:
                    return PatModel(context).OffsetX;
                case PatOffsetY:
                    return PatModel(context).OffsetY;
                case M_REFERENCE_X:
                    return PatModel(context).ReferenceX;
                case M_REFERENCE_Y:
                    return PatModel(context).ReferenceY;
                case PatOriginX:
                    return PatModel(context).OffsetX + PatModel(context).ReferenceX;
                case PatOriginY:
                    return PatModel(context).OffsetY + PatModel(context).ReferenceY;
            }
            if (!PatDefaults.ContainsKey(code))
            {
                throw new ArgumentException($"MpatInquire: unknown inquire type {code}");
            }
            return context.Control(code);
        }

        // M_DONT_CARE: the model pixels under non-zero mask pixels are left out of the correlation.
        public static void MpatMask(MIL_ID contextPatId, MIL_INT index, MIL_ID maskBufferId, MIL_INT maskType, MIL_INT controlFlag)
        {
            MilPatContext context = MilObjects.Get<MilPatContext>(contextPatId);
            MilPatModel model = PatModel(context);
            MilBuffer mask = MilObjects.Get<MilBuffer>(maskBufferId);
            if (maskType != M_DONT_CARE)
            {
                throw new ArgumentException($"MpatMask: unknown mask type {(long)maskType}");
            }
            for (int y = 0; y < Math.Min(model.SizeY, mask.SizeY); y++)
            {
                for (int x = 0; x < Math.Min(model.SizeX, mask.SizeX); x++)
                {
                    model.DontCare[y * model.SizeX + x] = mask.Luminance(x, y) != 0;
                }
            }
            context.Preprocessed = false;
        }

        public static void MpatPreprocess(MIL_ID contextPatId, MIL_INT index, MIL_ID typicalImageBufId)
        {
            MilPatContext context = MilObjects.Get<MilPatContext>(contextPatId);
            // Only records whether a model exists and builds no search data, unlike the MIL, which
            // prepares the model for the search here, and MpatFind in this stub searches whether
            // or not this was called.
            context.Preprocessed = context.Model != null;
        }

        // File: "Control <code> <value>" lines for the settings that are set, then, with a model,
        // "Model <sizeX> <sizeY> <offsetX> <offsetY> <referenceX> <referenceY>", its rows of pixels
        // in hex and its rows of don't-care flags (0/1).
        public static MIL_ID MpatRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextPatId)
        {
            // Reads the plain-text layout that MpatSave in this stub writes, not the MIL's own
            // pattern file format, so files saved by the MIL cannot be restored here.
            var context = new MilPatContext { OwnerSystem = systemId };
            string[] lines = File.ReadAllLines(fileName);
            for (int l = 0; l < lines.Length; l++)
            {
                double[] v = lines[l].Split(' ').Skip(1).Select(s => double.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                if (lines[l].StartsWith("Control "))
                {
                    context.Controls[(long)v[0]] = v[1];
                }
                else if (lines[l].StartsWith("Model "))
                {
                    int w = (int)v[0], h = (int)v[1];
                    var model = new MilPatModel { SizeX = w, SizeY = h, OffsetX = (int)v[2], OffsetY = (int)v[3], ReferenceX = v[4], ReferenceY = v[5], Pixels = new byte[w * h], DontCare = new bool[w * h] };
                    for (int i = 0; i < w * h; i++)
                    {
                        model.Pixels[i] = Convert.ToByte(lines[l + 1 + i / w].Substring(2 * (i % w), 2), 16);
                        model.DontCare[i] = lines[l + 1 + h + i / w][i % w] == '1';
                    }
                    context.Model = model;
                    l += 2 * h;
                }
            }
            contextPatId = MilObjects.Add(context);
            return contextPatId;
        }

        public static void MpatSave(string fileName, MIL_ID contextPatId, MIL_INT controlFlag)
        {
            MilPatContext context = MilObjects.Get<MilPatContext>(contextPatId);
            // Writes a plain-text layout of this stub's own, not the MIL's pattern file format, so
            // the MIL cannot restore these files.
            var lines = context.Controls.Select(c => FormattableString.Invariant($"Control {c.Key} {c.Value:R}")).ToList();
            MilPatModel m = context.Model;
            if (m != null)
            {
                lines.Add(FormattableString.Invariant($"Model {m.SizeX} {m.SizeY} {m.OffsetX} {m.OffsetY} {m.ReferenceX:R} {m.ReferenceY:R}"));
                for (int y = 0; y < m.SizeY; y++)
                {
                    lines.Add(string.Concat(Enumerable.Range(0, m.SizeX).Select(x => m.Pixels[y * m.SizeX + x].ToString("X2"))));
                }
                for (int y = 0; y < m.SizeY; y++)
                {
                    lines.Add(string.Concat(Enumerable.Range(0, m.SizeX).Select(x => m.DontCare[y * m.SizeX + x] ? '1' : '0')));
                }
            }
            File.WriteAllLines(fileName, lines);
        }

        private static MilPatModel PatModel(MilPatContext context)
        {
            return context.Model ?? throw new InvalidOperationException("Mpat: the context has no model");
        }
    }
}
