// Stand-in for the Matrox Imaging Library: an 8-bit image buffer (1 or 3 planar bands).
using System;
using System.Drawing;

namespace Matrox.MatroxImagingLibrary
{
    internal sealed class MilBuffer
    {
        private readonly byte[][] _planes;
        private readonly int _stride;
        private readonly int _offX;
        private readonly int _offY;

        public MilBuffer(MIL_ID ownerSystem, int bands, int sizeX, int sizeY)
        {
            if (bands != 1 && bands != 3 || sizeX <= 0 || sizeY <= 0)
            {
                throw new ArgumentException($"Unsupported buffer {bands}x{sizeX}x{sizeY}");
            }
            OwnerSystem = ownerSystem;
            Bands = bands;
            SizeX = sizeX;
            SizeY = sizeY;
            _stride = sizeX;
            _planes = new byte[bands][];
            for (int b = 0; b < bands; b++)
            {
                _planes[b] = new byte[sizeX * sizeY];
            }
        }

        // A child views the parent's pixels from (offX, offY).
        public MilBuffer(MilBuffer parent, int offX, int offY, int sizeX, int sizeY)
        {
            if (offX < 0 || offY < 0 || sizeX <= 0 || sizeY <= 0 || offX + sizeX > parent.SizeX || offY + sizeY > parent.SizeY)
            {
                throw new ArgumentException($"Child {offX},{offY} {sizeX}x{sizeY} outside its parent {parent.SizeX}x{parent.SizeY}");
            }
            OwnerSystem = parent.OwnerSystem;
            Bands = parent.Bands;
            SizeX = sizeX;
            SizeY = sizeY;
            _planes = parent._planes;
            _stride = parent._stride;
            _offX = parent._offX + offX;
            _offY = parent._offY + offY;
        }

        public int SizeX { get; }
        public int SizeY { get; }
        public int Bands { get; }
        public MIL_ID OwnerSystem { get; }

        // Pixels the processing is limited to (row-major, SizeX * SizeY); null = the whole buffer.
        public bool[] Region { get; set; }

        // The unturned box of the rectangle the region was made of, when it was made of one.
        public RectangleF? RegionFrame { get; set; }

        public byte Get(int x, int y, int band = 0) => _planes[band][(y + _offY) * _stride + x + _offX];

        public void Set(int x, int y, byte v, int band = 0) => _planes[band][(y + _offY) * _stride + x + _offX] = v;

        // Grey value of a pixel: the pixel itself, or the luminance of a colour pixel.
        public byte Luminance(int x, int y)
        {
            if (Bands == 1)
            {
                return Get(x, y);
            }
            return (byte)Math.Round(0.299 * Get(x, y, 0) + 0.587 * Get(x, y, 1) + 0.114 * Get(x, y, 2));
        }

        // The grey values of all pixels, row after row.
        public byte[] GreyPixels()
        {
            var grey = new byte[SizeX * SizeY];
            for (int i = 0; i < grey.Length; i++)
            {
                grey[i] = Luminance(i % SizeX, i / SizeX);
            }
            return grey;
        }

        public bool InRegion(int x, int y) => Region == null || Region[y * SizeX + x];

        public Rectangle RegionBounds()
        {
            if (Region == null)
            {
                return new Rectangle(0, 0, SizeX, SizeY);
            }
            int minX = SizeX, minY = SizeY, maxX = -1, maxY = -1;
            for (int y = 0; y < SizeY; y++)
            {
                for (int x = 0; x < SizeX; x++)
                {
                    if (Region[y * SizeX + x])
                    {
                        minX = Math.Min(minX, x);
                        maxX = Math.Max(maxX, x);
                        minY = Math.Min(minY, y);
                        maxY = Math.Max(maxY, y);
                    }
                }
            }
            return maxX < 0 ? Rectangle.Empty : Rectangle.FromLTRB(minX, minY, maxX + 1, maxY + 1);
        }

        // Paints one pixel with a MIL colour or grey level (see MIL.cs).
        public void Paint(int x, int y, long color)
        {
            if (Bands == 1)
            {
                Set(x, y, MIL.ColorToGrey(color));
                return;
            }
            for (int b = 0; b < Bands; b++)
            {
                Set(x, y, MIL.ColorBand(color, b), b);
            }
        }
    }
}
