/*
 * Exposes a validation manager's per-tileset errors to plugins. It relays the manager's
 * TileLayersErrorsChanged as ValidationChanged, with this service as the sender, and reads errors
 * from the manager's ErrorsByTilesets by tileset GUID.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;

namespace Maps.Plugins.Services
{
    public class TileLayerValidationService : ITileLayerValidationService
    {
        ITileLayerValidationManager layerValidationManager;
        public event EventHandler ValidationChanged;

        public TileLayerValidationService(ITileLayerValidationManager layerValidationManager)
        {
            this.layerValidationManager = layerValidationManager;
            // The subscription is made once here, so ValidationChanged can fire from the moment
            // the service is constructed.
            this.layerValidationManager.TileLayersErrorsChanged += LayerValidationManager_TileLayersErrorsChanged;
        }

        private void LayerValidationManager_TileLayersErrorsChanged(object sender, EventArgs e)
        {
            NotifyValidationChanged();
        }

        public List<IValidationError> GetErrors(Guid tilesetGuid)
        {
            if (!layerValidationManager.ErrorsByTilesets.ContainsKey(tilesetGuid))
            {
                // A tileset with no entry yields null, not an empty list, so callers must check
                // for null.
                return null;
            }
            return layerValidationManager.ErrorsByTilesets[tilesetGuid];
        }

        private void NotifyValidationChanged()
        {
            ValidationChanged?.Invoke(this, new EventArgs());
        }
    }
}
