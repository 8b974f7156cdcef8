// Stand-in for the Matrox Imaging Library: pattern matching (Mpat).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static MIL_ID MpatAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextPatId)
        {
            throw new NotImplementedException("MpatAlloc");
        }

        public static MIL_ID MpatAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullResultPatIdPtr)
        {
            throw new NotImplementedException("MpatAllocResult");
        }

        public static void MpatControl(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT controlType, double controlValue)
        {
            throw new NotImplementedException("MpatControl");
        }

        public static void MpatDefine(MIL_ID contextPatId, MIL_INT modelType, MIL_ID imageBufId, double param1, double param2, double param3, double param4, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MpatDefine");
        }

        public static void MpatDraw(MIL_ID contextGraId, MIL_ID contextOrResultPatId, MIL_ID dstImageBufOrListGraId, MIL_INT operation, MIL_INT index, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MpatDraw");
        }

        public static void MpatFind(MIL_ID contextPatId, MIL_ID targetImageBufId, MIL_ID resultPatId)
        {
            throw new NotImplementedException("MpatFind");
        }

        public static void MpatFree(MIL_ID contextOrResultPatId)
        {
            throw new NotImplementedException("MpatFree");
        }

        public static void MpatGetResult(MIL_ID resultPatId, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            throw new NotImplementedException("MpatGetResult");
        }

        public static void MpatGetResult(MIL_ID resultPatId, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            throw new NotImplementedException("MpatGetResult");
        }

        public static MIL_INT MpatInquire(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT inquireType, ref double userVar)
        {
            throw new NotImplementedException("MpatInquire");
        }

        public static MIL_INT MpatInquire(MIL_ID contextOrResultPatId, MIL_INT index, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            throw new NotImplementedException("MpatInquire");
        }

        public static void MpatMask(MIL_ID contextPatId, MIL_INT index, MIL_ID maskBufferId, MIL_INT maskType, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MpatMask");
        }

        public static void MpatPreprocess(MIL_ID contextPatId, MIL_INT index, MIL_ID typicalImageBufId)
        {
            throw new NotImplementedException("MpatPreprocess");
        }

        public static MIL_ID MpatRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextPatId)
        {
            throw new NotImplementedException("MpatRestore");
        }

        public static void MpatSave(string fileName, MIL_ID contextPatId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MpatSave");
        }
    }
}
