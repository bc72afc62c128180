// Stand-in for the host framework's stitching types (Rendario.Stitching.Types): a tile set (the grid
// of tiles with their image size, overlaps and stitched positions) and the registrations measured
// between neighbouring tiles.
using System.Collections.ObjectModel;
using System.Drawing;

namespace Rendario.Stitching.Types
{
    public class TilePositioningDetails
    {
        /// <summary>The tile's top left corner in the stitched image, in pixels.</summary>
        public PointF AlignedPosition { get; set; }
    }

    public class Tile
    {
        public Tile(int column, int row, Size imageSize)
        {
            Column = column;
            Row = row;
            ImageSize = imageSize;
        }

        public int Column { get; }
        public int Row { get; }
        public Size ImageSize { get; }

        /// <summary>Set once the tile has a stitched position.</summary>
        public TilePositioningDetails PositioningDetails { get; set; }

        public bool HasPosition => PositioningDetails != null;
    }

    /// <summary>A grid of tiles, indexed [column, row].</summary>
    public class TileSet
    {
        public TileSet(int columns, int rows, Size tileSize, double overlapX, double overlapY)
        {
            TileSize = tileSize;
            OverlapX = overlapX;
            OverlapY = overlapY;
            Tiles = new Tile[columns, rows];
            for (int c = 0; c < columns; c++)
                for (int r = 0; r < rows; r++)
                    Tiles[c, r] = new Tile(c, r, tileSize);
        }

        public Size TileSize { get; }

        /// <summary>The share of a tile's width (height) that overlaps its neighbour.</summary>
        public double OverlapX { get; }
        public double OverlapY { get; }

        public Tile[,] Tiles { get; }
    }

    /// <summary>The measured position of Tile relative to ReferenceTile, in pixels, and how sure the match is.</summary>
    public class TileRegistration
    {
        public TileRegistration(Tile tile, Tile referenceTile, PointF relativePosition, double score, bool isValid)
        {
            Tile = tile;
            ReferenceTile = referenceTile;
            RelativePosition = relativePosition;
            Score = score;
            IsValid = isValid;
        }

        public Tile Tile { get; }
        public Tile ReferenceTile { get; }
        public PointF RelativePosition { get; }
        public double Score { get; }
        public bool IsValid { get; }

        public override string ToString() =>
            $"[{Tile.Column},{Tile.Row}] to [{ReferenceTile.Column},{ReferenceTile.Row}]: ({RelativePosition.X}, {RelativePosition.Y}) score {Score}{(IsValid ? "" : " invalid")}";
    }

    public class TileRegistrationCollection : Collection<TileRegistration>
    {
    }
}
