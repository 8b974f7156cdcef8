// Stand-in for the Matrox Imaging Library: edge extraction (Medge).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static MIL_ID MedgeAlloc(MIL_ID systemId, MIL_INT edgeFinderType, MIL_INT controlFlag, ref MIL_ID contextEdgeId)
        {
            throw new NotImplementedException("MedgeAlloc");
        }

        public static MIL_ID MedgeAllocResult(MIL_ID systemId, MIL_INT controlFlag, MIL_INT nullEdgeResultIdPtr)
        {
            throw new NotImplementedException("MedgeAllocResult");
        }

        public static void MedgeCalculate(MIL_ID contextEdgeId, MIL_ID sourceImageId, MIL_ID sourceDeriv1ImageId, MIL_ID sourceDeriv2ImageId, MIL_ID sourceSupportImageId, MIL_ID resultEdgeId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MedgeCalculate");
        }

        public static void MedgeControl(MIL_ID contextOrResultEdgeId, MIL_INT controlType, double controlValue)
        {
            throw new NotImplementedException("MedgeControl");
        }

        public static void MedgeFree(MIL_ID contextOrResultEdgeId)
        {
            throw new NotImplementedException("MedgeFree");
        }

        public static void MedgeGetResult(MIL_ID resultEdgeId, MIL_INT edgeIndex, MIL_INT resultType, ref MIL_INT resultValue)
        {
            throw new NotImplementedException("MedgeGetResult");
        }

        public static MIL_INT MedgeInquire(MIL_ID contextOrResultEdgeId, MIL_INT inquireType, MIL_INT nullUserVarPtr)
        {
            throw new NotImplementedException("MedgeInquire");
        }

        public static MIL_INT MedgeInquire(MIL_ID contextOrResultEdgeId, MIL_INT inquireType, ref double userVar)
        {
            throw new NotImplementedException("MedgeInquire");
        }

        public static MIL_ID MedgeRestore(string fileName, MIL_ID systemId, MIL_INT controlFlag, ref MIL_ID contextEdgeId)
        {
            throw new NotImplementedException("MedgeRestore");
        }

        public static void MedgeSave(string fileName, MIL_ID contextEdgeId, MIL_INT controlFlag)
        {
            throw new NotImplementedException("MedgeSave");
        }
    }
}
