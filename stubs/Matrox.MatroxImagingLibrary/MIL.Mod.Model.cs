// Stand-in for the Matrox Imaging Library: model finder contexts, their models and the context file (Mmod).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed class MilModContext
    {
        // The context settings and their values before any control.
        private static readonly Dictionary<long, double> Defaults = new Dictionary<long, double>
        {
            { MIL.M_SMOOTHNESS, 50 }, { MIL.M_ACCURACY, MIL.M_DEFAULT }, { MIL.M_DETAIL_LEVEL, MIL.M_DEFAULT }, { MIL.M_SPEED, MIL.M_DEFAULT }
        };

        public MilModContext(MIL_ID ownerSystem, long contextType)
        {
            OwnerSystem = ownerSystem;
            ContextType = contextType;
        }

        public MIL_ID OwnerSystem { get; }
        public long ContextType { get; }
        public bool Preprocessed { get; set; }
        public Dictionary<long, double> Settings { get; } = new Dictionary<long, double>(Defaults);
        public List<MilModModel> Models { get; } = new List<MilModModel>();

        // M_ALL: every model; M_DEFAULT: the first; else the model of that index.
        public IEnumerable<MilModModel> Select(long index)
        {
            if (index == MIL.M_ALL)
            {
                return Models;
            }
            int i = index == MIL.M_DEFAULT ? 0 : (int)index;
            if (i < 0 || i >= Models.Count)
            {
                throw new ArgumentException($"Mmod: no model {index}");
            }
            return new[] { Models[i] };
        }

        // One "key value" line per setting, then each model.
        public void Save(string fileName)
        {
            // The file is this stub's own text format of one "key value" line per setting, not the
            // format MIL writes, so a context saved by the library cannot be restored here, and
            // the reverse also holds.
            using (var w = new StreamWriter(fileName))
            {
                w.WriteLine($"mmod {ContextType}");
                WriteSettings(w, "c", Settings);
                foreach (MilModModel m in Models)
                {
                    w.WriteLine($"model {m.SizeX} {m.SizeY}");
                    WriteSettings(w, "m", m.Settings);
                    w.WriteLine("pixels " + Convert.ToBase64String(m.Pixels));
                    w.WriteLine("region " + Bits(m.Region));
                    w.WriteLine("dontcare " + (m.DontCare == null ? "-" : Bits(m.DontCare)));
                }
            }
        }

        public static MilModContext Restore(string fileName, MIL_ID system)
        {
            // Only files written by Save above parse here: the first line must hold a context type
            // after one space, and a "region" line before any "pixels" line would use a null
            // model.
            string[] lines = File.ReadAllLines(fileName);
            var context = new MilModContext(system, long.Parse(lines[0].Split(' ')[1]));
            MilModModel model = null;
            int sizeX = 0, sizeY = 0;
            var settings = context.Settings;
            foreach (string[] f in lines.Skip(1).Select(l => l.Split(' ')))
            {
                switch (f[0])
                {
                    case "model":
                        sizeX = int.Parse(f[1]);
                        sizeY = int.Parse(f[2]);
                        settings = new Dictionary<long, double>();
                        break;
                    case "c":
                    case "m":
                        settings[long.Parse(f[1])] = double.Parse(f[2], CultureInfo.InvariantCulture);
                        break;
                    case "pixels":
                        model = new MilModModel(settings, sizeX, sizeY, Convert.FromBase64String(f[1]));
                        context.Models.Add(model);
                        break;
                    case "region":
                        model.Region = Bits(f[1]);
                        break;
                    case "dontcare":
                        model.DontCare = f[1] == "-" ? null : Bits(f[1]);
                        model.FindEdges();
                        break;
                }
            }
            return context;
        }

        private static void WriteSettings(StreamWriter w, string tag, Dictionary<long, double> settings)
        {
            foreach (var s in settings)
            {
                w.WriteLine($"{tag} {s.Key} {s.Value.ToString("R", CultureInfo.InvariantCulture)}");
            }
        }

        private static string Bits(bool[] bits) => Convert.ToBase64String(bits.Select(b => (byte)(b ? 1 : 0)).ToArray());

        private static bool[] Bits(string text) => Convert.FromBase64String(text).Select(b => b != 0).ToArray();
    }

    // One model: its image (the selected box of the defining image, or the rendered shape), the pixels
    // it cares about and its settings.
    internal sealed class MilModModel
    {
        internal const int ShapeCircle = 0x4001, ShapeCross = 0x4002, ShapeEllipse = 0x4003, ShapeBox = 0x4004,
            ShapeDiamond = 0x4005, ShapeOval = 0x4006, ShapeRectangle = 0x4007, ShapeArc = 0x4008;
        internal const long ForegroundBlack = 0x11000000, ForegroundWhite = 0x10C08080;
        // Where the select box's corner lies in the model's pixels (kept with the model's settings).
        private const long FrameOffsetX = -1, FrameOffsetY = -2;

        public MilModModel(Dictionary<long, double> settings, int sizeX, int sizeY, byte[] pixels)
        {
            Settings = settings;
            SizeX = sizeX;
            SizeY = sizeY;
            Pixels = pixels;
            Region = Enumerable.Repeat(true, pixels.Length).ToArray();
        }

        public Dictionary<long, double> Settings { get; }
        public int SizeX { get; }
        public int SizeY { get; }
        public byte[] Pixels { get; }
        public bool[] Region { get; set; }
        public bool[] DontCare { get; set; }
        public bool[] Edges { get; private set; }
        public List<MilModLevel> Levels { get; set; }

        public bool IsShape => Settings[MIL.M_TYPE] != MIL.M_IMAGE;
        // The origin in the model's pixels: the _ABS origin is kept from the select box's corner,
        // which for a turned region is its unturned box's, not the model's.
        public double OriginX => Settings[MIL.M_ORIGIN_POS_X_ABS] + Setting(FrameOffsetX, 0);
        public double OriginY => Settings[MIL.M_ORIGIN_POS_Y_ABS] + Setting(FrameOffsetY, 0);
        public bool Care(int i) => Region[i] && (DontCare == null || !DontCare[i]);

        public double Get(long type)
        {
            if (type == MIL.M_MODEL_SIZE_X || type == MIL.M_SELECT_BOX_SIZE_X)
            {
                return type == MIL.M_SELECT_BOX_SIZE_X ? Setting(type, SizeX) : SizeX;
            }
            if (type == MIL.M_MODEL_SIZE_Y || type == MIL.M_SELECT_BOX_SIZE_Y)
            {
                return type == MIL.M_SELECT_BOX_SIZE_Y ? Setting(type, SizeY) : SizeY;
            }
            // The origin in the defining image; the _ABS variant is the origin in the model.
            if (type == MIL.M_ORIGIN_POS_X || type == MIL.M_ORIGIN_POS_Y)
            {
                return type == MIL.M_ORIGIN_POS_X ? Settings[MIL.M_SELECT_BOX_X] + Settings[MIL.M_ORIGIN_POS_X_ABS] : Settings[MIL.M_SELECT_BOX_Y] + Settings[MIL.M_ORIGIN_POS_Y_ABS];
            }
            if (!Settings.TryGetValue(type, out double value))
            {
                throw new ArgumentException($"Mmod: unknown model setting {type}");
            }
            return value;
        }

        private double Setting(long type, double otherwise) => Settings.TryGetValue(type, out double value) ? value : otherwise;

        public void Set(long type, double value)
        {
            if (!Settings.ContainsKey(type) || type == MIL.M_TYPE || type == MIL.M_SELECT_BOX_X || type == MIL.M_SELECT_BOX_Y)
            {
                throw new ArgumentException($"Mmod: model setting {type} can't be set");
            }
            Settings[type] = value;
        }

        private static Dictionary<long, double> NewSettings(long type, double selectX, double selectY, double originX, double originY)
        {
            return new Dictionary<long, double>
            {
                { MIL.M_TYPE, type }, { MIL.M_FOREGROUND_COLOR, 0 }, { MIL.M_SELECT_BOX_X, selectX }, { MIL.M_SELECT_BOX_Y, selectY },
                { MIL.M_ORIGIN_POS_X_ABS, originX }, { MIL.M_ORIGIN_POS_Y_ABS, originY },
                { MIL.M_ACCEPTANCE, MIL.M_DEFAULT }, { MIL.M_CERTAINTY, MIL.M_DEFAULT }, { MIL.M_ANGLE_DELTA_NEG, MIL.M_DEFAULT },
                { MIL.M_ANGLE_DELTA_POS, MIL.M_DEFAULT }, { MIL.M_SCALE_MIN_FACTOR, 1 }, { MIL.M_SCALE_MAX_FACTOR, 1 }, { MIL.M_NUMBER, 1 },
                { MIL.M_POLARITY, MIL.M_ANY }, { MIL.M_POSITION_X, MIL.M_DEFAULT }, { MIL.M_POSITION_Y, MIL.M_DEFAULT },
                { MIL.M_CIRCLE_RADIUS, 0 }, { MIL.M_WIDTH, 0 }, { MIL.M_HEIGHT, 0 }, { MIL.M_X_THICKNESS, 0 }, { MIL.M_Y_THICKNESS, 0 },
                { MIL.M_RADIUS_1, 0 }, { MIL.M_RADIUS_2, 0 },
                // The search region's sides, as the raw codes MmfCommon passes.
                { 127, MIL.M_DEFAULT }, { 128, MIL.M_DEFAULT }, { 129, MIL.M_DEFAULT }, { 130, MIL.M_DEFAULT }
            };
        }

        // The box (or, with M_DEFAULT, the bounding box of the buffer's region) of the image; pixels
        // outside the region are not cared about. The origin starts at the model's centre.
        public static MilModModel FromImage(MilBuffer image, double offX, double offY, double sizeX, double sizeY)
        {
            var box = offX == MIL.M_DEFAULT ? image.RegionBounds()
                : System.Drawing.Rectangle.Intersect(new System.Drawing.Rectangle((int)offX, (int)offY, (int)sizeX, (int)sizeY), new System.Drawing.Rectangle(0, 0, image.SizeX, image.SizeY));
            if (box.Width <= 0 || box.Height <= 0)
            {
                throw new ArgumentException("MmodDefine: empty model region");
            }
            var pixels = new byte[box.Width * box.Height];
            var region = new bool[pixels.Length];
            for (int y = 0; y < box.Height; y++)
            {
                for (int x = 0; x < box.Width; x++)
                {
                    pixels[y * box.Width + x] = image.Luminance(box.X + x, box.Y + y);
                    region[y * box.Width + x] = image.InRegion(box.X + x, box.Y + y);
                }
            }
            // A region made of one rectangle selects that rectangle; the model holds its bounding box.
            var frame = offX == MIL.M_DEFAULT && image.RegionFrame.HasValue ? image.RegionFrame.Value : box;
            var settings = NewSettings(MIL.M_IMAGE, frame.X, frame.Y, box.X + (box.Width - 1) / 2.0 - frame.X, box.Y + (box.Height - 1) / 2.0 - frame.Y);
            settings[MIL.M_SELECT_BOX_SIZE_X] = frame.Width;
            settings[MIL.M_SELECT_BOX_SIZE_Y] = frame.Height;
            settings[FrameOffsetX] = frame.X - box.X;
            settings[FrameOffsetY] = frame.Y - box.Y;
            var model = new MilModModel(settings, box.Width, box.Height, pixels) { Region = region };
            model.FindEdges();
            return model;
        }

        // The shape drawn (4 x 4 samples a pixel) in its foreground colour on the other one, centred in a
        // margin of background; params are those of MmodDefine after the foreground colour.
        public static MilModModel FromShape(long type, long foreground, double p2, double p3, double p4, double p5)
        {
            double D(double v) => v == MIL.M_DEFAULT ? 0 : v;
            double w = D(p2), h = D(p3);
            Func<double, double, bool> inside;
            var sizes = new Dictionary<long, double>();
            switch (type)
            {
                case ShapeCircle:
                    double radius = w;
                    sizes[MIL.M_CIRCLE_RADIUS] = radius;
                    inside = (x, y) => x * x + y * y <= radius * radius;
                    w = h = 2 * radius;
                    break;
                case ShapeArc:
                    double r1 = w, r2 = h;
                    sizes[MIL.M_RADIUS_1] = r1;
                    sizes[MIL.M_RADIUS_2] = r2;
                    inside = (x, y) => x * x + y * y <= r2 * r2 && x * x + y * y >= r1 * r1;
                    w = h = 2 * r2;
                    break;
                case ShapeCross:
                    double tx = D(p4) / 2, ty = D(p5) / 2;
                    sizes[MIL.M_X_THICKNESS] = 2 * tx;
                    sizes[MIL.M_Y_THICKNESS] = 2 * ty;
                    inside = (x, y) => Math.Abs(x) <= w / 2 && Math.Abs(y) <= tx || Math.Abs(x) <= ty && Math.Abs(y) <= h / 2;
                    break;
                case ShapeEllipse:
                    inside = (x, y) => 4 * x * x / (w * w) + 4 * y * y / (h * h) <= 1;
                    break;
                case ShapeRectangle:
                case ShapeBox:
                    h = type == ShapeRectangle ? w : h;
                    inside = (x, y) => Math.Abs(x) <= w / 2 && Math.Abs(y) <= h / 2;
                    break;
                case ShapeDiamond:
                    inside = (x, y) => 2 * Math.Abs(x) / w + 2 * Math.Abs(y) / h <= 1;
                    break;
                case ShapeOval:
                    double r = Math.Min(w, h) / 2, ex = w / 2 - r, ey = h / 2 - r;
                    inside = (x, y) => Sq(Math.Max(0, Math.Abs(x) - ex)) + Sq(Math.Max(0, Math.Abs(y) - ey)) <= r * r;
                    break;
                default:
                    throw new ArgumentException($"MmodDefine: unknown model type {type}");
            }
            if (type != ShapeCircle && type != ShapeArc)
            {
                sizes[MIL.M_WIDTH] = w;
                sizes[MIL.M_HEIGHT] = h;
            }
            if (w <= 0 || h <= 0 || foreground != ForegroundBlack && foreground != ForegroundWhite)
            {
                throw new ArgumentException("MmodDefine: bad shape size or foreground colour");
            }
            int margin = (int)Math.Ceiling(Math.Max(3, 0.2 * Math.Max(w, h)));
            int sizeX = 2 * ((int)Math.Ceiling(w / 2) + margin) + 1, sizeY = 2 * ((int)Math.Ceiling(h / 2) + margin) + 1;
            double cx = (sizeX - 1) / 2, cy = (sizeY - 1) / 2;
            byte fg = (byte)(foreground == ForegroundWhite ? 255 : 0);
            var pixels = new byte[sizeX * sizeY];
            for (int y = 0; y < sizeY; y++)
            {
                for (int x = 0; x < sizeX; x++)
                {
                    int n = 0;
                    for (int s = 0; s < 16; s++)
                    {
                        n += inside(x - cx + (s % 4 - 1.5) / 4, y - cy + (s / 4 - 1.5) / 4) ? 1 : 0;
                    }
                    pixels[y * sizeX + x] = (byte)Math.Round((255 - fg) + (2 * fg - 255) * n / 16.0);
                }
            }
            var settings = NewSettings(type, 0, 0, cx, cy);
            settings[MIL.M_FOREGROUND_COLOR] = foreground;
            foreach (var size in sizes)
            {
                settings[size.Key] = size.Value;
            }
            var model = new MilModModel(settings, sizeX, sizeY, pixels);
            model.FindEdges();
            return model;
        }

        private static double Sq(double v) => v * v;

        // Edge pixels: cared-for pixels whose grey gradient reaches a third of the strongest one.
        public void FindEdges()
        {
            var magnitude = new double[Pixels.Length];
            for (int y = 0; y < SizeY; y++)
            {
                for (int x = 0; x < SizeX; x++)
                {
                    double gx = Pixel(x + 1, y) - Pixel(x - 1, y), gy = Pixel(x, y + 1) - Pixel(x, y - 1);
                    magnitude[y * SizeX + x] = Care(y * SizeX + x) ? Math.Sqrt(gx * gx + gy * gy) : 0;
                }
            }
            double threshold = Math.Max(16, magnitude.Max() / 3);
            Edges = magnitude.Select(m => m >= threshold).ToArray();
        }

        private byte Pixel(int x, int y) => Pixels[Math.Min(SizeY - 1, Math.Max(0, y)) * SizeX + Math.Min(SizeX - 1, Math.Max(0, x))];
    }
}
