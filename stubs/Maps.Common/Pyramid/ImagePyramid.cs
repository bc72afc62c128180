// Stand-in for the host's image pyramid (Maps.Common.Pyramid.ImagePyramid): a layer's pyramid folder
// on disk, one sub-folder per channel ("C" and the channel index) holding the full-resolution image;
// or a pyramid over the image a tile image provider gives. The image is read and cut with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Maps.Common.Pyramid
{
    public class ImagePyramid
    {
        public ImagePyramid(Guid layerGuid, string folder)
        {
            LayerGuid = layerGuid;
            Folder = folder;
        }

        public Guid LayerGuid { get; }
        public string Folder { get; }

        public static string ChannelFolderName(int channelIndex) => "C" + channelIndex;

        /// <summary>The full-resolution image of a channel, or null when the channel has none.</summary>
        public string GetChannelImage(int channelIndex)
        {
            var folder = Path.Combine(Folder, ChannelFolderName(channelIndex));
            return Directory.Exists(folder) ? Directory.GetFiles(folder).OrderBy(f => f).FirstOrDefault() : null;
        }

        /// <summary>The file name pattern of the full-resolution image in a pyramid data folder.</summary>
        public const string DefaultTilePathTemplate = "0.*";

        private readonly ITileImageProvider tileImageProvider;
        private readonly Size? tileSize;
        private readonly Size? imageSize;

        /// <summary>A pyramid whose image the provider gives.</summary>
        public ImagePyramid(Size tileSize, Point imagePos, Size imageSize, ITileImageProvider tileImageProvider)
        {
            this.tileSize = tileSize;
            ImagePos = imagePos;
            this.imageSize = imageSize;
            this.tileImageProvider = tileImageProvider;
        }

        /// <summary>The stand-in keeps one level, a single tile as large as the image.</summary>
        public Size TileSize => tileSize ?? ImageSize;

        public Point ImagePos { get; }

        /// <summary>The full-resolution image's size, Size.Empty while there is none.</summary>
        public Size ImageSize
        {
            get
            {
                if (imageSize.HasValue)
                    return imageSize.Value;
                var image = LoadImage();
                return image?.Size ?? Size.Empty;
            }
        }

        /// <summary>The part rect (in image coordinates, from ImagePos) of the full-resolution image.</summary>
        public Bitmap ReadImage(Rectangle rect)
        {
            var image = LoadImage() ?? throw new FileNotFoundException("The pyramid has no image.", Folder);
            return image.Clone(new Rectangle(rect.X - ImagePos.X, rect.Y - ImagePos.Y, rect.Width, rect.Height), image.PixelFormat);
        }

        /// <summary>The part rect of the image scaled to size, as a WPF bitmap.</summary>
        public System.Windows.Media.Imaging.BitmapSource CopyRect(Rectangle rect, Size size)
        {
            using (var part = ReadImage(rect))
            using (var scaled = new Bitmap(part, size))
            {
                var data = scaled.LockBits(new Rectangle(Point.Empty, size), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                try
                {
                    return System.Windows.Media.Imaging.BitmapSource.Create(size.Width, size.Height, 96, 96,
                        System.Windows.Media.PixelFormats.Bgra32, null, data.Scan0, data.Stride * size.Height, data.Stride);
                }
                finally
                {
                    scaled.UnlockBits(data);
                }
            }
        }

        /// <summary>The provider's image, or the first channel's in the pyramid folder (either layout).</summary>
        private Bitmap LoadImage()
        {
            if (tileImageProvider != null)
                return tileImageProvider.LoadImage();
            var file = GetChannelImage(0) ?? new MultiChannelTileImageProvider(Folder).GetImageFile(0, 0, 0);
            return file == null ? null : PerseusBitmapCache.Shared.Get(file);
        }
    }
}
