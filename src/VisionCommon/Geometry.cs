using System;
using Aurora.Api.DataType;
using Newtonsoft.Json;

namespace VisionCommon
{
    public class DoublePoint : ICloneable
    {
        public DoublePoint() { }

        public DoublePoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }

        public virtual object Clone()
        {
            return new DoublePoint(X, Y);
        }

        // The result has the runtime type of the left operand, so ImagePoints stay ImagePoints.
        public static DoublePoint operator +(DoublePoint a, DoublePoint b)
        {
            return a.With(a.X + b.X, a.Y + b.Y);
        }

        public static DoublePoint operator -(DoublePoint a, DoublePoint b)
        {
            return a.With(a.X - b.X, a.Y - b.Y);
        }

        internal DoublePoint With(double x, double y)
        {
            var point = (DoublePoint)Clone();
            point.X = x;
            point.Y = y;
            return point;
        }
    }

    /// <summary>
    /// A point in image pixels (x to the right, y down).
    /// </summary>
    public class ImagePoint : DoublePoint
    {
        public ImagePoint() { }

        public ImagePoint(double x, double y) : base(x, y) { }

        public override object Clone()
        {
            return new ImagePoint(X, Y);
        }
    }

    /// <summary>
    /// Degrees, counter-clockwise positive as seen on the image (whose y axis points down).
    /// </summary>
    public class Angle : ICloneable
    {
        public double Degree { get; set; }

        public static Angle CreateWithDegree(double degree)
        {
            return new Angle { Degree = degree };
        }

        /// <summary>
        /// Maps the angle to (-180, 180].
        /// </summary>
        public static Angle NormalizeAngle(Angle angle)
        {
            double degree = angle.Degree % 360.0;
            if (degree > 180.0)
            {
                degree -= 360.0;
            }
            else if (degree <= -180.0)
            {
                degree += 360.0;
            }
            return CreateWithDegree(degree);
        }

        public static Angle operator -(Angle angle)
        {
            return CreateWithDegree(-angle.Degree);
        }

        public object Clone()
        {
            return CreateWithDegree(Degree);
        }
    }

    /// <summary>
    /// A rectangle given by its centre, size and rotation. Left/Top are the corner of the
    /// unrotated box; crops and the image checks use that axis-aligned box.
    /// </summary>
    public class ROI : ICloneable
    {
        public ROI() { }

        public ROI(ImagePoint center, double width, double height) : this(center.X, center.Y, width, height, new Angle()) { }

        public ROI(ImagePoint center, double width, double height, Angle angle) : this(center.X, center.Y, width, height, angle) { }

        public ROI(double centerX, double centerY, double width, double height, Angle angle)
        {
            CenterX = centerX;
            CenterY = centerY;
            Width = width;
            Height = height;
            Angle = angle?.Clone() as Angle ?? new Angle();
        }

        public double CenterX { get; set; }
        public double CenterY { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public Angle Angle { get; set; } = new Angle();

        [JsonIgnore]
        public ImagePoint Center => new ImagePoint(CenterX, CenterY);

        [JsonIgnore]
        public double Left => CenterX - Width / 2.0;
        [JsonIgnore]
        public double Top => CenterY - Height / 2.0;
        [JsonIgnore]
        public ImagePoint LeftTop => new ImagePoint(Left, Top);
        [JsonIgnore]
        public double PositionX => Left;
        [JsonIgnore]
        public double PositionY => Top;
        [JsonIgnore]
        public double SizeX => Width;
        [JsonIgnore]
        public double SizeY => Height;

        public object Clone()
        {
            return new ROI(CenterX, CenterY, Width, Height, Angle);
        }

        public static bool IsNullOrEmpty(ROI roi)
        {
            return roi == null || roi.Width <= 0 || roi.Height <= 0;
        }

        public static bool IsOutsideImage(ROI roi, ImageSize imageSize)
        {
            return roi.Left < 0 || roi.Top < 0 || roi.Left + roi.Width > imageSize.Width || roi.Top + roi.Height > imageSize.Height;
        }

        /// <summary>
        /// The part of the box that lies in the image; its Left/Top is the crop origin.
        /// </summary>
        public static ROI FitRoiToImage(ROI roi, ImageSize imageSize)
        {
            double left = Math.Max(0, roi.Left);
            double top = Math.Max(0, roi.Top);
            double width = Math.Max(0, Math.Min(imageSize.Width, roi.Left + roi.Width) - left);
            double height = Math.Max(0, Math.Min(imageSize.Height, roi.Top + roi.Height) - top);
            return new ROI(left + width / 2.0, top + height / 2.0, width, height, roi.Angle);
        }

        public override string ToString()
        {
            return $"(C=({CenterX:0.00}, {CenterY:0.00}) {Width:0.00}x{Height:0.00} A={Angle?.Degree:0.00})";
        }
    }

    /// <summary>
    /// A marker drawn at a point, rotated by Angle, Size pixels across.
    /// </summary>
    public class Cross : ICloneable
    {
        private const int DefaultSize = 20;

        [JsonConstructor]
        public Cross(ImagePoint origin) : this(origin, new Angle(), DefaultSize) { }

        public Cross(ImagePoint origin, int size) : this(origin, new Angle(), size) { }

        public Cross(ImagePoint origin, Angle angle) : this(origin, angle, DefaultSize) { }

        public Cross(ImagePoint origin, Angle angle, int size)
        {
            Origin = origin;
            Angle = angle;
            Size = size;
        }

        public ImagePoint Origin { get; set; }
        public Angle Angle { get; set; }
        public int Size { get; set; }

        public object Clone()
        {
            return new Cross(Origin?.Clone() as ImagePoint, Angle?.Clone() as Angle, Size);
        }
    }

    /// <summary>
    /// The line A*x + B*y + C = 0.
    /// </summary>
    public class LineEquation
    {
        public LineEquation(double a, double b, double c)
        {
            A = a;
            B = b;
            C = c;
        }

        public double A { get; set; }
        public double B { get; set; }
        public double C { get; set; }

        public double GetX(double y)
        {
            return -(B * y + C) / A;
        }

        public double GetY(double x)
        {
            return -(A * x + C) / B;
        }

        public override string ToString()
        {
            return $"{A:0.000}x + {B:0.000}y + {C:0.000} = 0";
        }
    }

    public class Line<T> where T : DoublePoint
    {
        public Line(T start, T end)
        {
            Start = start;
            End = end;
        }

        public T Start { get; set; }
        public T End { get; set; }

        public double Length
        {
            get
            {
                double dx = End.X - Start.X;
                double dy = End.Y - Start.Y;
                double length = Math.Sqrt(dx * dx + dy * dy);
                // Ends at infinity (a line clipped along its own direction) give an endless segment.
                return double.IsNaN(length) ? double.PositiveInfinity : length;
            }
        }
    }

    public static class MathUtil
    {
        public static double ConvertUnitSecToMilli(this double seconds)
        {
            return seconds * 1000.0;
        }

        /// <summary>
        /// Rotates point about center by angle with the plain formula, so with y pointing down a
        /// positive angle turns clockwise on the image, against MIL's angles; the result keeps the
        /// runtime type of point.
        /// </summary>
        public static DoublePoint Rotate(DoublePoint point, Angle angle, DoublePoint center)
        {
            double radian = angle.Degree * Math.PI / 180.0;
            double cos = Math.Cos(radian);
            double sin = Math.Sin(radian);
            double dx = point.X - center.X;
            double dy = point.Y - center.Y;
            return point.With(center.X + dx * cos - dy * sin, center.Y + dx * sin + dy * cos);
        }
    }

    public static class NativePattern
    {
        /// <summary>
        /// Null when the lines are parallel.
        /// </summary>
        public static T GetIntersectionPoint<T>(LineEquation line1, LineEquation line2) where T : DoublePoint, new()
        {
            double det = line1.A * line2.B - line2.A * line1.B;
            if (Math.Abs(det) < 1e-12)
            {
                return null;
            }
            return new T
            {
                X = (line1.B * line2.C - line2.B * line1.C) / det,
                Y = (line2.A * line1.C - line1.A * line2.C) / det
            };
        }

        /// <summary>
        /// The foot of the perpendicular from point (which lies on line1) onto line2.
        /// </summary>
        public static ImagePoint GetVerticalIntersectionPoint(ImagePoint point, LineEquation line1, LineEquation line2)
        {
            double d = (line2.A * point.X + line2.B * point.Y + line2.C) / (line2.A * line2.A + line2.B * line2.B);
            return new ImagePoint(point.X - line2.A * d, point.Y - line2.B * d);
        }

        public static double GetDistancePointToLine(ImagePoint point, LineEquation line)
        {
            return Math.Abs(line.A * point.X + line.B * point.Y + line.C) / Math.Sqrt(line.A * line.A + line.B * line.B);
        }
    }

    public static class CoordUnitValueConverter
    {
        /// <summary>
        /// The display unit is mm, so the value is returned as it is.
        /// </summary>
        public static double GetCoordUnitValue(double valueMm)
        {
            return valueMm;
        }
    }
}
