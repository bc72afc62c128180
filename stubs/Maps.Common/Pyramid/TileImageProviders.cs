// Stand-in for the host's tile image providers and bitmap cache (Maps.Common.Pyramid): where a
// pyramid's full-resolution image lies on disk. A multi-channel pyramid keeps one data folder per time
// frame, plane and channel ("T000-Z001-CH2/data"); a single pyramid one data folder. Images are read
// once into the cache.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Maps.Common.Pyramid
{
    public interface ITileImageProvider
    {
        /// <summary>The full-resolution image, or null while none is stored.</summary>
        Bitmap LoadImage();
    }

    /// <summary>Bitmaps read from files, kept by path; a file is read once and not held open.</summary>
    public class PerseusBitmapCache
    {
        private readonly Dictionary<string, Bitmap> bitmaps = new Dictionary<string, Bitmap>();

        internal static PerseusBitmapCache Shared { get; } = new PerseusBitmapCache();

        public Bitmap Get(string path)
        {
            path = Path.GetFullPath(path);
            lock (bitmaps)
            {
                var written = File.GetLastWriteTimeUtc(path);
                if (!bitmaps.TryGetValue(path, out var bitmap) || (DateTime)bitmap.Tag != written)
                {
                    using (var stream = new MemoryStream(File.ReadAllBytes(path)))
                    using (var image = new Bitmap(stream))
                        bitmap = new Bitmap(image);
                    bitmap.Tag = written;
                    bitmaps[path] = bitmap;
                }
                return bitmap;
            }
        }
    }

    /// <summary>The image in one data folder, given in Format when one is set.</summary>
    public class PerseusTileImageProvider : ITileImageProvider
    {
        public PerseusTileImageProvider(string dataFolder, Size tileSize, string tilePathTemplate, PerseusBitmapCache cache, bool readOnly)
        {
            DataFolder = dataFolder;
            TileSize = tileSize;
            TilePathTemplate = tilePathTemplate;
            Cache = cache ?? PerseusBitmapCache.Shared;
            ReadOnly = readOnly;
        }

        public string DataFolder { get; }
        public Size TileSize { get; }
        public string TilePathTemplate { get; }
        public PerseusBitmapCache Cache { get; }
        public bool ReadOnly { get; }
        public PixelFormat Format { get; set; }

        public Bitmap LoadImage()
        {
            var file = Directory.Exists(DataFolder) ? Directory.GetFiles(DataFolder, TilePathTemplate).OrderBy(f => f).FirstOrDefault() : null;
            if (file == null)
                return null;
            var image = Cache.Get(file);
            return Format == 0 || Format == image.PixelFormat ? image : image.Clone(new Rectangle(Point.Empty, image.Size), Format);
        }
    }

    /// <summary>A pyramid folder with a data folder per time frame, plane and channel.</summary>
    public class MultiChannelTileImageProvider : ITileImageProvider
    {
        public MultiChannelTileImageProvider(string pyramidFolder)
        {
            PyramidFolder = pyramidFolder;
        }

        public string PyramidFolder { get; }

        public static string GetDataFolderName(int timeFrame, int zPlane, int channel) =>
            Path.Combine(string.Format("T{0:D3}-Z{1:D3}-CH{2:D1}", timeFrame, zPlane, channel), "data");

        /// <summary>True when the folder is laid out this way.</summary>
        public static bool Holds(string pyramidFolder) => Directory.Exists(Path.Combine(pyramidFolder, GetDataFolderName(0, 0, 0)));

        public string GetImageFile(int timeFrame, int zPlane, int channel)
        {
            var folder = Path.Combine(PyramidFolder, GetDataFolderName(timeFrame, zPlane, channel));
            return Directory.Exists(folder) ? Directory.GetFiles(folder, ImagePyramid.DefaultTilePathTemplate).OrderBy(f => f).FirstOrDefault() : null;
        }

        /// <summary>The pixel format of the images on disk, read from the first one.</summary>
        public PixelFormat DiskPixelFormat
        {
            get
            {
                var image = LoadImage();
                return image?.PixelFormat ?? PixelFormat.Undefined;
            }
        }

        /// <summary>The first time frame's, plane's and channel's image.</summary>
        public Bitmap LoadImage()
        {
            var file = GetImageFile(0, 0, 0);
            return file == null ? null : PerseusBitmapCache.Shared.Get(file);
        }
    }
}
