// Stand-in for the Maps common library's histograms (Maps.Common.ImageAnalysis): a histogram of pixel
// intensities, and the calculator that fills one from the first channel image of an image pyramid.
using System;
using System.Drawing;
using Maps.Common.Pyramid;
using Maps.Common.Various;
using Maps.Plugins.Interfaces;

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

        /// <summary>Adds the grey value of every pixel of the pyramid's first channel.</summary>
        protected override void DoWork()
        {
            var file = pyramid.GetChannelImage(0);
            if (file == null)
                return;
            using (var bitmap = new Bitmap(file))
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
}
