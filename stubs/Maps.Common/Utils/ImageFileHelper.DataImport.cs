// Stand-in for the Maps common library's image file helper (Maps.Common.Utils.ImageFileHelper), the part
// the importers use: an image matrix opened as series of tiles (one per field, each with its planes,
// channels and time frames), and what the helper tells of the open file or matrix. No field holds a
// WPF type, so that the class loads under Mono.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Maps.Common.Utils.LeicaImageMatrix;
using Rendario.Applications.Perseus.Base.Types;
using DrawingFormat = System.Drawing.Imaging.PixelFormat;
using Matrix = System.Windows.Media.Matrix;
using ZenvetoMatrix = Maps.Common.Utils.ZenvetoImageMatrix.ZenvetoImageMatrix;

namespace Maps.Common.Utils
{
    public partial class ImageFileHelper
    {
        /// <summary>A field of a matrix: its size, place and images by plane, channel and time frame.</summary>
        private class Series
        {
            public Length? Width;
            public Length? Height;
            public int PixelWidth;
            public int PixelHeight;
            public Position? Origin;
            public readonly Dictionary<Tuple<int, int, int>, Tuple<string, Position>> Images = new Dictionary<Tuple<int, int, int>, Tuple<string, Position>>();
        }

        /// <summary>Null while a single file is open.</summary>
        private List<Series> series;
        private int currentSeries;
        private int numZPlanes = 1;
        private int numTimeFrames = 1;
        private int numChannels = 1;
        /// <summary>The matrix's WPF pixel format, boxed.</summary>
        private object matrixPixelFormat;
        private Tuple<double, double> filePhysicalSize;

        /// <summary>Each image at plane 0, channel 0 and time frame 0 is a field; the field's other images share its row and column.</summary>
        public void OpenImageMatrix(ZenvetoMatrix matrix)
        {
            series = new List<Series>();
            foreach (var tile in matrix.Images.Where(i => i.Index.Plane == 0 && i.Index.Channel == 0 && i.Index.TimeFrame == 0))
            {
                var field = new Series
                {
                    Width = matrix.TileWidth,
                    Height = matrix.TileHeight,
                    PixelWidth = matrix.TilePixelWidth,
                    PixelHeight = matrix.TilePixelHeight,
                    Origin = tile.Position.StagePosition
                };
                foreach (var image in matrix.Images.Where(i => i.Index.Row == tile.Index.Row && i.Index.Column == tile.Index.Column))
                    field.Images[Tuple.Create(image.Index.Plane, image.Index.Channel, image.Index.TimeFrame)] = Tuple.Create(image.ImageFilePath, image.Position.StagePosition);
                series.Add(field);
            }
            numZPlanes = matrix.Images.Max(i => i.Index.Plane) + 1;
            numTimeFrames = matrix.Images.Max(i => i.Index.TimeFrame) + 1;
            numChannels = matrix.Channels.Count;
            matrixPixelFormat = matrix.Channels[0].PixelFormat;
            Transform = Matrix.Identity;
            CurrentSeries = 0;
        }

        /// <summary>Each indexed image is a field; the field's other images share its field indices.</summary>
        public void OpenImageMatrix(LeicaImageMatrix.LeicaImageMatrix matrix)
        {
            series = new List<Series>();
            foreach (var tile in matrix.IndexedImages)
            {
                var field = new Series
                {
                    Width = tile.Width,
                    Height = tile.Height,
                    PixelWidth = tile.PixelWidth,
                    PixelHeight = tile.PixelHeight,
                    Origin = tile.StagePosition
                };
                foreach (var image in matrix.Images.Where(i => i.XIndex == tile.XIndex && i.YIndex == tile.YIndex))
                    field.Images[Tuple.Create(image.ZIndex, image.CIndex, image.TIndex)] = Tuple.Create(image.ImageFile, image.StagePosition);
                series.Add(field);
            }
            numZPlanes = matrix.Images.Max(i => i.ZIndex) + 1;
            numTimeFrames = matrix.Images.Max(i => i.TIndex) + 1;
            numChannels = matrix.Images.Max(i => i.CIndex) + 1;
            matrixPixelFormat = matrix.IndexedImages[0].PixelFormat;
            Transform = matrix.IndexedImages[0].ImageTransform;
            CurrentSeries = 0;
        }

        /// <summary>The open field of a matrix; a single file has one, 0.</summary>
        public int CurrentSeries
        {
            get => currentSeries;
            set
            {
                currentSeries = value;
                if (series == null)
                    return;
                PixelWidth = series[value].PixelWidth;
                PixelHeight = series[value].PixelHeight;
                FilePath = GetImageFile(value, 0, 0, 0);
            }
        }

        /// <summary>A file's single series and a matrix's fields carry no names of their own.</summary>
        public List<string> SeriesNames => Enumerable.Repeat(string.Empty, series?.Count ?? 1).ToList();

        public int NumZPlanes => series != null ? numZPlanes : 1;
        public int NumTimeFrames => series != null ? numTimeFrames : 1;
        public int NumChannels => series != null ? numChannels : 1;
        public int CurrentZPlane => 0;

        public Matrix Transform { get; private set; } = Matrix.Identity;

        /// <summary>
        /// The physical width: a matrix field's, or a file's from the resolution it records (none when it
        /// records no resolution unit).
        /// </summary>
        public Length? Width => series != null ? series[currentSeries].Width : FilePhysicalSize()?.Item1 is double w ? Length.FromMeters(w) : (Length?)null;

        public Length? Height => series != null ? series[currentSeries].Height : FilePhysicalSize()?.Item2 is double h ? Length.FromMeters(h) : (Length?)null;

        /// <summary>The stage position of a matrix field; a file tells none.</summary>
        public Position? Origin => series?[currentSeries].Origin;

        /// <summary>Neither a file nor a matrix tells a rotation.</summary>
        public Angle? Rotation => null;

        /// <summary>The distance between the first two planes of the field, when both have a Z.</summary>
        public Length? ZPlaneSpacing
        {
            get
            {
                var positions = ImagePlanePositions;
                if (positions == null || NumZPlanes < 2 || positions[0, 0, 0].Z == null || positions[1, 0, 0].Z == null)
                    return null;
                return Length.FromMeters(Math.Abs(positions[1, 0, 0].Z.Value.Meters - positions[0, 0, 0].Z.Value.Meters));
            }
        }

        /// <summary>The stage position of the field's image at [plane, channel, time frame]; null for a file.</summary>
        public Position[,,] ImagePlanePositions
        {
            get
            {
                if (series == null)
                    return null;
                var positions = new Position[NumZPlanes, NumChannels, NumTimeFrames];
                foreach (var image in series[currentSeries].Images)
                    positions[image.Key.Item1, image.Key.Item2, image.Key.Item3] = image.Value.Item2;
                return positions;
            }
        }

        /// <summary>Neither a file nor a matrix here records plane focuses.</summary>
        public Length?[,,] ImagePlaneFocuses => null;

        public System.Windows.Media.PixelFormat PixelFormat =>
            series != null ? (System.Windows.Media.PixelFormat)matrixPixelFormat : ToMediaFormat(FileFormat());

        /// <summary>The image file of a field's plane, channel and time frame (the open file itself for a file), or null.</summary>
        public string GetImageFile(int seriesIndex, int plane, int channel, int timeFrame)
        {
            if (series == null)
                return FilePath;
            series[seriesIndex].Images.TryGetValue(Tuple.Create(plane, channel, timeFrame), out var image);
            return image?.Item1;
        }

        private Tuple<double, double> FilePhysicalSize()
        {
            if (filePhysicalSize == null)
            {
                using (var image = Image.FromFile(FilePath))
                {
                    const int resolutionUnitTag = 0x0128;
                    var unit = image.PropertyIdList.Contains(resolutionUnitTag) ? image.GetPropertyItem(resolutionUnitTag).Value[0] : 0;
                    double metersPerUnit = unit == 2 ? 0.0254 : unit == 3 ? 0.01 : 0;
                    if (metersPerUnit == 0)
                        return null;
                    filePhysicalSize = Tuple.Create(image.Width / image.HorizontalResolution * metersPerUnit, image.Height / image.VerticalResolution * metersPerUnit);
                }
            }
            return filePhysicalSize;
        }

        private DrawingFormat FileFormat()
        {
            using (var image = Image.FromFile(FilePath))
                return image.PixelFormat;
        }

        internal static System.Windows.Media.PixelFormat ToMediaFormat(DrawingFormat format)
        {
            switch (format)
            {
                case DrawingFormat.Format8bppIndexed: return System.Windows.Media.PixelFormats.Indexed8;
                case DrawingFormat.Format16bppGrayScale: return System.Windows.Media.PixelFormats.Gray16;
                case DrawingFormat.Format24bppRgb: return System.Windows.Media.PixelFormats.Bgr24;
                case DrawingFormat.Format32bppRgb: return System.Windows.Media.PixelFormats.Bgr32;
                case DrawingFormat.Format32bppArgb: return System.Windows.Media.PixelFormats.Bgra32;
                case DrawingFormat.Format32bppPArgb: return System.Windows.Media.PixelFormats.Pbgra32;
                case DrawingFormat.Format48bppRgb: return System.Windows.Media.PixelFormats.Rgb48;
                case DrawingFormat.Format64bppArgb: return System.Windows.Media.PixelFormats.Rgba64;
                case DrawingFormat.Format64bppPArgb: return System.Windows.Media.PixelFormats.Prgba64;
                default: return System.Windows.Media.PixelFormats.Default;
            }
        }
    }
}
