// Stand-in for the Maps common library's image file helper (Maps.Common.Utils.ImageFileHelper): opens
// an image file with System.Drawing and reports its size in pixels.
using System;
using System.Drawing;

namespace Maps.Common.Utils
{
    public partial class ImageFileHelper : IDisposable
    {
        public ImageFileHelper()
        {
        }

        public ImageFileHelper(string path)
        {
            OpenImageFile(path, false);
        }

        public string FilePath { get; private set; }
        public int PixelWidth { get; private set; }
        public int PixelHeight { get; private set; }

        /// <summary>Reads the file's size; no other reader than System.Drawing is offered, whatever useBioFormats says.</summary>
        public void OpenImageFile(string path, bool useBioFormats)
        {
            using (var image = Image.FromFile(path))
            {
                FilePath = path;
                PixelWidth = image.Width;
                PixelHeight = image.Height;
            }
        }

        public void Dispose()
        {
        }
    }
}
