// Stand-in for the Matrox Imaging Library: measurement (Mmeas) and MimRotate.
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MimRotate(MIL_ID srcImageBufId, MIL_ID destImageBufId, double angle, double srcCenX, double srcCenY, double dstCenX, double dstCenY, MIL_INT interpolationMode)
        {
            throw new NotImplementedException("MimRotate");
        }

        public static MIL_ID MmeasAllocMarker(MIL_ID systemId, MIL_ID markerType, MIL_INT controlFlag, ref MIL_ID markerId)
        {
            throw new NotImplementedException("MmeasAllocMarker");
        }

        public static MIL_ID MmeasAllocResult(MIL_ID systemId, MIL_INT resultType, IntPtr resultIdPtr)
        {
            throw new NotImplementedException("MmeasAllocResult");
        }

        public static void MmeasFindMarker(MIL_ID contextId, MIL_ID imageId, MIL_ID markerId, MIL_INT measurementList)
        {
            throw new NotImplementedException("MmeasFindMarker");
        }

        public static void MmeasFree(MIL_ID markerOrResultId)
        {
            throw new NotImplementedException("MmeasFree");
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref MIL_INT firstResult)
        {
            throw new NotImplementedException("MmeasGetResult");
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult)
        {
            throw new NotImplementedException("MmeasGetResult");
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult, ref double secondResult)
        {
            throw new NotImplementedException("MmeasGetResult");
        }

        public static void MmeasGetResult(MIL_ID markerOrResultId, MIL_INT resultType, double[] firstResultArray, double[] secondResultArray)
        {
            throw new NotImplementedException("MmeasGetResult");
        }

        public static void MmeasGetResultSingle(MIL_ID markerOrResultId, MIL_INT resultType, ref double firstResult, ref double secondResult, MIL_INT resultIndex)
        {
            throw new NotImplementedException("MmeasGetResultSingle");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue, ref double secondValue)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref int firstValue, ref int secondValue)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref double firstValue, IntPtr secondValuePtr)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, ref MIL_INT firstValue, IntPtr secondValuePtr)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_INT MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, IntPtr firstValuePtr, IntPtr secondValuePtr)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static long MmeasInquire(MIL_ID markerOrResultId, MIL_INT inquireType, long nullFirstValuePtr, long nullSecondValuePtr)
        {
            throw new NotImplementedException("MmeasInquire");
        }

        public static MIL_ID MmeasRestoreMarker(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID markerId)
        {
            throw new NotImplementedException("MmeasRestoreMarker");
        }

        public static void MmeasSaveMarker(string fileName, MIL_ID markerId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmeasSaveMarker");
        }

        public static void MmeasSetMarker(MIL_ID markerId, MIL_INT characteristicToSet, double firstValue, double secondValue)
        {
            throw new NotImplementedException("MmeasSetMarker");
        }

        public static void MmeasSetScore(MIL_ID markerId, MIL_INT characteristicToSet, double minFunctionValue, double lowFunctionValue, double highFunctionValue, double maxFunctionValue, double offsetFunctionValue, MIL_INT scoreType, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MmeasSetScore");
        }
    }
}
