// Stand-in for the Maps common library's ZENVETO image matrix (Maps.Common.Utils.ZenvetoImageMatrix): a
// grid of tile images by row, column, plane, channel and time frame, its channels, and the values the
// ZENVETO reader reads into them.
using System;
using System.Collections.Generic;
using System.Windows.Media;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Common.Utils.ZenvetoImageMatrix
{
    public class ZenvetoImageMatrix
    {
        private readonly List<ZenvetoMatrixImage> images = new List<ZenvetoMatrixImage>();

        public ZenvetoImageMatrix(string name, Guid guid)
        {
            Name = name;
            Guid = guid;
        }

        public string Name { get; }
        public Guid Guid { get; }
        public bool Visible { get; set; }
        public Angle Rotation { get; set; }
        public Length TileWidth { get; set; }
        public Length TileHeight { get; set; }
        public int TilePixelWidth { get; set; }
        public int TilePixelHeight { get; set; }
        public List<ZenvetoMatrixChannel> Channels { get; } = new List<ZenvetoMatrixChannel>();

        /// <summary>In the order they were added.</summary>
        public IReadOnlyList<ZenvetoMatrixImage> Images => images;

        public void AddImage(ZenvetoMatrixImage image) => images.Add(image);
    }

    public class ZenvetoMatrixChannel
    {
        public ZenvetoMatrixChannel(ZenvetoImageMatrix matrix, string name, Guid guid)
        {
            Matrix = matrix;
            Name = name;
            Guid = guid;
        }

        public ZenvetoImageMatrix Matrix { get; }
        public string Name { get; }
        public Guid Guid { get; }
        public bool Visible { get; set; }
        public Color Color { get; set; }
        /// <summary>The bits the camera gave, when known.</summary>
        public int? CameraRangeBits { get; set; }
        public bool IsAdditive { get; set; }
        public PixelFormat PixelFormat { get; set; }
    }

    public class ZenvetoMatrixImage
    {
        public ZenvetoMatrixImage(ZenvetoImageMatrix matrix, Guid guid)
        {
            Matrix = matrix;
            Guid = guid;
        }

        public ZenvetoImageMatrix Matrix { get; }
        public Guid Guid { get; }
        public ZenvetoMatrixIndex Index { get; set; }
        public ZenvetoPosition Position { get; set; }
        public string ImageFilePath { get; set; }
        public DateTime AcquisitionTime { get; set; }
    }

    public class ZenvetoMatrixIndex
    {
        public ZenvetoMatrixIndex(int row, int column, int plane, int channel, int timeFrame)
        {
            Row = row;
            Column = column;
            Plane = plane;
            Channel = channel;
            TimeFrame = timeFrame;
        }

        public int Row { get; }
        public int Column { get; }
        public int Plane { get; }
        public int Channel { get; }
        public int TimeFrame { get; }
    }

    public class ZenvetoPosition
    {
        public ZenvetoPosition(Position stagePosition)
        {
            StagePosition = stagePosition;
        }

        public Position StagePosition { get; }
    }

    /// <summary>Display settings stored for a matrix channel; null leaves the channel's own value.</summary>
    public class ZenvetoMatrixChannelPostprocessing
    {
        public ZenvetoMatrixChannelPostprocessing(Guid matrixChannelGuid)
        {
            MatrixChannelGuid = matrixChannelGuid;
        }

        public Guid MatrixChannelGuid { get; }
        public double? Gamma { get; set; }
        public double? Opacity { get; set; }
        public double? HistogramMin { get; set; }
        public double? HistogramMax { get; set; }
        public Color? ColorOverride { get; set; }
        public bool? AdditiveOverride { get; set; }
    }
}
