// Stand-in for the Maps common library's histograms (Maps.Common.ImageAnalysis): a histogram of pixel
// intensities, and the calculators that fill one from the first channel image of an image pyramid or
// from a large image's file.
using System;
using System.Drawing;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Common.ImageAnalysis
{
    public class Histogram : IHistogram
    {
        public Histogram(int maxValue)
        {
            Bins = new long[maxValue + 1];
        }

        public long[] Bins { get; }

        public void Add(int value)
        {
            Bins[Math.Min(Math.Max(value, 0), Bins.Length - 1)]++;
        }

        public Histogram Clone()
        {
            var clone = new Histogram(Bins.Length - 1);
            Bins.CopyTo(clone.Bins, 0);
            return clone;
        }

        /// <summary>The largest intensity the image's pixels can have.</summary>
        public ushort MaxPixelIntensity { get; set; }

        /// <summary>Bins for every 16-bit value up to maxValue.</summary>
        public static Histogram Create16Bit(int maxValue) => new Histogram(maxValue) { MaxPixelIntensity = (ushort)maxValue };

        /// <summary>Bins for every 8-bit value up to maxValue.</summary>
        public static Histogram Create8Bit(int maxValue) => new Histogram(maxValue) { MaxPixelIntensity = (ushort)maxValue };
    }

    /// <summary>Adds the pixels of image buffers to a histogram.</summary>
    public class ImageHistogramCalculator
    {
        private IHistogram histogram;

        public void Initialize(IHistogram histogram)
        {
            this.histogram = histogram;
        }

        public void AddBitmapBuffer(Maps.Common.Utils.ImageBuffer buffer)
        {
            for (int y = 0; y < buffer.Height; y++)
                for (int x = 0; x < buffer.Width; x++)
                    histogram.Add(buffer.GetIntensity(x, y));
        }
    }

    public class ImagePyramidHistogramCalculator : BackgroundProcess
    {
        private ImagePyramid pyramid;
        private IHistogram histogram;

        public void Initialize(ImagePyramid pyramid, IHistogram histogram)
        {
            this.pyramid = pyramid;
            this.histogram = histogram;
        }

        /// <summary>Adds the grey value of every pixel of the pyramid's image (its first channel).</summary>
        protected override void DoWork()
        {
            if (pyramid.ImageSize.IsEmpty)
                return;
            using (var bitmap = pyramid.ReadImage(new Rectangle(pyramid.ImagePos, pyramid.ImageSize)))
            {
                for (int y = 0; y < bitmap.Height; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        histogram.Add((c.R + c.G + c.B) / 3);
                    }
                }
            }
        }
    }

    /// <summary>Fills a histogram from the grey values of a large image's file.</summary>
    public class LargeImageHistogramCalculator : BackgroundProcess
    {
        private LargeImage image;
        private IHistogram histogram;

        public void Initialize(LargeImage image, IHistogram histogram)
        {
            this.image = image;
            this.histogram = histogram;
        }

        /// <summary>Adds the grey value of every pixel, scaled to the image's bit depth; stops when cancelled.</summary>
        protected override void DoWork()
        {
            int scale = image.BitDepth >= 16 ? 257 : 1;
            using (var bitmap = new Bitmap(image.FilePath))
            {
                for (int y = 0; y < bitmap.Height && !CancellationPending; y++)
                {
                    for (int x = 0; x < bitmap.Width; x++)
                    {
                        var c = bitmap.GetPixel(x, y);
                        histogram.Add((c.R + c.G + c.B) / 3 * scale);
                    }
                    ReportProgress(100f * (y + 1) / bitmap.Height);
                }
            }
        }
    }
}
