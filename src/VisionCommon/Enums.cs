/*
 * Declares the enums and constants shared across the vision code: find status, pattern, morphology
 * and filter types, foreground colour and draw colour, the numbered camera, FOV, unit and
 * subsystem ids, and return codes. Several enums give one value more than one name, so a switch or
 * dictionary keyed on one name also matches its aliases. The return-code types repeat the same
 * numbers: zero means success, -1000000 means invalid or failed, and -14000 means a missing file.
 * SubPath holds the folder and file names used for stored patterns.
 */
namespace VisionCommon
{
    /// <summary>
    /// Outcome of a find. The spellings of one outcome are aliases with one value; the first name
    /// of each value is the one results print.
    /// </summary>
    public enum eFoundStatus
    {
        Found = 1,
        Normal = Found,
        OK = Found,
        PatternFound = Found,
        NotFound = 2,
        NOT_FOUND = NotFound,
        PatternNotFound = NotFound,
        NG = NotFound,
        /// <summary>
        /// No name has the value 3.
        /// </summary>
        NotActivated = 4,
        FoundTmpp = 5,
    }

    public enum ePatternType
    {
        ImageModel = 1,
        ShapeModel = 2,
        /// <summary>
        /// Aliases share ShapeModel's value, so Program's TrainParamTypes entry for ShapeModel also
        /// covers Shape.
        /// </summary>
        Shape = ShapeModel,
        PatternMatching = 3,
        LineFinder = 4,
        Line = LineFinder,
        MultiLineFinder = 5,
        MultiLine = MultiLineFinder,
        Caliper = 6,
        Calliper = Caliper,
        EdgeFinder = 7,
        Blob = 8,
        BarCodeReader = 9,
        MCodeReader = BarCodeReader,
        Brightness = 10,
        LineIntersection = 11,
        LineIntersect = LineIntersection,
        LineWidth = 12,
        SimpleLinePositionFinder = 20,
        ScanLineLookaround = 21,
        RealFovFiducialModel = 22,
        icsToolPatternInline = 23,
        Ascal = 24,
        AscalLine = 25,
        AscalBlock = 26,
        AscalCircle = 27,
        OCV_V1 = 28,
        OCV_V2 = 29,
        OCV_V3 = 30,
        HalconCaliper = 31,
        MeasureCaliper = 32,
        HalconLabel = 33,
        HalconKSimMacWBlobV1 = 34,
        InfinityIC = 35,
        VPatternMatching = 40,
        VShapeModel = 41,
        VImageModel = 42,
    }

    /// <summary>
    /// MilMorphology dilates for every type other than Open, Close and Erode.
    /// </summary>
    public enum eMorphologyType
    {
        None = 0,
        NONE = None,
        Open = 1,
        Close = 2,
        Erode = 3,
        EROSION = Erode,
        Dilate = 4,
    }

    public enum eFilteringType
    {
        None = 0,
        Sharpen = 1,
        Blur = 2,
        Gaussian = 3,
        Median = 4,
        Open = 5,
        Close = 6,
    }

    public enum eForegroundColor
    {
        /// <summary>
        /// Both is 0, the value of an unset field.
        /// </summary>
        Both = 0,
        White = 1,
        Black = 2,
    }

    public enum eColor
    {
        Red = 0,
        Green = 1,
        Blue = 2,
        Black = 3,
    }

    /// <summary>
    /// The ids below number the pattern folders ((int)id) and name the device configs (ToString).
    /// </summary>
    public enum eCamId
    {
        /// <summary>
        /// Numbering starts at 1, so default(eCamId) is 0 and names no camera; the same holds for
        /// the FOV, unit and subsystem ids.
        /// </summary>
        Cam1 = 1, Cam2, Cam3, Cam4, Cam5, Cam6, Cam7, Cam8,
    }

    public enum eFovId
    {
        Fov1 = 1, Fov2, Fov3, Fov4, Fov5, Fov6, Fov7, Fov8,
        Fov9, Fov10, Fov11, Fov12, Fov13, Fov14, Fov15, Fov16,
    }

    public enum eUnitId
    {
        Unit1 = 1, Unit2, Unit3, Unit4,
    }

    public enum eSubSysId
    {
        SubSys1 = 1, SubSys2, SubSys3, SubSys4,
    }

    public enum eResult
    {
        OK = 0,
        /// <summary>
        /// Same value as eRESULT.RESULT_ERR_LOAD_FILE, so a cast between the two keeps its meaning.
        /// </summary>
        FILE_NOT_EXIST = -14000,
        INVALID_PARAMETERS = -1000000,
    }

    public enum eErrorCode
    {
        ERROR_NONE = 0,
        /// <summary>
        /// Equals eResult.INVALID_PARAMETERS and ErrorCode.E_FAIL.
        /// </summary>
        INVALID_PARAM = -1000000,
    }

    public static class Constants
    {
        public static class RetCode
        {
            public const int OK = 0;
        }
    }

    public static class ErrorCode
    {
        public const int S_OK = 0;
        public const int E_FAIL = -1000000;
    }

    public static class VisionErrorCause
    {
        public const int VisionErrorCause_Success = 0;
    }

    public static class SubPath
    {
        public const string Pattern = "Pattern";
        /// <summary>
        /// Program writes the same file name as a literal in Teach.
        /// </summary>
        public const string PatternInfoJson = "PatternInfo.json";
    }
}
