// Stand-in for the Maps common library's image utilities (Maps.Common.Utils.ImageUtilities): reads an
// image file's size and pixel format with System.Drawing.
using System.Drawing;
using DrawingFormat = System.Drawing.Imaging.PixelFormat;

namespace Maps.Common.Utils
{
    public static class ImageUtilities
    {
        /// <summary>False when the file can't be read as an image.</summary>
        public static bool GetImageParameters(string path, ref int width, ref int height, ref System.Windows.Media.PixelFormat pixelFormat)
        {
            try
            {
                using (var image = Image.FromFile(path))
                {
                    width = image.Width;
                    height = image.Height;
                    pixelFormat = ToMediaFormat(image.PixelFormat);
                    return true;
                }
            }
            catch (System.Exception)
            {
                return false;
            }
        }

        private static System.Windows.Media.PixelFormat ToMediaFormat(DrawingFormat format)
        {
            switch (format)
            {
                case DrawingFormat.Format16bppGrayScale: return System.Windows.Media.PixelFormats.Gray16;
                case DrawingFormat.Format8bppIndexed: return System.Windows.Media.PixelFormats.Gray8;
                case DrawingFormat.Format24bppRgb: return System.Windows.Media.PixelFormats.Bgr24;
                case DrawingFormat.Format32bppRgb: return System.Windows.Media.PixelFormats.Bgr32;
                case DrawingFormat.Format48bppRgb: return System.Windows.Media.PixelFormats.Rgb48;
                default: return System.Windows.Media.PixelFormats.Bgra32;
            }
        }
    }
}
