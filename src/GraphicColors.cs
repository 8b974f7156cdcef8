/*
 * Holds the MIL colour values used to draw pattern graphics and picks one from a found status and
 * whether the pattern is a fixture pattern. Each Get method returns a fixture or normal colour for
 * Normal status, and one fixed colour for any other status, ignoring the fixture flag. The fields
 * are public, static and writable, so any code can reassign them and change the colours returned
 * by later calls.
 */
using Matrox.MatroxImagingLibrary;
using VisionCommon;


namespace MilPattern
{
    public static class GraphicColors
    {
        /// <summary>
        /// Any status other than Normal yields PatternForceOK, whatever the fixture flag.
        /// </summary>
        public static MIL_INT GetFindResultColor(eFoundStatus foundStatus, bool isFixturePattern)
        {
            if (foundStatus == eFoundStatus.Normal)
            {
                return isFixturePattern ? FixturePatternFoundOK : PatternFoundOK;
            }
            else
            {
                return PatternForceOK;
            }
        }

        public static MIL_INT GetTrainRoiColor(eFoundStatus foundStatus, bool isFixturePattern)
        {
            if (foundStatus == eFoundStatus.Normal)
            {
                return isFixturePattern ? FixturePatternTrainROI : PatternTrainROI;
            }
            else
            {
                return NG_TrainROI;
            }
        }

        /// <summary>
        /// DrawFindROI uses this for the outline of each search region.
        /// </summary>
        public static MIL_INT GetFindRoiColor(eFoundStatus foundStatus, bool isFixturePattern)
        {
            if (foundStatus == eFoundStatus.Normal)
            {
                return isFixturePattern ? FixturePatternFindROI : PatternFindROI;
            }
            else
            {
                return NG_FindROI;
            }
        }

        //Pattern 
        public static MIL_INT SkyBlue = MIL.M_RGB888(135, 206, 235);
        public static MIL_INT Yellow = MIL.M_RGB888(255, 255, 0);
        public static MIL_INT Orange = MIL.M_RGB888(255, 165, 0);
        public static MIL_INT DarkRed = MIL.M_RGB888(139, 0, 0);

        public static MIL_INT PatternFoundOK = 0x4000FF00;
        public static MIL_INT PatternFoundButNG = 0x400000FF;
        /// <summary>
        /// Static initialisers run in textual order, so Orange is already set when this copies it.
        /// Reassigning Orange later does not change PatternForceOK.
        /// </summary>
        public static MIL_INT PatternForceOK = Orange;
        public static MIL_INT PatternTrainROI = 0x40FF0000;
        public static MIL_INT PatternFindROI = 0x40FFFF00;
        public static MIL_INT PatternAdditionInfo = 0x40008080;

        //FixturePattern
        public static MIL_INT FixturePatternFoundOK = 0x40008000;
        public static MIL_INT FixturePatternTrainROI = 0x40800000;
        public static MIL_INT FixturePatternFindROI = 0x40808000;

        public static MIL_INT OK = 0x4000FF00;
        public static MIL_INT NG = 0x400000FF;
        public static MIL_INT NG_TrainROI = 0x40000080;
        public static MIL_INT NG_FindROI = 0x400000FF;



    }


}
