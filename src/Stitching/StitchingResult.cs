/*
 * Copies the row, column, aligned position and image size of each tile that has a position out of
 * a stitching data store, and lets callers look up a tile by row and column.
 */
using System.Collections.Generic;
using System.Linq;
using Rendario.Applications.Perseus.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Stitching.Types;

namespace Maps.Plugins.Services.Stitching
{
    public class StitchingResult : IStitchingResult
    {
        private readonly List<IStitchedTileInfo> tileSetStitchedInfo = new List<IStitchedTileInfo>();

        public StitchingResult(StitchingDataStore dataStore)
        {
            foreach (Tile tile in dataStore.TileSet.Tiles)
            {
                if (!tile.HasPosition) continue;
                StitchedTileInfo stitchedInfo = new StitchedTileInfo(tile.Row, tile.Column,
                    tile.PositioningDetails.AlignedPosition, tile.ImageSize);
                tileSetStitchedInfo.Add(stitchedInfo);
            }
        }

        public IStitchedTileInfo GetStitchedTileInfo(int row, int column)
        {
            // Linear search that returns null when no stored tile matches, which includes tiles
            // skipped for having no position.
            return tileSetStitchedInfo.FirstOrDefault(t => t.Column == column && t.Row == row);
        }
    }
}
