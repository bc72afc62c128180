/*
 * Builds LayerExporter instances that share one set of tile layer managers. The set is resolved
 * from MapsServices on the first Create call and reused afterwards, or fetched again if that
 * lookup returned null.
 */
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class LayerExporterFactory : ILayerExporterFactory
    {
        private IEnumerable<ITileLayerManager> tileLayerManagerList;

        private IEnumerable<ITileLayerManager> TileLayerManagerList
        {
            get
            {
                return tileLayerManagerList ?? (tileLayerManagerList = MapsServices.GetServices<ITileLayerManager>());
            }
        }

        public ILayerExporter Create()
        {
            return new LayerExporter(TileLayerManagerList);
        }
    }
}
