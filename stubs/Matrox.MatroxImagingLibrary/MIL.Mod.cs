// Stand-in for the Matrox Imaging Library: model finder (Mmod).
using System;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        // The context type that CreateQuickFindContext passes instead of M_GEOMETRIC: its search stops at half-pixel steps.
        private const long ModQuickFind = 32768;

        // Result types of the shape sizes, in the order of the model settings they scale.
        private static readonly long[] ModSizeResults = { 65536, 317, 64, 234, 235 };
        private static readonly long[] ModSizeSettings = { M_WIDTH, M_HEIGHT, M_CIRCLE_RADIUS, M_RADIUS_1, M_RADIUS_2 };

        public static MIL_ID MmodAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextId)
        {
            if (contextType != M_GEOMETRIC && contextType != ModQuickFind)
            {
                // Unknown codes throw ArgumentException throughout this stub, whereas the MIL
                // reports such errors through its own error handling and does not throw.
                throw new ArgumentException($"MmodAlloc: unknown context type {(long)contextType}");
            }
            contextId = MilObjects.Add(new MilModContext(systemId, contextType));
            return contextId;
        }

        public static MIL_ID MmodAllocResult(MIL_ID systemId, MIL_INT resultType, MIL_INT nullResultIdPtr)
        {
            return MilObjects.Add(new MilModResult());
        }

        // M_CONTEXT: a context setting; else the setting of the model(s) of that index.
        public static void MmodControl(MIL_ID contextOrResultId, MIL_INT index, MIL_INT controlType, double controlValue)
        {
            // Only a context id is accepted here, although the MIL also takes a result id in
            // MmodControl for result settings.
            MilModContext context = MilObjects.Get<MilModContext>(contextOrResultId);
            if (index != M_CONTEXT)
            {
                foreach (MilModModel model in context.Select(index))
                {
                    model.Set(controlType, controlValue);
                }
            }
            else if (context.Settings.ContainsKey(controlType))
            {
                context.Settings[controlType] = controlValue;
            }
            else
            {
                throw new ArgumentException($"MmodControl: unknown context setting {(long)controlType}");
            }
        }

        // M_IMAGE: the model is the box (offX, offY, sizeX, sizeY) of the image, or with M_DEFAULT its region.
        public static void MmodDefine(MIL_ID contextId, MIL_INT modelType, MIL_ID imageParam1, double param2, double param3, double param4, double param5)
        {
            if (modelType != M_IMAGE)
            {
                throw new ArgumentException($"MmodDefine: unknown image model type {(long)modelType}");
            }
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            context.Models.Add(MilModModel.FromImage(MilObjects.Get<MilBuffer>(imageParam1), param2, param3, param4, param5));
            context.Preprocessed = false;
        }

        // M_DELETE: drops the model param1 (M_ALL: every model); a shape type: param1 is the foreground colour.
        public static void MmodDefine(MIL_ID contextId, MIL_INT modelType, long param1, double param2, double param3, double param4, double param5)
        {
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            if (modelType == M_DELETE)
            {
                context.Select(param1).ToList().ForEach(model => context.Models.Remove(model));
            }
            else
            {
                context.Models.Add(MilModModel.FromShape(modelType, param1, param2, param3, param4, param5));
            }
            context.Preprocessed = false;
        }

        // A context: its model image, edges or don't-care pixels at model coordinates; a result: the
        // model edges of each occurrence where it was found.
        public static void MmodDraw(MIL_ID contextGraId, MIL_ID contextOrResultId, MIL_ID dstImageBufOrListGraId, MIL_INT operation, MIL_INT index, MIL_INT controlFlag)
        {
            MilBuffer dst = MilObjects.Get<MilBuffer>(dstImageBufOrListGraId);
            long color = contextGraId == M_DEFAULT ? M_COLOR_WHITE : MilObjects.Get<MilGraphicsContext>(contextGraId).Color;
            MilModResult result = MilObjects.TryGet<MilModResult>(contextOrResultId);
            if (result != null)
            {
                // On a result, only M_DRAW_EDGES is drawn here, while the MIL also draws results
                // with other operations such as M_DRAW_BOX and M_DRAW_POSITION.
                if (operation != M_DRAW_EDGES)
                {
                    throw new ArgumentException($"MmodDraw: unknown result drawing {(long)operation}");
                }
                for (int i = 0; i < result.Occurrences.Count; i++)
                {
                    if (index == M_DEFAULT || index == i)
                    {
                        result.Occurrences[i].Draw(dst, color);
                    }
                }
                return;
            }
            Func<MilModModel, int, bool> drawn = operation == M_DRAW_IMAGE ? (m, p) => true
                : operation == M_DRAW_EDGES ? (m, p) => m.Edges[p]
                : operation == M_DRAW_DONT_CARE ? (Func<MilModModel, int, bool>)((m, p) => !m.Care(p))
                : throw new ArgumentException($"MmodDraw: unknown drawing {(long)operation}");
            foreach (MilModModel m in MilObjects.Get<MilModContext>(contextOrResultId).Select(index == M_DEFAULT ? M_ALL : (long)index))
            {
                for (int p = 0; p < m.Pixels.Length; p++)
                {
                    int x = p % m.SizeX, y = p / m.SizeX;
                    if (x < dst.SizeX && y < dst.SizeY && drawn(m, p))
                    {
                        dst.Paint(x, y, operation == M_DRAW_IMAGE ? m.Pixels[p] : color);
                    }
                }
            }
        }

        public static void MmodFind(MIL_ID contextId, MIL_ID targetImageId, MIL_ID resultId)
        {
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            MilObjects.Get<MilModResult>(resultId).Occurrences = MilModSearch.Find(context, MilObjects.Get<MilBuffer>(targetImageId));
        }

        public static void MmodFree(MIL_ID contextOrResultId)
        {
            if (MilObjects.TryGet<MilModContext>(contextOrResultId) == null)
            {
                MilObjects.Get<MilModResult>(contextOrResultId);
            }
            MilObjects.Remove(contextOrResultId);
        }

        public static void MmodGetResult(MIL_ID resultId, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            resultValue = ModResult(resultId, index, resultType);
        }

        public static void MmodGetResult(MIL_ID resultId, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            resultValue = (long)Math.Round(ModResult(resultId, index, resultType));
        }

        private static double ModResult(MIL_ID resultId, long index, long resultType)
        {
            var occurrences = MilObjects.Get<MilModResult>(resultId).Occurrences;
            long type = BaseCode(resultType);
            if (type == M_NUMBER)
            {
                return occurrences.Count;
            }
            if (index < 0 || index >= occurrences.Count)
            {
                throw new ArgumentException($"MmodGetResult: no occurrence {index}");
            }
            MilModOccurrence o = occurrences[(int)index];
            int size = Array.IndexOf(ModSizeResults, type);
            if (size >= 0)
            {
                return o.Model.IsShape ? o.Model.Settings[ModSizeSettings[size]] * o.Scale : 0;
            }
            if (type == M_POSITION_X || type == M_POSITION_Y || type == M_SCORE || type == M_ANGLE)
            {
                return type == M_POSITION_X ? o.X : type == M_POSITION_Y ? o.Y : type == M_SCORE ? o.Score : o.Angle;
            }
            throw new ArgumentException($"MmodGetResult: unknown result type {resultType}");
        }

        public static MIL_INT MmodInquire(MIL_ID contextOrResultId, MIL_INT index, MIL_INT inquireType, ref double userVar)
        {
            userVar = ModInquire(contextOrResultId, index, inquireType);
            return (long)Math.Round(userVar);
        }

        public static MIL_INT MmodInquire(MIL_ID contextOrResultId, MIL_INT index, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            return (long)Math.Round(ModInquire(contextOrResultId, index, inquireType));
        }

        private static double ModInquire(MIL_ID contextId, long index, long type)
        {
            // Only a context id is read here, whereas the MIL also answers MmodInquire on a result
            // id.
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            if (index != M_CONTEXT)
            {
                return context.Select(index).First().Get(type);
            }
            if (type == M_OWNER_SYSTEM || type == M_PREPROCESSED || type == M_NUMBER_MODELS)
            {
                return type == M_OWNER_SYSTEM ? (long)context.OwnerSystem : type == M_PREPROCESSED ? (context.Preprocessed ? 1 : 0) : context.Models.Count;
            }
            if (!context.Settings.TryGetValue(type, out double value))
            {
                throw new ArgumentException($"MmodInquire: unknown context setting {type}");
            }
            return value;
        }

        // M_DONT_CARE: the model ignores the pixels where the mask (at model coordinates) is not 0.
        public static void MmodMask(MIL_ID contextId, MIL_INT index, MIL_ID maskBufferId, MIL_INT maskType, MIL_INT controlFlag)
        {
            if (maskType != M_DONT_CARE)
            {
                throw new ArgumentException($"MmodMask: unknown mask type {(long)maskType}");
            }
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            MilBuffer mask = MilObjects.Get<MilBuffer>(maskBufferId);
            foreach (MilModModel m in context.Select(index))
            {
                m.DontCare = new bool[m.Pixels.Length];
                for (int p = 0; p < m.Pixels.Length; p++)
                {
                    int x = p % m.SizeX, y = p / m.SizeX;
                    m.DontCare[p] = x < mask.SizeX && y < mask.SizeY && mask.Luminance(x, y) != 0;
                }
                m.FindEdges();
                m.Levels = null;
            }
            context.Preprocessed = false;
        }

        // Builds each model's search levels.
        public static void MmodPreprocess(MIL_ID contextId, MIL_INT controlFlag)
        {
            MilModContext context = MilObjects.Get<MilModContext>(contextId);
            foreach (MilModModel model in context.Models)
            {
                model.Levels = MilModSearch.Levels(model);
            }
            context.Preprocessed = context.Models.Count > 0;
        }

        public static MIL_ID MmodRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextId)
        {
            contextId = MilObjects.Add(MilModContext.Restore(fileName, systemId));
            return contextId;
        }

        public static void MmodSave(string fileName, MIL_ID contextId, MIL_INT controlFlag)
        {
            MilObjects.Get<MilModContext>(contextId).Save(fileName);
        }
    }
}
