// Stand-in for the Matrox Imaging Library: the normalized grey correlation behind MpatFind.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    // Grey values of an image or model; Care = null when every pixel counts.
    internal sealed class PatGrey
    {
        public int SizeX, SizeY;
        public float[] V;
        public bool[] Care;

        public bool Counts(int x, int y) => Care == null || Care[y * SizeX + x];

        // Each pixel the mean of an f x f block; a block counts when all its pixels do.
        public PatGrey Reduce(int f)
        {
            if (f == 1)
            {
                return this;
            }
            var r = new PatGrey { SizeX = SizeX / f, SizeY = SizeY / f };
            r.V = new float[r.SizeX * r.SizeY];
            r.Care = Care == null ? null : new bool[r.V.Length];
            for (int y = 0; y < r.SizeY; y++)
            {
                for (int x = 0; x < r.SizeX; x++)
                {
                    float sum = 0;
                    bool care = true;
                    for (int j = 0; j < f; j++)
                    {
                        for (int i = 0; i < f; i++)
                        {
                            sum += V[(y * f + j) * SizeX + x * f + i];
                            care &= Counts(x * f + i, y * f + j);
                        }
                    }
                    r.V[y * r.SizeX + x] = sum / (f * f);
                    if (Care != null)
                    {
                        r.Care[y * r.SizeX + x] = care;
                    }
                }
            }
            return r;
        }
    }

    // The model turned by an angle about its reference point, as pixel offsets from the reference's
    // whole-pixel part, with its values less their mean.
    internal sealed class PatTemplate
    {
        public int[] Offsets;
        public float[] T;
        public double Norm2;
        public int MinX, MaxX, MinY, MaxY;
    }

    internal struct PatHit
    {
        public double Score, Angle;
        public int X, Y;
    }

    internal static class MilPatSearch
    {
        // A coarse pass on image and model reduced by f (coarse angle steps), then a full-resolution
        // pass at the angle accuracy around the best coarse places; occurrences at or above the
        // acceptance, best first, at most M_NUMBER of them, no two closer than half the model.
        internal static List<MilPatOccurrence> Find(MilPatContext context, MilBuffer image)
        {
            MilPatModel m = context.Model;
            int areaX = Math.Max(0, (int)context.Control(MIL.M_SEARCH_OFFSET_X)), areaY = Math.Max(0, (int)context.Control(MIL.M_SEARCH_OFFSET_Y));
            double sizeX = context.Control(MIL.M_SEARCH_SIZE_X), sizeY = context.Control(MIL.M_SEARCH_SIZE_Y);
            int areaW = Math.Min(image.SizeX - areaX, sizeX == MIL.M_ALL ? image.SizeX : (int)sizeX);
            int areaH = Math.Min(image.SizeY - areaY, sizeY == MIL.M_ALL ? image.SizeY : (int)sizeY);
            var found = new List<MilPatOccurrence>();
            if (areaW <= 0 || areaH <= 0)
            {
                return found;
            }
            var img = new PatGrey { SizeX = areaW, SizeY = areaH, V = new float[areaW * areaH] };
            for (int y = 0; y < areaH; y++)
            {
                for (int x = 0; x < areaW; x++)
                {
                    img.V[y * areaW + x] = image.Luminance(areaX + x, areaY + y);
                }
            }
            var model = new PatGrey { SizeX = m.SizeX, SizeY = m.SizeY, V = m.Pixels.Select(p => (float)p).ToArray(), Care = m.DontCare.Select(d => !d).ToArray() };

            double lo = 0, hi = 0, step = 1, coarseStep = 1;
            int f = Math.Max(1, Math.Min(4, Math.Min(m.SizeX, m.SizeY) / 10));
            if (context.Control(MIL.M_SEARCH_ANGLE_MODE) == MIL.M_ENABLE)
            {
                lo = -context.Control(MIL.M_SEARCH_ANGLE_DELTA_NEG);
                hi = context.Control(MIL.M_SEARCH_ANGLE_DELTA_POS);
                step = Math.Max(0.01, context.Control(MIL.M_SEARCH_ANGLE_ACCURACY));
                // The step that moves the model's corners by half a coarse pixel.
                coarseStep = Math.Max(step, f / Math.Sqrt(m.SizeX * m.SizeX + m.SizeY * m.SizeY) * 180 / Math.PI);
            }

            PatGrey coarseImg = img.Reduce(f), coarseModel = model.Reduce(f);
            double crx = (m.ReferenceX - (f - 1) / 2.0) / f, cry = (m.ReferenceY - (f - 1) / 2.0) / f;
            // The best angle at each coarse place.
            var coarse = new PatHit[coarseImg.SizeX * coarseImg.SizeY];
            foreach (double angle in Angles(lo, hi, coarseStep))
            {
                foreach (PatHit h in Scan(coarseImg, Build(coarseModel, crx, cry, angle, coarseImg.SizeX), angle, 0, coarseImg.SizeX - 1, 0, coarseImg.SizeY - 1))
                {
                    int at = h.Y * coarseImg.SizeX + h.X;
                    coarse[at] = h.Score > coarse[at].Score ? h : coarse[at];
                }
            }
            int number = (int)context.Control(MIL.M_NUMBER);
            var refined = new List<PatHit>();
            double fx = m.ReferenceX - Math.Floor(m.ReferenceX), fy = m.ReferenceY - Math.Floor(m.ReferenceY);
            foreach (PatHit c in Best(coarse, Math.Max(1, Math.Min(coarseModel.SizeX, coarseModel.SizeY) / 2), 2 * number + 3))
            {
                // The coarse reference position, at full resolution.
                int x = (int)Math.Round(f * (c.X + crx - Math.Floor(crx)) + (f - 1) / 2.0 - fx);
                int y = (int)Math.Round(f * (c.Y + cry - Math.Floor(cry)) + (f - 1) / 2.0 - fy);
                // Whole multiples of the angle accuracy near the coarse angle.
                int k0 = (int)Math.Ceiling(Math.Max(lo, c.Angle - coarseStep) / step - 1e-9), k1 = (int)Math.Floor(Math.Min(hi, c.Angle + coarseStep) / step + 1e-9);
                var angles = k1 < k0 ? new[] { c.Angle } : Enumerable.Range(k0, k1 - k0 + 1).Select(k => k * step);
                var hits = angles.SelectMany(a => Scan(img, Build(model, m.ReferenceX, m.ReferenceY, a, img.SizeX), a, x - f, x + f, y - f, y + f));
                refined.AddRange(hits.OrderByDescending(h => h.Score).Take(1));
            }
            double acceptance = context.Control(MIL.M_ACCEPTANCE);
            foreach (PatHit h in Best(refined, Math.Min(m.SizeX, m.SizeY) / 2, number).Where(h => h.Score >= acceptance))
            {
                found.Add(new MilPatOccurrence { X = areaX + h.X + fx, Y = areaY + h.Y + fy, Angle = h.Angle, Score = h.Score });
            }
            return found;
        }

        private static IEnumerable<double> Angles(double lo, double hi, double step)
        {
            int n = (int)Math.Ceiling((hi - lo) / step - 1e-9);
            return n <= 0 ? new[] { lo } : Enumerable.Range(0, n + 1).Select(i => lo + i * (hi - lo) / n);
        }

        // The best hits, highest score first, none within minDistance of a better one.
        private static List<PatHit> Best(IEnumerable<PatHit> hits, int minDistance, int count)
        {
            var best = new List<PatHit>();
            foreach (PatHit h in hits.Where(h => h.Score > 0).OrderByDescending(h => h.Score))
            {
                if (best.Count < count && best.All(b => Math.Abs(b.X - h.X) >= minDistance || Math.Abs(b.Y - h.Y) >= minDistance))
                {
                    best.Add(h);
                }
            }
            return best;
        }

        // The model pixel that lands on image offset (dx, dy) from the reference's whole-pixel part,
        // for a turn by angle (degrees, counter-clockwise with y down), sampled bilinearly.
        private static PatTemplate Build(PatGrey model, double rx, double ry, double angle, int imageWidth)
        {
            double a = angle * Math.PI / 180, cos = Math.Cos(a), sin = Math.Sin(a);
            double fx = rx - Math.Floor(rx), fy = ry - Math.Floor(ry);
            // The turned model's box: its corners' offsets from the reference.
            double[] us = { -rx, model.SizeX - 1 - rx }, vs = { -ry, model.SizeY - 1 - ry };
            var xs = us.SelectMany(u => vs.Select(v => u * cos + v * sin + fx)).ToList();
            var ys = us.SelectMany(u => vs.Select(v => -u * sin + v * cos + fy)).ToList();
            var offsets = new List<int>();
            var values = new List<float>();
            var t = new PatTemplate { MinX = int.MaxValue, MinY = int.MaxValue, MaxX = int.MinValue, MaxY = int.MinValue };
            for (int dy = (int)Math.Floor(ys.Min()) - 1; dy <= ys.Max() + 1; dy++)
            {
                for (int dx = (int)Math.Floor(xs.Min()) - 1; dx <= xs.Max() + 1; dx++)
                {
                    double ox = dx - fx, oy = dy - fy;
                    if (Sample(model, rx + ox * cos - oy * sin, ry + ox * sin + oy * cos, out float v))
                    {
                        offsets.Add(dy * imageWidth + dx);
                        values.Add(v);
                        t.MinX = Math.Min(t.MinX, dx);
                        t.MaxX = Math.Max(t.MaxX, dx);
                        t.MinY = Math.Min(t.MinY, dy);
                        t.MaxY = Math.Max(t.MaxY, dy);
                    }
                }
            }
            float mean = values.Count == 0 ? 0 : values.Average();
            t.Offsets = offsets.ToArray();
            t.T = values.Select(v => v - mean).ToArray();
            t.Norm2 = t.T.Sum(v => (double)v * v);
            return t;
        }

        private static bool Sample(PatGrey g, double x, double y, out float v)
        {
            v = 0;
            x = Math.Abs(x - Math.Round(x)) < 1e-6 ? Math.Round(x) : x;
            y = Math.Abs(y - Math.Round(y)) < 1e-6 ? Math.Round(y) : y;
            if (x < 0 || y < 0 || x > g.SizeX - 1 || y > g.SizeY - 1)
            {
                return false;
            }
            int x0 = (int)x, y0 = (int)y, x1 = Math.Min(x0 + 1, g.SizeX - 1), y1 = Math.Min(y0 + 1, g.SizeY - 1);
            float tx = (float)(x - x0), ty = (float)(y - y0);
            if (!g.Counts(x0, y0) || !g.Counts(x1, y0) || !g.Counts(x0, y1) || !g.Counts(x1, y1))
            {
                return false;
            }
            float top = g.V[y0 * g.SizeX + x0] * (1 - tx) + g.V[y0 * g.SizeX + x1] * tx;
            float bottom = g.V[y1 * g.SizeX + x0] * (1 - tx) + g.V[y1 * g.SizeX + x1] * tx;
            v = top * (1 - ty) + bottom * ty;
            return true;
        }

        // Score 100 r^2 (0 when r <= 0) of the template at every place of [x0, x1] x [y0, y1] where it lies inside the image.
        private static IEnumerable<PatHit> Scan(PatGrey img, PatTemplate t, double angle, int x0, int x1, int y0, int y1)
        {
            var hits = new List<PatHit>();
            int n = t.T.Length;
            if (n == 0 || t.Norm2 <= 0)
            {
                return hits;
            }
            for (int y = Math.Max(y0, -t.MinY); y <= Math.Min(y1, img.SizeY - 1 - t.MaxY); y++)
            {
                for (int x = Math.Max(x0, -t.MinX); x <= Math.Min(x1, img.SizeX - 1 - t.MaxX); x++)
                {
                    int at = y * img.SizeX + x;
                    double si = 0, si2 = 0, sit = 0;
                    for (int k = 0; k < n; k++)
                    {
                        float v = img.V[at + t.Offsets[k]];
                        si += v;
                        si2 += v * v;
                        sit += v * t.T[k];
                    }
                    double variance = si2 - si * si / n;
                    double r = variance > 1e-6 ? sit / Math.Sqrt(variance * t.Norm2) : 0;
                    hits.Add(new PatHit { Score = r > 0 ? 100 * r * r : 0, Angle = angle, X = x, Y = y });
                }
            }
            return hits;
        }
    }
}
