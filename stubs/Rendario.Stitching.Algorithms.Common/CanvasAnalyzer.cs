// Stand-in for the host framework's stitching canvas analysis (Rendario.Stitching.Algorithms.Common):
// the area that the stitched tiles of a tile set cover.
using System;
using System.Drawing;
using Rendario.Stitching.Types;

namespace Rendario.Stitching.Algorithms.Common
{
    public class CanvasAnalyzer
    {
        private readonly TileSet tileSet;

        public CanvasAnalyzer(TileSet tileSet)
        {
            this.tileSet = tileSet;
        }

        /// <summary>The smallest rectangle holding every tile that has a stitched position; empty when none has.</summary>
        public Rectangle GetFullStitchingArea()
        {
            var area = Rectangle.Empty;
            foreach (var tile in tileSet.Tiles)
            {
                if (tile == null || !tile.HasPosition)
                    continue;
                var position = tile.PositioningDetails.AlignedPosition;
                var tileArea = new Rectangle((int)Math.Floor(position.X), (int)Math.Floor(position.Y), tile.ImageSize.Width, tile.ImageSize.Height);
                area = area.IsEmpty ? tileArea : Rectangle.Union(area, tileArea);
            }
            return area;
        }
    }
}
