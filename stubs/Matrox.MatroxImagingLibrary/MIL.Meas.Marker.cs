// Stand-in for the Matrox Imaging Library: a measurement marker, its settings and what its last find measured.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    // The box is centred on BoxCenter, BoxSize wide (along its u axis) and high (v axis), turned by BoxAngle. Each of
    // the sub-regions (slices across v) gives a grey profile along u; an edge is a peak of its derivative, Positive
    // where the grey rises along u. A line marker takes the best edge of each slice and fits a line through them; a
    // caliper takes the best pair of each slice and fits a line through the first edges and one through the second.
    internal sealed class MilMarker
    {
        // Raw codes the library passes (see MIL.cs) and the ePolarity numbers.
        internal const long BoxCenter = 46080, BoxSize = 41984, BoxAngle = 62464, SubPositionCount = 218, SubResults = 220;
        private const long NumberOfPositions = MIL.CountFlag + 1009, PairScore = 0x10800000;
        private const int Positive = 2, Negative = -2, Opposite = 3;

        private double _cx, _cy, _ux, _uy;

        public MilMarker(MIL_ID ownerSystem, long type)
        {
            OwnerSystem = ownerSystem;
            Type = type;
            foreach (long code in new[] { BoxCenter, BoxSize, BoxAngle })
            {
                Controls[code] = new double[] { 0, 0 };
            }
            Controls[MIL.M_POLARITY] = new double[] { MIL.M_ANY, MIL.M_ANY };
            Controls[MIL.M_SUB_REGIONS_NB] = new double[] { 8, 0 };
            Controls[MIL.M_MIN_EDGE_VALUE] = new double[] { 2, 0 };
            Controls[MIL.M_TOLERANCE_ANGLE] = new double[] { 5, 0 };
        }

        public MIL_ID OwnerSystem { get; }
        public long Type { get; }
        public MIL_ID InputImage { get; private set; }
        public Dictionary<long, double[]> Controls { get; } = new Dictionary<long, double[]>();
        public Dictionary<long, double[]> Scores { get; } = new Dictionary<long, double[]>();

        // Results by code without its type flags. Sub-results, at most Controls[218] of them: a line marker's edge in
        // each slice (origins) and where the fitted line crosses that slice; a caliper's first and second edges.
        public Dictionary<long, double[]> Results { get; } = new Dictionary<long, double[]>();
        public List<double[]> SubOrigins { get; } = new List<double[]>();
        public List<double[]> SubPositions { get; } = new List<double[]>();

        public void Find(MIL_ID imageId)
        {
            MilBuffer image = MilObjects.Get<MilBuffer>(imageId);
            InputImage = imageId;
            Results.Clear();
            SubOrigins.Clear();
            SubPositions.Clear();
            double angle = Controls[BoxAngle][0] * Math.PI / 180.0;
            _cx = Controls[BoxCenter][0];
            _cy = Controls[BoxCenter][1];
            _ux = Math.Cos(angle);
            _uy = -Math.Sin(angle);
            double width = Controls[BoxSize][0], height = Controls[BoxSize][1];
            int slices = Math.Max(1, (int)Controls[MIL.M_SUB_REGIONS_NB][0]);
            int samples = (int)width + 1, rows = Math.Max(1, (int)(height / slices));

            // (v, u, contrast, strength) of the chosen edges: first = the line's or the pair's first.
            var first = new List<double[]>();
            var second = new List<double[]>();
            for (int k = 0; k < slices; k++)
            {
                double v = -height / 2 + (k + 0.5) * height / slices;
                var profile = new double[samples];
                for (int i = 0; i < samples; i++)
                {
                    for (int j = 0; j < rows; j++)
                    {
                        double[] p = Point(i - (samples - 1) / 2.0, v + j - (rows - 1) / 2.0);
                        profile[i] += Sample(image, p[0], p[1]) / rows;
                    }
                }
                List<double[]> edges = Edges(profile, (samples - 1) / 2.0);
                double[] pair = Type == MIL.M_LINE ? BestEdge(edges) : BestPair(edges);
                if (pair != null)
                {
                    first.Add(new[] { v, pair[0], pair[1], pair[2] });
                    second.Add(new[] { v, pair[3] });
                }
            }

            int count = first.Count > 0 ? 1 : 0;
            Results[MIL.M_RESULT_VALID] = new double[] { count, 0 };
            Results[NumberOfPositions] = new double[] { count, 0 };
            if (count == 0)
            {
                return;
            }
            double[] line1 = Fit(first);
            int keep = (int)Controls[SubPositionCount][0];
            SubOrigins.AddRange(first.Take(keep).Select(e => Point(e[1], e[0])));
            if (Type == MIL.M_LINE)
            {
                SubPositions.AddRange(first.Take(keep).Select(e => Point(line1[0] + line1[1] * e[0], e[0])));
                StoreLine(line1, 0);
                Results[MIL.M_POSITION] = Point(line1[0], 0);
                Results[MIL.M_POSITION_X] = new[] { Results[MIL.M_POSITION][0], 0 };
                Results[MIL.M_CONTRAST] = new[] { first.Average(e => e[2]), 0 };
                Results[MIL.M_STRENGTH] = new[] { first.Average(e => e[3]), 0 };
                return;
            }
            double[] line2 = Fit(second);
            SubPositions.AddRange(second.Take(keep).Select(e => Point(e[1], e[0])));
            double[] p1 = Point(line1[0], 0), p2 = Point(line2[0], 0);
            double[] equation2 = StoreLine(line2, MIL.M_EDGE_SECOND);
            StoreLine(line1, MIL.M_EDGE_FIRST);
            Results[MIL.M_EDGE_FIRST_X] = p1;
            Results[MIL.M_EDGE_SECOND_X] = p2;
            Results[MIL.M_POSITION] = new[] { (p1[0] + p2[0]) / 2, (p1[1] + p2[1]) / 2 };
            Results[MIL.M_POSITION_X] = new[] { Results[MIL.M_POSITION][0], 0 };
            Results[MIL.M_WIDTH] = new[] { Math.Abs(equation2[0] * p1[0] + equation2[1] * p1[1] + equation2[2]), 0 };
        }

        // Image point of box coordinates (u, v); the v axis is the u axis turned a quarter clockwise on screen.
        private double[] Point(double u, double v)
        {
            return new[] { _cx + u * _ux + v * -_uy, _cy + u * _uy + v * _ux };
        }

        private static double Sample(MilBuffer image, double x, double y)
        {
            x = Math.Max(0, Math.Min(image.SizeX - 1, x));
            y = Math.Max(0, Math.Min(image.SizeY - 1, y));
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, image.SizeX - 1), y1 = Math.Min(y0 + 1, image.SizeY - 1);
            double fx = x - x0, fy = y - y0;
            return (image.Luminance(x0, y0) * (1 - fx) + image.Luminance(x1, y0) * fx) * (1 - fy)
                + (image.Luminance(x0, y1) * (1 - fx) + image.Luminance(x1, y1) * fx) * fy;
        }

        // Peaks of the profile's derivative of at least the minimum edge value: (u = the centre of the peak's slope,
        // sign, contrast = the slope's whole grey step, strength = the peak's steepness, weight = strength times the
        // edge scores).
        private List<double[]> Edges(double[] profile, double centre)
        {
            var d = new double[profile.Length - 1];
            for (int i = 0; i < d.Length; i++)
            {
                d[i] = profile[i + 1] - profile[i];
            }
            var edges = new List<double[]>();
            for (int i = 0; i < d.Length; i++)
            {
                int sign = Math.Sign(d[i]);
                double peak = Math.Abs(d[i]);
                double before = i > 0 ? sign * d[i - 1] : 0, after = i < d.Length - 1 ? sign * d[i + 1] : 0;
                if (peak == 0 || peak < Controls[MIL.M_MIN_EDGE_VALUE][0] || peak < before || peak <= after)
                {
                    continue;
                }
                int first = i, last = i;
                while (first > 0 && sign * d[first - 1] > 0)
                {
                    first--;
                }
                while (last < d.Length - 1 && sign * d[last + 1] > 0)
                {
                    last++;
                }
                double contrast = 0, moment = 0;
                for (int j = first; j <= last; j++)
                {
                    contrast += sign * d[j];
                    moment += sign * d[j] * (j + 0.5);
                }
                double u = moment / contrast - centre;
                double weight = peak * Score(MIL.M_CONTRAST, contrast) * Score(MIL.M_STRENGTH, peak);
                if (weight > 0)
                {
                    edges.Add(new[] { u, sign, contrast, peak, weight });
                }
            }
            return edges;
        }

        // (u, contrast, strength, u) of the heaviest edge of the polarity.
        private double[] BestEdge(List<double[]> edges)
        {
            double[] best = edges.Where(e => Matches(Controls[MIL.M_POLARITY][0], e[1], -e[1])).OrderByDescending(e => e[4]).FirstOrDefault();
            return best == null ? null : new[] { best[0], best[2], best[3], best[0] };
        }

        // (u1, contrast1, strength1, u2) of the heaviest pair along u of the two polarities.
        private double[] BestPair(List<double[]> edges)
        {
            double[] best = null;
            double bestWeight = 0;
            foreach (double[] a in edges.Where(e => Matches(Controls[MIL.M_POLARITY][0], e[1], -e[1])))
            {
                foreach (double[] b in edges.Where(e => e[0] > a[0] && Matches(Controls[MIL.M_POLARITY][1], e[1], a[1])))
                {
                    double weight = (a[4] + b[4]) * Score(PairScore, b[0] - a[0]);
                    if (weight > bestWeight)
                    {
                        bestWeight = weight;
                        best = new[] { a[0], a[2], a[3], b[0] };
                    }
                }
            }
            return best;
        }

        private static bool Matches(double polarity, double sign, double firstSign)
        {
            return polarity == Positive ? sign > 0 : polarity == Negative ? sign < 0 : polarity == Opposite ? sign == -firstSign : true;
        }

        private double Score(long characteristic, double value)
        {
            if (!Scores.TryGetValue(characteristic, out double[] f))
            {
                return 1;
            }
            if (value < f[0] || value > f[3])
            {
                return 0;
            }
            return value < f[1] ? (value - f[0]) / (f[1] - f[0]) : value > f[2] ? (f[3] - value) / (f[3] - f[2]) : 1;
        }

        // Least squares u = a + b v through the (v, u) points.
        private static double[] Fit(List<double[]> points)
        {
            double mv = points.Average(p => p[0]), mu = points.Average(p => p[1]);
            double svv = points.Sum(p => (p[0] - mv) * (p[0] - mv)), svu = points.Sum(p => (p[0] - mv) * (p[1] - mu));
            double b = svv > 0 ? svu / svv : 0;
            return new[] { mu - b * mv, b };
        }

        // Stores the line's angle (degrees in [0, 180)) and its unit-normal equation A x + B y + C = 0.
        private double[] StoreLine(double[] line, long edgeFlag)
        {
            double[] p = Point(line[0], 0), q = Point(line[0] + line[1], 1);
            double dx = q[0] - p[0], dy = q[1] - p[1], length = Math.Sqrt(dx * dx + dy * dy);
            double a = dy / length, b = -dx / length, c = -(a * p[0] + b * p[1]);
            double angle = Math.Atan2(-dy, dx) * 180.0 / Math.PI;
            Results[MIL.M_ANGLE | edgeFlag] = new[] { (angle % 180.0 + 180.0) % 180.0, 0 };
            Results[MIL.M_LINE_A | edgeFlag] = new[] { a, 0 };
            Results[MIL.M_LINE_B | edgeFlag] = new[] { b, 0 };
            Results[MIL.M_LINE_C | edgeFlag] = new[] { c, 0 };
            return new[] { a, b, c };
        }
    }
}
