// Stand-in for the host framework's imaging library (Rendario.Imaging): a raw image in memory, the
// RIPL conversions and geometry used on it, and TIFF file reading and writing, done with OpenCvSharp.
using System;
using OpenCvSharp;

namespace Rendario.Imaging
{
    /// <summary>Pixels in memory, as read from a file or made by RIPL.</summary>
    public class RawImage : IDisposable
    {
        public enum Encoding { Grayscale }

        internal RawImage(Mat pixels)
        {
            Pixels = pixels;
        }

        internal Mat Pixels { get; }

        public int Width => Pixels.Cols;
        public int Height => Pixels.Rows;
        public int BitDepth => Pixels.Depth() == MatType.CV_16U ? 16 : 8;

        public void Dispose() => Pixels.Dispose();
    }

    public class RIPL
    {
        public RiplConversions Conversions { get; } = new RiplConversions();
        public RiplGeometric Geometric { get; } = new RiplGeometric();
    }

    public class RiplConversions
    {
        /// <summary>One grey channel of bitDepth bits (8 or 16), values scaled between the depths.</summary>
        public RawImage Recode(RawImage image, int bitDepth, RawImage.Encoding encoding)
        {
            using (var gray = new Mat())
            {
                if (image.Pixels.Channels() > 1)
                    Cv2.CvtColor(image.Pixels, gray, image.Pixels.Channels() == 4 ? ColorConversionCodes.BGRA2GRAY : ColorConversionCodes.BGR2GRAY);
                else
                    image.Pixels.CopyTo(gray);
                var recoded = new Mat();
                double scale = bitDepth == image.BitDepth ? 1 : bitDepth == 16 ? 257 : 1 / 257.0;
                gray.ConvertTo(recoded, bitDepth == 16 ? MatType.CV_16U : MatType.CV_8U, scale);
                return new RawImage(recoded);
            }
        }
    }

    public class RiplGeometric
    {
        public RawImage Scale(RawImage image, System.Drawing.Size size)
        {
            var scaled = new Mat();
            Cv2.Resize(image.Pixels, scaled, new Size(size.Width, size.Height), 0, 0, InterpolationFlags.Area);
            return new RawImage(scaled);
        }
    }
}

namespace Rendario.Imaging.IO
{
    public class TiffFileReader : IDisposable
    {
        private readonly string path;

        public TiffFileReader(string path)
        {
            this.path = path;
        }

        /// <summary>The file's pixels at their own depth.</summary>
        public RawImage Read()
        {
            var pixels = Cv2.ImRead(path, ImreadModes.Unchanged);
            if (pixels.Empty())
                throw new System.IO.FileLoadException("Cannot read TIFF file " + path);
            return new RawImage(pixels);
        }

        public void Dispose()
        {
        }
    }

    public class TiffFileWriter : IDisposable
    {
        private readonly string path;

        public TiffFileWriter(string path)
        {
            this.path = path;
        }

        public void Write(RawImage image)
        {
            if (!Cv2.ImWrite(path, image.Pixels, new ImageEncodingParam(ImwriteFlags.TiffCompression, 1)))
                throw new System.IO.IOException("Cannot write TIFF file " + path);
        }

        public void Dispose()
        {
        }
    }
}
