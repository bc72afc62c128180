/*
 * Dispatches tile layer creation and copying to delegates registered per plugin GUID. Plugins
 * register a create handler and a copy handler under a GUID. CreateTileLayer and
 * CreateCopyOfTileLayer look the delegate up and invoke it, returning its layer, and throw when no
 * delegate is registered for that GUID.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class TileLayerCreationService : ITileLayerCreationService
    {
        Dictionary<Guid, Func<TileLayerCreationParameters, ITileLayer>> tilesetCreationActions = new Dictionary<Guid, Func<TileLayerCreationParameters, ITileLayer>>();
        Dictionary<Guid, Func<TileCopyParameters, ITileLayer, ITileLayer>> tilesetCopyActions = new Dictionary<Guid, Func<TileCopyParameters, ITileLayer, ITileLayer>>();
        Dictionary<Guid, Action<ITileLayer, List<ITileLayer>, AcquisitionParameterCopyOptions>> tilesetCopyParametersActions = new Dictionary<Guid, Action<ITileLayer, List<ITileLayer>, AcquisitionParameterCopyOptions>>();

        public ITileLayer CreateTileLayer(TileLayerCreationParameters parameters)
        {
            // Creation is keyed by the GUID of the parameters' TileLayerManager. Copying is keyed
            // by TileLayerCopyPluginGuid from the copy parameters instead.
            if (!tilesetCreationActions.ContainsKey(parameters.TileLayerManager.PluginGuid))
            {
                throw new Exception("Missing tile set creation action");
            }

            // The returned layer is whatever the registered delegate produces, and any exception
            // it throws propagates to the caller.
            return tilesetCreationActions[parameters.TileLayerManager.PluginGuid](parameters);
        }

        public ITileLayer CreateCopyOfTileLayer(TileCopyParameters parameters, ITileLayer layerToCopy)
        {
            if (!tilesetCopyActions.ContainsKey(parameters.TileLayerCopyPluginGuid))
            {
                throw new Exception("Missing tile set creation action");
            }

            return tilesetCopyActions[parameters.TileLayerCopyPluginGuid](parameters, layerToCopy);
        }

        public void RegisterTileCreateHandler(Guid microscopePluginGuid, Func<TileLayerCreationParameters, ITileLayer> createTileLayerCall)
        {
            // The indexer assignment replaces an earlier handler for the same GUID instead of
            // throwing, so the last registration wins; the same holds for copy handlers.
            tilesetCreationActions[microscopePluginGuid] = createTileLayerCall;
        }

        public void RegisterTileCopyHandler(Guid microscopePluginGuid, Func<TileCopyParameters, ITileLayer, ITileLayer> copyTileLayerCall)
        {
            tilesetCopyActions[microscopePluginGuid] = copyTileLayerCall;
        }
    }
}
