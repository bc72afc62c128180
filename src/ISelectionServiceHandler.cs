/*
 * Declares the selection contract for layers and tiles, extending the selection mode toggle.
 * Layers have a list of selected layers and a single current layer. Tiles have lists of both
 * selected and current tiles. Each of these raises its own changed event, and the current layer
 * also raises a changing event. Single items and sequences can be selected, added or removed.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Project;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public interface ISelectionServiceHandler : ISelectionModeToggle
    {
        IList<ILayer> SelectedLayers { get;}
        event EventHandler SelectedLayersChanged;

        ILayer CurrentLayer { get;}
        event EventHandler CurrentLayerChanged;
        event EventHandler CurrentLayerChanging;

        /// <summary>
        /// expandParents is false when callers leave it out.
        /// </summary>
        void Select(ILayer layerToSelect, bool expandParents = false);

        void Select(IEnumerable<ILayer> layers);
        void AddSelectedLayer(ILayer layer);
        void AddSelectedLayers(IEnumerable<ILayer> layers);

        void RemoveSelectedLayer(ILayer layer);
        void RemoveSelectedLayers(IEnumerable<ILayer> layers);

        ILayerGroup SelectParent(ILayer layer);

        void Select(TileData tileToSelect, bool append);
        void Select(IEnumerable<TileData> tilesToSelect, bool append);

        /// <summary>
        /// Takes the layers to add and the layers to remove in one call rather than two.
        /// </summary>
        void ChangeSelection(IEnumerable<ILayer> toAdd, IEnumerable<ILayer> toRemove);

        IList<TileData> SelectedTiles { get; }
        event EventHandler SelectedTilesChanged;

        IList<TileData> CurrentTiles { get; }
        event EventHandler CurrentTilesChanged;

        void ClearSelectedTiles();
    }
}
