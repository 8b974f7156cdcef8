// Stand-in for the Matrox Imaging Library: code reading (Mcode).
using System;
using System.Text;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static MIL_ID McodeAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID codeContextId)
        {
            throw new NotImplementedException("McodeAlloc");
        }

        public static MIL_ID McodeAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullCodeResultIdPtr)
        {
            throw new NotImplementedException("McodeAllocResult");
        }

        public static void McodeControl(MIL_ID codeId, MIL_INT controlType, double controlValue)
        {
            throw new NotImplementedException("McodeControl");
        }

        public static void McodeFree(MIL_ID codeId)
        {
            throw new NotImplementedException("McodeFree");
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, ref MIL_INT resultValue)
        {
            throw new NotImplementedException("McodeGetResult");
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, ref double resultValue)
        {
            throw new NotImplementedException("McodeGetResult");
        }

        public static void McodeGetResult(MIL_ID codeResultId, MIL_INT codeIndex, MIL_INT index, MIL_INT resultType, StringBuilder resultString)
        {
            throw new NotImplementedException("McodeGetResult");
        }

        public static MIL_INT McodeInquire(MIL_ID codeId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            throw new NotImplementedException("McodeInquire");
        }

        public static MIL_INT McodeModel(MIL_ID codeContextId, MIL_INT operation, MIL_INT codeType, MIL_INT nullParam1, MIL_INT controlFlag, MIL_INT nullParam2)
        {
            throw new NotImplementedException("McodeModel");
        }

        public static void McodeRead(MIL_ID codeContextId, MIL_ID srcImageBufId, MIL_ID codeResultId)
        {
            throw new NotImplementedException("McodeRead");
        }

        public static MIL_ID McodeRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID codeContextId)
        {
            throw new NotImplementedException("McodeRestore");
        }

        public static void McodeSave(string fileName, MIL_ID codeContextId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("McodeSave");
        }
    }
}
