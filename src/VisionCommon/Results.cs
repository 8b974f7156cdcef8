/*
 * Holds the outcome of the vision finds. BaseResult carries a found item's image position, offset
 * and angle, and each tool's subclass adds its own measures (score, area, code, line, width,
 * brightness figures). PatternResult bundles a set of these with the find's status, time, pattern
 * index, search ROI and type. Millimetre values are derived on demand by multiplying pixel values
 * by the pixel size read through BaseResult.PixelSizeMm. Each ToString builds one line of text,
 * and subclasses append their own fields to the base line of position and angle.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace VisionCommon
{
    /// <summary>
    /// One found item. ImagePosition is in image pixels, Offset is the position relative to the
    /// image centre (or to the train origin).
    /// </summary>
    public abstract class BaseResult
    {
        /// <summary>
        /// These three start as fresh objects, but each subclass constructor overwrites them with
        /// whatever it is passed, null included, which is why ToString reads them with
        /// null-conditional access.
        /// </summary>
        public ImagePoint ImagePosition { get; set; } = new ImagePoint();
        public ImagePoint Offset { get; set; } = new ImagePoint();
        public Angle Angle { get; set; } = new Angle();

        /// <summary>
        /// Falls back to 1.0 when no vision setting is loaded, so mm values then equal pixel
        /// values. The setting is read on every access, so a changed pixel size applies to every
        /// later conversion.
        /// </summary>
        internal static double PixelSizeMm => VisionSettingManager.VisionSetting?.PixelSizeMm ?? 1.0;

        /// <summary>
        /// The position on the material in mm, as one text line.
        /// </summary>
        public string ConvertMaterialPosition()
        {
            // Uses ImagePosition, not Offset, and formats with the current culture. For example,
            // (1200, 800) px at 0.005 mm per pixel gives "Pos : (6.000, 4.000) mm".
            return $"Pos : ({ImagePosition.X * PixelSizeMm:0.000}, {ImagePosition.Y * PixelSizeMm:0.000}) mm";
        }

        public override string ToString()
        {
            // A null member prints as empty text, e.g. "X= Y= Angle=0.00" when ImagePosition is
            // null.
            return $"X={ImagePosition?.X:0.00} Y={ImagePosition?.Y:0.00} Angle={Angle?.Degree:0.00}";
        }
    }

    public class PatternResult
    {
        /// <summary>
        /// A PatternResult that no find has filled reports NotFound with an empty Results list.
        /// </summary>
        public eFoundStatus Status { get; set; } = eFoundStatus.NotFound;
        /// <summary>
        /// ToString counts this with LINQ Count(), which walks the sequence each time unless it is
        /// a collection.
        /// </summary>
        public IEnumerable<BaseResult> Results { get; set; } = new List<BaseResult>();
        public double TactTimeInMilliSec { get; set; }
        /// <summary>
        /// May stay null, in which case ToString prints "ID=_".
        /// </summary>
        public PatternIndex PatternIndex { get; set; }
        public ROI FindRoi { get; set; }
        public ePatternType PatternType { get; set; }
        public object MoreInfo { get; set; }

        public override string ToString()
        {
            // Gives text such as "NotFound <type name> ID=3_1 Count=0 TactTime=12.345 ms".
            return $"{NameOf(Status)} {NameOf(PatternType)} ID={PatternIndex?.PatternId}_{PatternIndex?.PatternSubId} Count={Results?.Count() ?? 0} TactTime={TactTimeInMilliSec:0.000} ms";
        }

        /// <summary>
        /// The first declared name of an enum value (aliases share values).
        /// </summary>
        private static string NameOf(Enum value)
        {
            // Takes the first public static field of the enum whose boxed value equals the
            // argument, using reflection on every call. A value that no field holds, such as an
            // undeclared combination, finds no field.
            FieldInfo field = value.GetType().GetFields(BindingFlags.Public | BindingFlags.Static).FirstOrDefault(f => f.GetValue(null).Equals(value));
            // The no-match case falls back to the enum's own ToString.
            return field?.Name ?? value.ToString();
        }
    }

    /// <summary>
    /// Where a fixture pattern was found: later patterns are shifted by Offset and turned by
    /// Rotation about Origin.
    /// </summary>
    public class FixtureResult
    {
        /// <summary>
        /// None of the three has a default, so each stays null until it is set.
        /// </summary>
        public ImagePoint Origin { get; set; }
        public ImagePoint Offset { get; set; }
        public Angle Rotation { get; set; }
    }

    public class BrightnessResult : BaseResult
    {
        public double Min { get; set; }
        public double Max { get; set; }
        public double Avg { get; set; }

        public BrightnessResult Clone()
        {
            // Copies the three points through their own Clone, cast with as, so a null member
            // stays null; the brightness figures are copied by value.
            return new BrightnessResult
            {
                ImagePosition = ImagePosition?.Clone() as ImagePoint,
                Offset = Offset?.Clone() as ImagePoint,
                Angle = Angle?.Clone() as Angle,
                Min = Min,
                Max = Max,
                Avg = Avg
            };
        }

        public override string ToString()
        {
            return $"{base.ToString()} Min={Min:0.00} Max={Max:0.00} Avg={Avg:0.00}";
        }
    }

    public class EdgeFinderResult : BaseResult
    {
        /// <summary>
        /// Offset keeps the fresh default point from BaseResult.
        /// </summary>
        public EdgeFinderResult(ImagePoint imagePosition, Angle angle)
        {
            ImagePosition = imagePosition;
            Angle = angle;
        }
    }

    public class CodeResult : BaseResult
    {
        public CodeResult(ImagePoint imagePosition, ImagePoint offset, Angle angle, string code)
        {
            ImagePosition = imagePosition;
            Offset = offset;
            Angle = angle;
            Code = code;
        }

        public string Code { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()} Code={Code}";
        }
    }

    public class BlobResult : BaseResult
    {
        /// <summary>
        /// Angle keeps the fresh default from BaseResult, so ToString prints the default angle.
        /// </summary>
        public BlobResult(ImagePoint imagePosition, ImagePoint offset, double area)
        {
            ImagePosition = imagePosition;
            Offset = offset;
            Area = area;
        }

        public double Area { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()} Area={Area:0.0}";
        }
    }

    public class PatternMatchingResult : BaseResult
    {
        /// <summary>
        /// Score is printed with one decimal, e.g. "Score=87.3".
        /// </summary>
        public PatternMatchingResult(ImagePoint imagePosition, ImagePoint offset, Angle angle, double score)
        {
            ImagePosition = imagePosition;
            Offset = offset;
            Angle = angle;
            Score = score;
        }

        public double Score { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()} Score={Score:0.0}";
        }
    }

    public class ModelFinderResult : BaseResult
    {
        /// <summary>
        /// Has the same shape as PatternMatchingResult but is a separate type, and
        /// ShapeModelFinderResult derives from it.
        /// </summary>
        public ModelFinderResult(ImagePoint imagePosition, ImagePoint offset, Angle angle, double score)
        {
            ImagePosition = imagePosition;
            Offset = offset;
            Angle = angle;
            Score = score;
        }

        public double Score { get; set; }

        public override string ToString()
        {
            return $"{base.ToString()} Score={Score:0.0}";
        }
    }

    public class ShapeModelFinderResult : ModelFinderResult
    {
        public ShapeModelFinderResult(ImagePoint imagePosition, ImagePoint offset, Angle angle, double score,
            double width, double height, double radius, double innerRadius, double outerRadius)
            : base(imagePosition, offset, angle, score)
        {
            Width = width;
            Height = height;
            Radius = radius;
            InnerRadius = innerRadius;
            OuterRadius = outerRadius;
        }

        public double Width { get; set; }
        public double Height { get; set; }
        public double Radius { get; set; }
        public double InnerRadius { get; set; }
        public double OuterRadius { get; set; }

        /// <summary>
        /// Appends to ModelFinderResult's line, so the text carries the score and then the five
        /// sizes, e.g. "... Score=91.0 W=40.00 H=20.00 R=0.00 Ri=0.00 Ro=0.00".
        /// </summary>
        public override string ToString()
        {
            return $"{base.ToString()} W={Width:0.00} H={Height:0.00} R={Radius:0.00} Ri={InnerRadius:0.00} Ro={OuterRadius:0.00}";
        }
    }

    public class LineFinderResult : BaseResult
    {
        /// <summary>
        /// contextId is the boxed MIL_ID of the measurement context that found the line.
        /// </summary>
        public LineFinderResult(ImagePoint imagePosition, Angle angle, LineEquation lineEquation, ROI findRoi,
            double contrast, double strength, object contextId)
        {
            ImagePosition = imagePosition;
            Angle = angle;
            LineEquation = lineEquation;
            FindRoi = findRoi;
            Contrast = contrast;
            Strength = strength;
            ContextId = contextId;
        }

        public LineEquation LineEquation { get; set; }
        public ROI FindRoi { get; set; }
        public double Contrast { get; set; }
        public double Strength { get; set; }
        public object ContextId { get; set; }
        /// <summary>
        /// Stays NotFound until AddFoundStatus sets it. It is separate from the owning
        /// PatternResult's Status.
        /// </summary>
        public eFoundStatus Status { get; set; } = eFoundStatus.NotFound;

        /// <summary>
        /// Overwrites the value; a second call replaces the first rather than combining with it.
        /// </summary>
        public void AddFoundStatus(eFoundStatus status)
        {
            Status = status;
        }

        public override string ToString()
        {
            // The line is printed through LineEquation's own ToString; a null line prints as
            // "Line=()".
            return $"{base.ToString()} Contrast={Contrast:0.00} Strength={Strength:0.00} Line=({LineEquation})";
        }
    }

    /// <summary>
    /// A width between two edges or two lines; WidthMm uses the pixel size of the vision setting.
    /// </summary>
    public class CaliperResult : BaseResult
    {
        /// <summary>
        /// Offset and Angle keep their BaseResult defaults. ImagePositionSecond_VI is stored but
        /// not shown by ToString.
        /// </summary>
        public CaliperResult(ImagePoint imagePosition, ImagePoint imagePositionSecond, ImagePoint imagePositionSecondVI,
            LineEquation lineEquationFirst, LineEquation lineEquationSecond,
            PatternResult patternResultFirst, PatternResult patternResultSecond, double widthPx)
        {
            ImagePosition = imagePosition;
            ImagePositionSecond = imagePositionSecond;
            ImagePositionSecond_VI = imagePositionSecondVI;
            LineEquationFirst = lineEquationFirst;
            LineEquationSecond = lineEquationSecond;
            PatternResultFirst = patternResultFirst;
            PatternResultSecond = patternResultSecond;
            WidthPx = widthPx;
        }

        public ImagePoint ImagePositionSecond { get; set; }
        public ImagePoint ImagePositionSecond_VI { get; set; }
        public LineEquation LineEquationFirst { get; set; }
        public LineEquation LineEquationSecond { get; set; }
        public PatternResult PatternResultFirst { get; set; }
        public PatternResult PatternResultSecond { get; set; }
        public double WidthPx { get; set; }
        /// <summary>
        /// Computed on each read from the current pixel size: 250 px at 0.004 mm per pixel gives
        /// 1.000 mm.
        /// </summary>
        public double WidthMm => WidthPx * PixelSizeMm;

        public override string ToString()
        {
            // For example: "X=10.00 Y=20.00 Angle=0.00 X2=260.00 Y2=20.00 Width=250.00 px (1.000
            // mm)".
            return $"{base.ToString()} X2={ImagePositionSecond?.X:0.00} Y2={ImagePositionSecond?.Y:0.00} Width={WidthPx:0.00} px ({WidthMm:0.000} mm)";
        }
    }

    public class LineIntersectionResult : BaseResult
    {
        /// <summary>
        /// Angle keeps its BaseResult default, and ToString is the base one, so the two line
        /// results are not printed.
        /// </summary>
        public LineIntersectionResult(ImagePoint imagePosition, ImagePoint offset, PatternResult line1PatternResult, PatternResult line2PatternResult)
        {
            ImagePosition = imagePosition;
            Offset = offset;
            Line1PatternResult = line1PatternResult;
            Line2PatternResult = line2PatternResult;
        }

        public PatternResult Line1PatternResult { get; set; }
        public PatternResult Line2PatternResult { get; set; }
    }
}
