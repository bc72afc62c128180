// Stand-in for the Maps common library's image buffer (Maps.Common.Utils.ImageBuffer): the pixels of a
// WPF bitmap copied into memory, read as intensities.
using System;

namespace Maps.Common.Utils
{
    public class ImageBuffer
    {
        private readonly byte[] pixels;
        private readonly int stride;
        private readonly int bitsPerPixel;

        private ImageBuffer(byte[] pixels, int width, int height, int stride, int bitsPerPixel)
        {
            this.pixels = pixels;
            Width = width;
            Height = height;
            this.stride = stride;
            this.bitsPerPixel = bitsPerPixel;
        }

        public int Width { get; }
        public int Height { get; }

        public static ImageBuffer FromBitmapSource(System.Windows.Media.Imaging.BitmapSource source)
        {
            int bitsPerPixel = source.Format.BitsPerPixel;
            int stride = (source.PixelWidth * bitsPerPixel + 7) / 8;
            var pixels = new byte[stride * source.PixelHeight];
            source.CopyPixels(pixels, stride, 0);
            return new ImageBuffer(pixels, source.PixelWidth, source.PixelHeight, stride, bitsPerPixel);
        }

        /// <summary>A grey value: 8 or 16 bits as stored, 16-bit samples of colour pixels averaged, 8-bit samples (BGR) averaged.</summary>
        public int GetIntensity(int x, int y)
        {
            int offset = y * stride + x * bitsPerPixel / 8;
            switch (bitsPerPixel)
            {
                case 8: return pixels[offset];
                case 16: return BitConverter.ToUInt16(pixels, offset);
                case 48:
                case 64: return (BitConverter.ToUInt16(pixels, offset) + BitConverter.ToUInt16(pixels, offset + 2) + BitConverter.ToUInt16(pixels, offset + 4)) / 3;
                default: return (pixels[offset] + pixels[offset + 1] + pixels[offset + 2]) / 3;
            }
        }
    }
}
