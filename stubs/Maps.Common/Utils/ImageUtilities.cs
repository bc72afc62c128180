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

        /// <summary>As the image file helper reads it, an 8-bit indexed (grey) tile counting as Gray8.</summary>
        private static System.Windows.Media.PixelFormat ToMediaFormat(DrawingFormat format) =>
            format == DrawingFormat.Format8bppIndexed ? System.Windows.Media.PixelFormats.Gray8 : ImageFileHelper.ToMediaFormat(format);
    }
}
