// Stand-in for the Matrox Imaging Library: model finder (Mmod).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static MIL_ID MmodAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextId)
        {
            throw new NotImplementedException("MmodAlloc");
        }

        public static MIL_ID MmodAllocResult(MIL_ID systemId, MIL_INT resultType, MIL_INT nullResultIdPtr)
        {
            throw new NotImplementedException("MmodAllocResult");
        }

        public static void MmodControl(MIL_ID contextOrResultId, MIL_INT index, MIL_INT controlType, double controlValue)
        {
            throw new NotImplementedException("MmodControl");
        }

        public static void MmodDefine(MIL_ID contextId, MIL_INT modelType, MIL_ID imageParam1, double param2, double param3, double param4, double param5)
        {
            throw new NotImplementedException("MmodDefine");
        }

        public static void MmodDefine(MIL_ID contextId, MIL_INT modelType, long param1, double param2, double param3, double param4, double param5)
        {
            throw new NotImplementedException("MmodDefine");
        }

        public static void MmodDraw(MIL_ID contextGraId, MIL_ID contextOrResultId, MIL_ID dstImageBufOrListGraId, MIL_INT operation, MIL_INT index, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmodDraw");
        }

        public static void MmodFind(MIL_ID contextId, MIL_ID targetImageId, MIL_ID resultId)
        {
            throw new NotImplementedException("MmodFind");
        }

        public static void MmodFree(MIL_ID contextOrResultId)
        {
            throw new NotImplementedException("MmodFree");
        }

        public static void MmodGetResult(MIL_ID resultId, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            throw new NotImplementedException("MmodGetResult");
        }

        public static void MmodGetResult(MIL_ID resultId, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            throw new NotImplementedException("MmodGetResult");
        }

        public static MIL_INT MmodInquire(MIL_ID contextOrResultId, MIL_INT index, MIL_INT inquireType, ref double userVar)
        {
            throw new NotImplementedException("MmodInquire");
        }

        public static MIL_INT MmodInquire(MIL_ID contextOrResultId, MIL_INT index, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            throw new NotImplementedException("MmodInquire");
        }

        public static void MmodMask(MIL_ID contextId, MIL_INT index, MIL_ID maskBufferId, MIL_INT maskType, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmodMask");
        }

        public static void MmodPreprocess(MIL_ID contextId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmodPreprocess");
        }

        public static MIL_ID MmodRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextId)
        {
            throw new NotImplementedException("MmodRestore");
        }

        public static void MmodSave(string fileName, MIL_ID contextId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmodSave");
        }
    }
}
