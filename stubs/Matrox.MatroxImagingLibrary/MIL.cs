// Stand-in for the Matrox Imaging Library: constants and macros.
using System;

namespace Matrox.MatroxImagingLibrary
{
    // Value rules (shared by every module file):
    // - A control/inquire/result type is a base code (bits 0..28) plus flag bits; read it as
    //   BaseCode(code) and HasFlag(code, flag). Flags: M_TYPE_MIL_INT 2^32, M_TYPE_DOUBLE 2^33,
    //   M_RESULT_VALUE_ARRAY 2^34, M_BINARY 2^35, M_EDGE_FIRST 2^36, M_EDGE_SECOND 2^37,
    //   BlobIndexFlag 2^38, CountFlag 2^39 ("number of entries of"), M_SYNCHRONOUS 2^40,
    //   M_PAIR_LEFT_EDGE 2^41; the measurement codes also carry 2^29 (OriginFlag, "origin
    //   positions") and 2^30 ("positions"): 2^29+220, 2^30+220, 2^39+218, 2^39+1009.
    // - The raw numbers the library passes are the values of the named constants: timer
    //   reset/read 131073/196609, M_NEAREST_NEIGHBOR 64, M_CENTER_AND_DIMENSION 2 (+0x80 = filled),
    //   M_DRAW_DONT_CARE 8, M_IMAGE + M_PROC 60, M_OWNER_SYSTEM 10562, M_USE + M_DEFAULT 0x8000001,
    //   M_POSITION 1026 (a position's X and Y; M_POSITION_X gives X alone).
    //   Raw codes with no name (Mmeas box 46080/41984/62464/152576, 218, 220, 1009, 0x10800000,
    //   Mpat inquiries 2,3,6,7,15,16, Mmod 127..130, 64, 234, 235, 317, 65536, Mim 16, 32, 23, 81, 82,
    //   kernels 0x900000.., 0x90001E, MimRank 65536, Mblob 128, 209, 4096, Mcode 67108864, 2, 2048, 21,
    //   4096) are read as these raw numbers by the module that receives them.
    // - Every other named constant has its own value in 5001..5119, so no two collide; none is
    //   below 5000 or equal to a raw code above. Enums cast to MIL values use these numbers.
    // - Colours: 0x40000000 marks a packed colour r | g << 8 | b << 16 (M_RGB888, M_COLOR_*,
    //   GraphicColors); a value 0..255 without it is a grey level. ColorToGrey gives the grey of either.
    public static partial class MIL
    {
        public const int M_NULL = 0;
        public const int M_DEFAULT = 0x8000000;
        public const int M_USE = 1;
        public const int M_CENTER_AND_DIMENSION = 2;
        public const int M_DRAW_DONT_CARE = 8;
        public const int M_PROC = 20;
        public const int M_IMAGE = 40;
        public const int M_NEAREST_NEIGHBOR = 64;
        public const int M_OWNER_SYSTEM = 10562;
        public const int M_POSITION = 1026;
        public const int M_TIMER_RESET = 131073;
        public const int M_TIMER_READ = 196609;
        public const int M_COLOR_GREEN = 0x4000FF00;
        public const int M_COLOR_WHITE = 0x40FFFFFF;

        public const long M_TYPE_MIL_INT = 1L << 32;
        public const long M_TYPE_DOUBLE = 1L << 33;
        public const long M_RESULT_VALUE_ARRAY = 1L << 34;
        public const long M_BINARY = 1L << 35;
        public const long M_EDGE_FIRST = 1L << 36;
        public const long M_EDGE_SECOND = 1L << 37;
        public const long M_SYNCHRONOUS = 1L << 40;
        public const long M_PAIR_LEFT_EDGE = 1L << 41;

        internal const long OriginFlag = 1L << 29;
        internal const long BlobIndexFlag = 1L << 38;
        internal const long CountFlag = 1L << 39;
        internal const int FilledFlag = 0x80;
        internal const int ColorFlag = 0x40000000;

        public const int M_ACCEPTANCE = 5001;
        public const int M_ACCURACY = 5002;
        public const int M_ALL = 5003;
        public const int M_ANGLE = 5004;
        public const int M_ANGLE_DELTA_NEG = 5005;
        public const int M_ANGLE_DELTA_POS = 5006;
        public const int M_ANY = 5007;
        public const int M_AREA = 5008;
        public const int M_BOX = 5009;
        public const int M_CALIPER = 5010;
        public const int M_CENTER_OF_GRAVITY = 5011;
        public const int M_CENTER_OF_GRAVITY_X = 5012;
        public const int M_CENTER_OF_GRAVITY_Y = 5013;
        public const int M_CERTAINTY = 5014;
        public const int M_CIRCLE_RADIUS = 5015;
        public const int M_CONTEXT = 5016;
        public const int M_CONTOUR = 5017;
        public const int M_CONTRAST = 5018;
        public const int M_DATA_FORMAT = 5019;
        public const int M_DEFAULT_SETUP = 5020;
        public const int M_DELETE = 5021;
        public const int M_DETAIL_LEVEL = 5022;
        public const int M_DISABLE = 5023;
        public const int M_DONT_CARE = 5024;
        public const int M_DRAW_EDGES = 5025;
        public const int M_DRAW_IMAGE = 5026;
        public const int M_EDGE_FIRST_X = 5027;
        public const int M_EDGE_SECOND_X = 5028;
        public const int M_ENABLE = 5029;
        public const int M_EQUAL = 5030;
        public const int M_EXCLUDE_ONLY = 5031;
        public const int M_FOREGROUND_COLOR = 5032;
        public const int M_FOREGROUND_VALUE = 5033;
        public const int M_GENERAL = 5034;
        public const int M_GEOMETRIC = 5035;
        public const int M_GLOBAL_THRESHOLD = 5036;
        public const int M_GRAYSCALE = 5037;
        public const int M_HEIGHT = 5038;
        public const int M_IDENTIFIER_TYPE = 5039;
        public const int M_INPUT_IMAGE = 5040;
        public const int M_LINE = 5041;
        public const int M_LINE_A = 5042;
        public const int M_LINE_B = 5043;
        public const int M_LINE_C = 5044;
        public const int M_MEASUREMENT_MODE = 5045;
        public const int M_MIN_EDGE_VALUE = 5046;
        public const int M_MODEL_PRESENT = 5047;
        public const int M_MODEL_SIZE_X = 5048;
        public const int M_MODEL_SIZE_Y = 5049;
        public const int M_NORMALIZED = 5050;
        public const int M_NUMBER = 5051;
        public const int M_NUMBER_MODELS = 5052;
        public const int M_NUMBER_OF_BAND = 5053;
        public const int M_OBJECT_SIZE_X = 5054;
        public const int M_ORIENTED_LINE = 5055;
        public const int M_ORIGIN_POS_X = 5056;
        public const int M_ORIGIN_POS_X_ABS = 5057;
        public const int M_ORIGIN_POS_Y = 5058;
        public const int M_ORIGIN_POS_Y_ABS = 5059;
        public const int M_OUT_RANGE = 5060;
        public const int M_OVERLAY_ID = 5061;
        public const int M_PIXEL_COORDINATE_SYSTEM = 5062;
        public const int M_POLARITY = 5063;
        public const int M_POSITION_X = 5064;
        public const int M_POSITION_Y = 5065;
        public const int M_PREPROCESSED = 5066;
        public const int M_RADIUS_1 = 5067;
        public const int M_RADIUS_2 = 5068;
        public const int M_REFERENCE_X = 5069;
        public const int M_REFERENCE_Y = 5070;
        public const int M_RESULT_OUTPUT_UNITS = 5071;
        public const int M_RESULT_VALID = 5072;
        public const int M_RESULT_VALID_MODE = 5073;
        public const int M_SCALE_MAX_FACTOR = 5074;
        public const int M_SCALE_MIN_FACTOR = 5075;
        public const int M_SCORE = 5076;
        public const int M_SEARCH_ANGLE_ACCURACY = 5077;
        public const int M_SEARCH_ANGLE_DELTA_NEG = 5078;
        public const int M_SEARCH_ANGLE_DELTA_POS = 5079;
        public const int M_SEARCH_ANGLE_MODE = 5080;
        public const int M_SEARCH_ANGLE_TOLERANCE = 5081;
        public const int M_SEARCH_OFFSET_X = 5082;
        public const int M_SEARCH_OFFSET_Y = 5083;
        public const int M_SEARCH_SIZE_X = 5084;
        public const int M_SEARCH_SIZE_Y = 5085;
        public const int M_SEGMENTATION_MODE = 5086;
        public const int M_SELECT_BOX_SIZE_X = 5087;
        public const int M_SELECT_BOX_SIZE_Y = 5088;
        public const int M_SELECT_BOX_X = 5089;
        public const int M_SELECT_BOX_Y = 5090;
        public const int M_SET = 5091;
        public const int M_SIZE_X = 5092;
        public const int M_SIZE_Y = 5093;
        public const int M_SIZE_BAND = 5094;
        public const int M_SMOOTHNESS = 5095;
        public const int M_SPEED = 5096;
        public const int M_STATUS = 5097;
        public const int M_STRENGTH = 5098;
        public const int M_STRING = 5099;
        public const int M_SUB_REGIONS_NB = 5100;
        public const int M_THRESHOLD_HIGH_VALUE = 5101;
        public const int M_THRESHOLD_LOW_VALUE = 5102;
        public const int M_THRESHOLD_MODE = 5103;
        public const int M_TIMER_READ_AUTO = 5104;
        public const int M_TIMER_RESET_AUTO = 5105;
        public const int M_TOLERANCE_ANGLE = 5106;
        public const int M_TYPE = 5107;
        public const int M_UNSIGNED = 5108;
        public const int M_VERY_LOW = 5109;
        public const int M_LOW = 5110;
        public const int M_MEDIUM = 5111;
        public const int M_HIGH = 5112;
        public const int M_VERY_HIGH = 5113;
        public const int M_WIDTH = 5114;
        public const int M_X_THICKNESS = 5115;
        public const int M_Y_THICKNESS = 5116;
        public const int M_RGB_TO_L = 5117;
        public const int M_LICENSE_MODULES = 5118;
        public const int M_STRING_SIZE = 5119;

        public static MIL_INT M_RGB888(int red, int green, int blue) => ColorFlag | (red & 0xFF) | (green & 0xFF) << 8 | (blue & 0xFF) << 16;

        public static MIL_INT M_RGB888_R(long color) => color & 0xFF;

        public static MIL_INT M_RGB888_G(long color) => (color >> 8) & 0xFF;

        public static MIL_INT M_RGB888_B(long color) => (color >> 16) & 0xFF;

        public static MIL_INT M_BLOB_INDEX(int index) => BlobIndexFlag | (uint)index;

        internal static long BaseCode(long code) => code & ((1L << 29) - 1);

        internal static bool HasFlag(long code, long flag) => (code & flag) != 0;

        // A grey level (0..255) stays as is; a packed colour gives its luminance.
        internal static byte ColorToGrey(long color)
        {
            if ((color & ~0xFFL) == 0)
            {
                return (byte)color;
            }
            return (byte)Math.Round(0.299 * M_RGB888_R(color) + 0.587 * M_RGB888_G(color) + 0.114 * M_RGB888_B(color));
        }

        // The value of one band (0 = R or grey, 1 = G, 2 = B) that a colour or grey level paints.
        internal static byte ColorBand(long color, int band)
        {
            if ((color & ~0xFFL) == 0)
            {
                return (byte)color;
            }
            return (byte)((color >> (8 * band)) & 0xFF);
        }
    }
}
