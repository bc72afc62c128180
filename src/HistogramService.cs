/*
 * Adapts histogram work for plugins. SetMaxPixelIntensity sets the value on the channel's
 * histogram from the Rendario histogram service, fetching or creating it there. CreateHistogram
 * picks an 8- or 16-bit histogram from the image's pixel format and fills it through an
 * ImageHistogramCalculator.
 */
using Rendario.Applications.Perseus.Project;
using Maps.Common.ImageAnalysis;
using Maps.Common.Services;
using Maps.Common.Utils;
using Maps.Plugins.Interfaces;
using System;
using System.Windows.Media.Imaging;

namespace Maps.Plugins.Services
{
    public class HistogramService : IHistogramService
    {
        private Rendario.Applications.Perseus.Interfaces.IHistogramService histogramService => MapsServices.GetService<Rendario.Applications.Perseus.Interfaces.IHistogramService>();
        public void SetMaxPixelIntensity(Guid channelGuid, ushort maxPixelIntensity)
        {
            this.histogramService.GetOrCreateHistogram(channelGuid).MaxPixelIntensity = maxPixelIntensity;
        }

        public IHistogram CreateHistogram(BitmapSource sourceImage)
        {
            // A null image returns null. Bits per channel is BitsPerPixel divided by the mask
            // count; for example, Gray16 gives 16 / 1 and Rgb48 gives 48 / 3, both 16.
            if (sourceImage == null) return null;
            // A format with 16 or more bits per channel gets the 16-bit histogram with range up to
            // 65535; others, such as 24- or 32-bit color of 8 bits per channel, get 8-bit up to 255.
            var histogram = sourceImage.Format.BitsPerPixel / sourceImage.Format.Masks.Count >= 16 ? Histogram.Create16Bit(ushort.MaxValue) : Histogram.Create8Bit(byte.MaxValue);
            var histogramCalculator = new ImageHistogramCalculator();
            // Initialize binds the calculator to the histogram before the buffer is added, so the
            // histogram returned is the one the calculator worked on.
            histogramCalculator.Initialize(histogram);
            var imageBuffer = ImageBuffer.FromBitmapSource(sourceImage);
            histogramCalculator.AddBitmapBuffer(imageBuffer);
            return histogram;
        }

        public IHistogram CreateEmpty16BitHistogram()
        {
            return Histogram.Create16Bit(ushort.MaxValue);
        }
        
        public IHistogram CreateEmpty8BitHistogram()
        {
            return Histogram.Create8Bit(byte.MaxValue);
        }
    }
}
