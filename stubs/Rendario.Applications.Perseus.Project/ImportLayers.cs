// Stand-in for the host application's image layers that imports make (Rendario.Applications.Perseus.Project):
// the base of image layers, and a large image layer shown from its image file. No class here keeps a WPF-typed field, so that all of them load under Mono.
using System.Drawing;
using System.Drawing.Imaging;
using Rendario.Common.Quantities;
using Sal = Rendario.Applications.SAL;

namespace Rendario.Applications.Perseus.Project
{
    /// <summary>An image placed on the stage.</summary>
    public abstract class ImageLayerBase : MultiChannelVisibleLayer
    {
        public Sal.Position StagePosition { get; set; }
        public Length HorizontalFieldWidth { get; set; }
        public bool IsAligned { get; set; }
    }

    /// <summary>An image too large to load whole, shown through the pyramid made from its file.</summary>
    public class LargeImageLayer : ImageLayerBase
    {
        public enum ImageSource { Staging }

        /// <summary>Starts with one channel, named after nothing but its place.</summary>
        public LargeImageLayer(string imageFilePath)
        {
            DisplayName = System.IO.Path.GetFileNameWithoutExtension(imageFilePath);
            LargeImage = new LargeImage(imageFilePath);
            ChannelDefinitions.Add(new ChannelDefinition("Channel 1"));
        }

        public ImageSource Source { get; set; }
        public LargeImage LargeImage { get; }

        /// <summary>Drops what was read of the image; it is read again from its file when needed.</summary>
        public void UnloadImageContent() => LargeImage.Unload();
    }

    /// <summary>An image file, read on first use.</summary>
    public class LargeImage
    {
        private int? bitDepth;

        public LargeImage(string filePath)
        {
            FilePath = filePath;
        }

        public string FilePath { get; }

        /// <summary>Bits per channel: 16 for 16-bit grey and 48- or 64-bit colour files, else 8.</summary>
        public int BitDepth
        {
            get
            {
                if (bitDepth == null)
                {
                    using (var image = Image.FromFile(FilePath))
                    {
                        var format = image.PixelFormat;
                        bitDepth = format == PixelFormat.Format16bppGrayScale || format == PixelFormat.Format48bppRgb
                            || format == PixelFormat.Format64bppArgb || format == PixelFormat.Format64bppPArgb ? 16 : 8;
                    }
                }
                return bitDepth.Value;
            }
        }

        public void Unload() => bitDepth = null;
    }
}
