// Stand-in for the Matrox Imaging Library: blob analysis (Mblob).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static MIL_ID MblobAlloc(MIL_ID systemId, MIL_INT contextType, MIL_INT controlFlag, ref MIL_ID contextBlobId)
        {
            throw new NotImplementedException("MblobAlloc");
        }

        public static MIL_ID MblobAllocResult(MIL_ID systemId, MIL_INT resultType, MIL_INT controlFlag, MIL_INT nullResultIdPtr)
        {
            throw new NotImplementedException("MblobAllocResult");
        }

        public static void MblobCalculate(MIL_ID contextBlobId, MIL_ID identImageId, MIL_ID grayImageId, MIL_ID blobResultId)
        {
            throw new NotImplementedException("MblobCalculate");
        }

        public static void MblobControl(MIL_ID contextOrResultBlobId, MIL_INT controlType, double controlValue)
        {
            throw new NotImplementedException("MblobControl");
        }

        public static void MblobFree(MIL_ID contextOrResultBlobId)
        {
            throw new NotImplementedException("MblobFree");
        }

        public static MIL_INT MblobGetResult(MIL_ID blobResultId, MIL_INT labelOrIndex, MIL_INT resultType, ref MIL_INT resultValue)
        {
            throw new NotImplementedException("MblobGetResult");
        }

        public static MIL_INT MblobGetResult(MIL_ID blobResultId, MIL_INT labelOrIndex, MIL_INT resultType, ref double resultValue)
        {
            throw new NotImplementedException("MblobGetResult");
        }

        public static MIL_INT MblobInquire(MIL_ID contextOrResultBlobId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            throw new NotImplementedException("MblobInquire");
        }

        public static MIL_ID MblobRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextBlobId)
        {
            throw new NotImplementedException("MblobRestore");
        }

        public static void MblobSave(string fileName, MIL_ID contextBlobId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MblobSave");
        }

        public static void MblobSelect(MIL_ID blobResultId, MIL_INT operation, MIL_INT selectionCriterion, MIL_INT condition, double condLow, double condHigh)
        {
            throw new NotImplementedException("MblobSelect");
        }
    }
}
