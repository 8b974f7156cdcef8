// Stand-in for the Matrox Imaging Library: the model finder's search and its results (Mmod).
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed class MilModOccurrence
    {
        public MilModModel Model;
        public double X, Y, Angle, Scale, Score;

        // Where the model point (dx, dy) from the origin lies in the searched image.
        public void Map(double dx, double dy, out double x, out double y)
        {
            double a = Angle * Math.PI / 180, c = Scale * Math.Cos(a), s = Scale * Math.Sin(a);
            x = X + dx * c + dy * s;
            y = Y - dx * s + dy * c;
        }

        // Paints the model's edge pixels where the occurrence lies: each pixel around it is taken back
        // into the model.
        public void Draw(MilBuffer dst, long color)
        {
            double a = Angle * Math.PI / 180, c = Math.Cos(a) / Scale, s = Math.Sin(a) / Scale;
            int reach = (int)Math.Ceiling(Scale * Math.Sqrt(Model.SizeX * Model.SizeX + Model.SizeY * Model.SizeY));
            for (int y = Math.Max(0, (int)Y - reach); y < Math.Min(dst.SizeY, (int)Y + reach); y++)
            {
                for (int x = Math.Max(0, (int)X - reach); x < Math.Min(dst.SizeX, (int)X + reach); x++)
                {
                    int u = (int)Math.Round((x - X) * c - (y - Y) * s + Model.OriginX), v = (int)Math.Round((x - X) * s + (y - Y) * c + Model.OriginY);
                    if (u >= 0 && v >= 0 && u < Model.SizeX && v < Model.SizeY && Model.Edges[v * Model.SizeX + u])
                    {
                        dst.Paint(x, y, color);
                    }
                }
            }
        }
    }

    internal sealed class MilModResult
    {
        public List<MilModOccurrence> Occurrences { get; set; } = new List<MilModOccurrence>();
    }

    // A grey image of one pyramid level.
    internal sealed class MilModImage
    {
        public MilModImage(int sizeX, int sizeY, float[] v)
        {
            SizeX = sizeX;
            SizeY = sizeY;
            V = v;
        }

        public int SizeX { get; }
        public int SizeY { get; }
        public float[] V { get; }

        public static MilModImage From(MilBuffer buf)
        {
            return new MilModImage(buf.SizeX, buf.SizeY, Array.ConvertAll(buf.GreyPixels(), v => (float)v));
        }

        // Each pixel is the mean of a 2 x 2 block: pixel x of this level lies at 2x + 0.5 of the one below.
        public MilModImage Half()
        {
            int sx = SizeX / 2, sy = SizeY / 2;
            var v = new float[sx * sy];
            for (int y = 0; y < sy; y++)
            {
                for (int x = 0; x < sx; x++)
                {
                    int i = 2 * y * SizeX + 2 * x;
                    v[y * sx + x] = (V[i] + V[i + 1] + V[i + SizeX] + V[i + SizeX + 1]) / 4;
                }
            }
            return new MilModImage(sx, sy, v);
        }

        // Bilinear; NaN outside the image.
        public double Sample(double x, double y)
        {
            if (x < 0 || y < 0 || x > SizeX - 1 || y > SizeY - 1)
            {
                return double.NaN;
            }
            int x0 = Math.Min((int)x, SizeX - 2), y0 = Math.Min((int)y, SizeY - 2);
            double fx = x - x0, fy = y - y0;
            int i = y0 * SizeX + x0;
            return (V[i] * (1 - fx) + V[i + 1] * fx) * (1 - fy) + (V[i + SizeX] * (1 - fx) + V[i + SizeX + 1] * fx) * fy;
        }
    }

    // The cared-for model pixels of one pyramid level: offsets from the model's centre and grey values less their mean.
    internal sealed class MilModLevel
    {
        public float[] Dx, Dy, V;
        public double Norm, Radius, MinSize;
    }

    // Normalized grey correlation of the model's cared-for pixels, turned and scaled about the model's centre:
    // every position and angle step at the top pyramid level, then hill climbing down to sub-pixel steps.
    // Score = 100 r^2 (r > 0).
    internal static class MilModSearch
    {
        /// <summary>
        /// Occurrences are found by normalized grey-level correlation of the model's pixels against
        /// the target. This differs from MIL, whose geometric model finder matches edges, so
        /// scores, positions and which candidates pass acceptance need not agree with the library.
        /// </summary>
        public static List<MilModOccurrence> Find(MilModContext context, MilBuffer target)
        {
            var pyramid = new List<MilModImage> { MilModImage.From(target) };
            var found = new List<MilModOccurrence>();
            foreach (MilModModel model in context.Models)
            {
                model.Levels = model.Levels ?? Levels(model);
                while (pyramid.Count < model.Levels.Count && Math.Min(pyramid.Last().SizeX, pyramid.Last().SizeY) >= 4)
                {
                    pyramid.Add(pyramid.Last().Half());
                }
                found.AddRange(FindModel(model, pyramid, context.ContextType != MIL.M_GEOMETRIC));
            }
            return found.OrderByDescending(o => o.Score).ToList();
        }

        // Halves the model while it keeps 16 pixels a side and 32 cared-for pixels, at most 3 times.
        public static List<MilModLevel> Levels(MilModModel m)
        {
            var levels = new List<MilModLevel>();
            int sx = m.SizeX, sy = m.SizeY;
            double ox = (sx - 1) / 2.0, oy = (sy - 1) / 2.0;
            double[] v = m.Pixels.Select(p => (double)p).ToArray();
            bool[] care = Enumerable.Range(0, v.Length).Select(m.Care).ToArray();
            while (true)
            {
                var points = Enumerable.Range(0, v.Length).Where(i => care[i]).ToArray();
                double mean = points.Length == 0 ? 0 : points.Average(i => v[i]);
                var level = new MilModLevel
                {
                    Dx = points.Select(i => (float)(i % sx - ox)).ToArray(),
                    Dy = points.Select(i => (float)(i / sx - oy)).ToArray(),
                    V = points.Select(i => (float)(v[i] - mean)).ToArray(),
                    MinSize = Math.Min(sx, sy)
                };
                level.Norm = level.V.Sum(x => (double)x * x);
                level.Radius = Math.Max(1, points.Select(i => Math.Sqrt(Sq(i % sx - ox) + Sq(i / sx - oy))).DefaultIfEmpty().Max());
                levels.Add(level);
                if (levels.Count == 4 || Math.Min(sx, sy) < 16 || points.Length < 32)
                {
                    return levels;
                }
                int hx = sx / 2, hy = sy / 2;
                var hv = new double[hx * hy];
                var hc = new bool[hx * hy];
                for (int i = 0; i < hv.Length; i++)
                {
                    int j = 2 * (i / hx) * sx + 2 * (i % hx), n = 0;
                    foreach (int k in new[] { j, j + 1, j + sx, j + sx + 1 }.Where(k => care[k]))
                    {
                        hv[i] += v[k];
                        n++;
                    }
                    hc[i] = n > 0;
                    hv[i] /= Math.Max(1, n);
                }
                sx = hx;
                sy = hy;
                v = hv;
                care = hc;
                ox = (ox - 0.5) / 2;
                oy = (oy - 0.5) / 2;
            }
        }

        private static IEnumerable<MilModOccurrence> FindModel(MilModModel m, List<MilModImage> pyramid, bool quick)
        {
            double Setting(long type, double byDefault) => m.Settings[type] == MIL.M_DEFAULT ? byDefault : m.Settings[type];
            double acceptance = Setting(MIL.M_ACCEPTANCE, 60);
            // A circle looks the same at every angle: it is found at 0.
            bool circle = m.Settings[MIL.M_TYPE] == MilModModel.ShapeCircle;
            double neg = circle ? 0 : Setting(MIL.M_ANGLE_DELTA_NEG, 180), pos = circle ? 0 : Setting(MIL.M_ANGLE_DELTA_POS, 180);
            bool full = neg + pos >= 360;
            double sMin = m.Settings[MIL.M_SCALE_MIN_FACTOR], sMax = Math.Max(sMin, m.Settings[MIL.M_SCALE_MAX_FACTOR]);
            double number = m.Settings[MIL.M_NUMBER];
            int count = number == MIL.M_ALL ? int.MaxValue : number == MIL.M_DEFAULT ? 1 : (int)number;
            double[] lo = { double.MinValue, double.MinValue, full ? double.MinValue : -neg, sMin };
            double[] hi = { double.MaxValue, double.MaxValue, full ? double.MaxValue : pos, sMax };
            double scale = Math.Max(sMin, Math.Min(sMax, 1));

            int top = Math.Min(m.Levels.Count, pyramid.Count) - 1;
            double AngleStep(int k) => neg + pos > 0 ? Math.Max(0.5, Math.Min(20, Math.Atan(1 / m.Levels[k].Radius) * 180 / Math.PI)) : 0;
            double span = full ? 360 : neg + pos, step = AngleStep(top);
            int steps = step > 0 ? (int)Math.Ceiling(span / step) : 0;
            var angles = Enumerable.Range(0, steps + (full ? 0 : 1)).Select(i => (full ? -180 : -neg) + (steps == 0 ? 0 : i * span / steps)).ToList();

            var occurrences = new List<MilModOccurrence>();
            foreach (double[] p in Coarse(m.Levels[top], pyramid[top], angles, scale, acceptance / 2, 4 * Math.Min(count, 16) + 4))
            {
                for (int k = top; k >= 0; k--)
                {
                    if (k < top)
                    {
                        p[0] = 2 * p[0] + 0.5;
                        p[1] = 2 * p[1] + 0.5;
                    }
                    Climb(m.Levels[k], pyramid[k], p, AngleStep(k), sMax > sMin ? 1 / m.Levels[k].Radius : 0, lo, hi, k > 0 || quick ? 0.5 : 0.125);
                }
                double r = Correlate(m.Levels[0], pyramid[0], p);
                if (r > 0 && 100 * r * r >= acceptance)
                {
                    var o = new MilModOccurrence { Model = m, X = p[0], Y = p[1], Angle = (p[2] % 360 + 360) % 360, Scale = p[3], Score = 100 * r * r };
                    o.Map(m.OriginX - (m.SizeX - 1) / 2.0, m.OriginY - (m.SizeY - 1) / 2.0, out double x, out double y);
                    o.X = x;
                    o.Y = y;
                    occurrences.Add(o);
                }
            }
            double distance = 0.5 * Math.Min(m.SizeX, m.SizeY);
            return Apart(occurrences.OrderByDescending(o => o.Score - 100 * Penalty(o.Angle)), count, (k, o) => Sq(k.X - o.X) + Sq(k.Y - o.Y) < distance * distance);
        }

        // The first items of the sorted ones that are near none of those taken before.
        private static List<T> Apart<T>(IEnumerable<T> sorted, int keep, Func<T, T, bool> near)
        {
            var kept = new List<T>();
            foreach (T item in sorted.Where(item => kept.Count < keep))
            {
                if (!kept.Any(k => near(k, item)))
                {
                    kept.Add(item);
                }
            }
            return kept;
        }

        // Every position and angle, the model's offsets rounded to whole pixels; the best-scoring
        // candidates {x, y, angle, scale} apart from each other in position or angle.
        private static List<double[]> Coarse(MilModLevel level, MilModImage image, List<double> angles, double scale, double minScore, int keep)
        {
            var scored = new List<double[]>();
            int n = level.V.Length;
            foreach (double angle in angles)
            {
                double a = angle * Math.PI / 180, c = scale * Math.Cos(a), s = scale * Math.Sin(a);
                var ix = new int[n];
                var iy = new int[n];
                for (int i = 0; i < n; i++)
                {
                    ix[i] = (int)Math.Round(level.Dx[i] * c + level.Dy[i] * s);
                    iy[i] = (int)Math.Round(-level.Dx[i] * s + level.Dy[i] * c);
                }
                if (n == 0)
                {
                    continue;
                }
                var offsets = Enumerable.Range(0, n).Select(i => iy[i] * image.SizeX + ix[i]).ToArray();
                for (int y = -iy.Min(); y < image.SizeY - iy.Max(); y++)
                {
                    for (int x = -ix.Min(); x < image.SizeX - ix.Max(); x++)
                    {
                        double st = 0, stt = 0, svt = 0;
                        int at = y * image.SizeX + x;
                        for (int i = 0; i < n; i++)
                        {
                            double t = image.V[at + offsets[i]];
                            st += t;
                            stt += t * t;
                            svt += level.V[i] * t;
                        }
                        double r = R(level, st, stt, svt);
                        if (r > 0 && 100 * r * r >= minScore)
                        {
                            scored.Add(new[] { r - Penalty(angle), x, y, angle, scale });
                        }
                    }
                }
            }
            double distance = Math.Max(1.5, level.MinSize / 4);
            return Apart(scored.OrderByDescending(c => c[0]), keep,
                (k, c) => Sq(k[1] - c[1]) + Sq(k[2] - c[2]) < distance * distance && Math.Abs(Math.IEEERemainder(k[3] - c[3], 360)) <= 30).Select(c => c.Skip(1).ToArray()).ToList();
        }

        // Moves p = {x, y, angle, scale} one step at a time while the correlation grows, halving the
        // steps when no move helps, until the position step is below minStep.
        private static void Climb(MilModLevel level, MilModImage image, double[] p, double angleStep, double scaleStep, double[] lo, double[] hi, double minStep)
        {
            double[] steps = { 1, 1, angleStep, scaleStep };
            double best = Key(level, image, p);
            for (int iteration = 0; steps[0] >= minStep && iteration < 300; iteration++)
            {
                bool moved = false;
                for (int d = 0; d < 4; d++)
                {
                    for (int sign = -1; sign <= 1 && steps[d] > 0; sign += 2)
                    {
                        double old = p[d];
                        p[d] = Math.Max(lo[d], Math.Min(hi[d], old + sign * steps[d]));
                        double key = Key(level, image, p);
                        if (key > best + 1e-9)
                        {
                            best = key;
                            moved = true;
                        }
                        else
                        {
                            p[d] = old;
                        }
                    }
                }
                if (!moved)
                {
                    for (int d = 0; d < 4; d++)
                    {
                        steps[d] /= 2;
                    }
                }
            }
        }

        private static double Key(MilModLevel level, MilModImage image, double[] p) => Correlate(level, image, p) - Penalty(p[2]);

        // Of two equal matches (a symmetric model) the one nearer angle 0 wins.
        private static double Penalty(double angle) => 1e-3 * Math.Abs(Math.IEEERemainder(angle, 360)) / 180;

        // The correlation at sub-pixel p; -infinity when the model leaves the image.
        public static double Correlate(MilModLevel level, MilModImage image, double[] p)
        {
            double a = p[2] * Math.PI / 180, c = p[3] * Math.Cos(a), s = p[3] * Math.Sin(a);
            double st = 0, stt = 0, svt = 0;
            for (int i = 0; i < level.V.Length; i++)
            {
                double t = image.Sample(p[0] + level.Dx[i] * c + level.Dy[i] * s, p[1] - level.Dx[i] * s + level.Dy[i] * c);
                if (double.IsNaN(t))
                {
                    return double.NegativeInfinity;
                }
                st += t;
                stt += t * t;
                svt += level.V[i] * t;
            }
            return R(level, st, stt, svt);
        }

        private static double R(MilModLevel level, double st, double stt, double svt)
        {
            double den = level.Norm * (stt - st * st / Math.Max(1, level.V.Length));
            return den > 1e-6 ? svt / Math.Sqrt(den) : 0;
        }

        private static double Sq(double v) => v * v;
    }
}
