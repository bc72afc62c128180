/*
 * Immutable record of one stitched tile: its grid row and column, its aligned position in the
 * stitched image and its image size, all fixed at construction.
 */
using System.Drawing;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Stitching
{
    public class StitchedTileInfo : IStitchedTileInfo
    {
        public int Row { get; }

        public int Column { get; }

        public PointF StitchedPosition { get; }

        public Size ImageSize { get; }

        public StitchedTileInfo(int row, int column, PointF stitchedPosition, Size imageSize)
        {
            Row = row;
            Column = column;
            StitchedPosition = stitchedPosition;
            ImageSize = imageSize;
        }
    }
}
