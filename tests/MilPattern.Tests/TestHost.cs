/*
 * Gives each test its own recipe folder, set up through Program.Setup, and builds 8-bit grey MIL
 * images from a pixel function. Every image it allocates is kept, so Dispose can free them all
 * before deleting the folder. The assembly attribute makes all tests run one at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Matrox.MatroxImagingLibrary;
using MilPattern.Example;
using Newtonsoft.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MilPattern.Tests
{
    /// <summary>
    /// A fresh recipe folder with the example host set up on it, and grey test images.
    /// </summary>
    public class TestHost : IDisposable
    {
        /// <summary>
        /// A new GUID per instance keeps each host's recipe folder apart from the others.
        /// </summary>
        public string RecipeDir { get; } = Path.Combine(Path.GetTempPath(), "milpattern-" + Guid.NewGuid().ToString("N"));
        private readonly List<MIL_ID> _images = new List<MIL_ID>();

        public TestHost()
        {
            Program.Setup(RecipeDir);
        }

        public static List<TeachEntry> Entries(string json)
        {
            // Every single quote becomes a double quote, so test JSON can't carry a literal single
            // quote inside a value.
            return JsonConvert.DeserializeObject<List<TeachEntry>>(json.Replace('\'', '"'));
        }

        /// <summary>
        /// A grey image whose pixel (x, y) is pixel(x, y).
        /// </summary>
        public MIL_ID Image(int width, int height, Func<int, int, int> pixel)
        {
            var pixels = new byte[width * height];
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // Values outside 0..255 are clamped rather than wrapped: 300 becomes 255 and
                    // −5 becomes 0.
                    pixels[y * width + x] = (byte)Math.Max(0, Math.Min(255, pixel(x, y)));
                }
            }
            MIL_ID image = MIL.M_NULL;
            MIL.MbufAlloc2d(MIL.M_NULL, width, height, MIL.M_UNSIGNED + 8, MIL.M_IMAGE + MIL.M_PROC, ref image);
            MIL.MbufPut(image, pixels);
            _images.Add(image);
            return image;
        }

        public void Dispose()
        {
            // Frees every image this host allocated, then removes the recipe folder with its
            // contents.
            _images.ForEach(MIL.MbufFree);
            if (Directory.Exists(RecipeDir))
            {
                Directory.Delete(RecipeDir, true);
            }
        }
    }
}
