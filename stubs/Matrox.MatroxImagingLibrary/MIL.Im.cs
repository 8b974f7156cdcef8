// Stand-in for the Matrox Imaging Library: image processing (Mim).
using System;

namespace Matrox.MatroxImagingLibrary
{
    public static partial class MIL
    {
        public static void MimArith(MIL_ID src1ImageBufId, MIL_ID src2ImageBufId, MIL_ID destImageBufId, MIL_INT operation)
        {
            throw new NotImplementedException("MimArith");
        }

        public static void MimBinarize(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT condition, double condLow, double condHigh)
        {
            throw new NotImplementedException("MimBinarize");
        }

        public static void MimClose(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            throw new NotImplementedException("MimClose");
        }

        public static void MimConvolve(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_ID kernelId)
        {
            throw new NotImplementedException("MimConvolve");
        }

        public static void MimDilate(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            throw new NotImplementedException("MimDilate");
        }

        public static void MimErode(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            throw new NotImplementedException("MimErode");
        }

        public static void MimOpen(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_INT nbIteration, MIL_INT procMode)
        {
            throw new NotImplementedException("MimOpen");
        }

        public static void MimRank(MIL_ID srcImageBufId, MIL_ID destImageBufId, MIL_ID structElementBufId, MIL_INT rank, MIL_INT procMode)
        {
            throw new NotImplementedException("MimRank");
        }
    }
}
