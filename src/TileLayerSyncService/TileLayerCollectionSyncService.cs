/*
 * Sends sync requests to the synchronizer registered for the plugin that owns the layers, keyed by
 * plugin Guid. Only one synchronizer can be registered per plugin. SyncLayers and
 * AddLayerToSyncCollection throw when the owning plugin has none.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.TileLayerSyncService
{
    public class TileLayerCollectionSyncService : ITileLayerCollectionSyncService
    {
        private readonly Dictionary<Guid, ITileLayerCollectionSynchronizer> pluginTileLayerSynchronizers = new Dictionary<Guid, ITileLayerCollectionSynchronizer>();

        public Guid SyncLayers(List<Interfaces.ITileLayer> layersToSync)
        {
            // The first layer checked fixes the plugin, and every later layer must belong to the
            // same plugin, or the whole request throws before any collection is created.
            Guid commonSyncPluginGuid = Guid.Empty;
            foreach (Interfaces.ITileLayer layer in layersToSync)
            {
                if (commonSyncPluginGuid == Guid.Empty)
                {
                    if (!pluginTileLayerSynchronizers.ContainsKey(layer.PluginGuid))
                    {
                        throw new Exception("no synchronizer registered for plugin that owns tile layer " + layer.DisplayName);
                    }
                    commonSyncPluginGuid = layer.PluginGuid;
                }
                else if (layer.PluginGuid != commonSyncPluginGuid)
                {
                    throw new Exception("cannot sync layers from different plugins");
                }
            }
            return pluginTileLayerSynchronizers[commonSyncPluginGuid].CreateNewSyncCollection(layersToSync);
        }

        /// <summary>
        /// The collection id is not checked here; BaseTileLayerCollectionSynchronizer throws if it
        /// does not know the id.
        /// </summary>
        public void AddLayerToSyncCollection(Guid syncCollection, Interfaces.ITileLayer tileLayer)
        {
            if (!pluginTileLayerSynchronizers.ContainsKey(tileLayer.PluginGuid))
            {
                throw new Exception("no synchronizer registered for plugin that owns tile layer " + tileLayer.DisplayName);
            }
            else
            {
                pluginTileLayerSynchronizers[tileLayer.PluginGuid].AddLayerToSyncCollection(syncCollection, tileLayer);
            }
        }

        public void RegisterLayerCollectionSynchronizer(ITileLayerCollectionSynchronizer synchronizer)
        {
            // A second synchronizer for the same plugin is rejected with
            // InvalidEnumArgumentException.
            if (pluginTileLayerSynchronizers.ContainsKey(synchronizer.pluginGuid))
            {
                throw new InvalidEnumArgumentException("tile layer synchronizer already registered for plugin");
            }
            else
            {
                pluginTileLayerSynchronizers.Add(synchronizer.pluginGuid, synchronizer);
            }
        }
    }
}
