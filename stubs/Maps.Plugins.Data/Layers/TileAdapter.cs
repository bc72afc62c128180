// Stand-in for the plug-in SDK's tile adapter (Maps.Plugins.Data.Layers.Adapters.TileAdapter): a host
// tile as plug-ins see it.
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class TileAdapter : ITile
    {
        public TileAdapter(TileData tileData)
        {
            TileData = tileData;
        }

        public TileData TileData { get; }
        public int Row => TileData.Row;
        public int Column => TileData.Column;
    }
}
