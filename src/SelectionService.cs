/*
 * Mirrors the selection state held by an ISelectionServiceHandler, looked up through MapsServices,
 * as adapter objects exposed through ISelectionService. Initialize subscribes to the handler's
 * four change events. Each handler rebuilds the matching local list, or the current layer, from
 * the handler's data via Adapters, and raises this service's own event only when something
 * actually changed. Select and clear calls go the other way: they first require a loaded project,
 * then unwrap adapters back to layer or tile data and forward them to the handler. The handler and
 * project service are resolved on every access rather than stored.
 */
using System;
using System.Collections.Generic;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.Data;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;

namespace Maps.Plugins.Services
{
    public class SelectionService : ISelectionService
    {
        #region Construction

        /// <summary>
        /// All lists start empty and the current layer null; they stay that way until Initialize
        /// has run and the handler raises a change event.
        /// </summary>
        public SelectionService()
        {
            selectedLayers = new System.Collections.ObjectModel.ObservableCollection<ILayer>();
            selectedTiles = new System.Collections.Generic.List<ITile>();
            currentLayer = null;
            currentTiles = new System.Collections.Generic.List<ITile>();
        }

        #endregion Construction

        #region Public Method

        /// <summary>
        /// Must run before the service reflects any selection. This class never removes these
        /// subscriptions, so calling it again adds a second set of handlers.
        /// </summary>
        public void Initialize()
        {
            SelectionServiceHandler.CurrentLayerChanged += new EventHandler(SelectionHandler_CurrentLayerChanged);
            SelectionServiceHandler.CurrentTilesChanged += new EventHandler(SelectionHandler_CurrentTilesChanged);
            SelectionServiceHandler.SelectedLayersChanged += new EventHandler(SelectionHandler_SelectedLayersChanged);
            SelectionServiceHandler.SelectedTilesChanged += new EventHandler(SelectionHandler_SelectedTilesChanged);
        }

        #endregion

        #region Private Methods

        private void SelectionHandler_CurrentLayerChanged(object sender, EventArgs e)
        {
            // The setter raises CurrentLayerChanged only when the new adapter differs from the
            // stored one.
            CurrentLayer = Adapters.CreateAdapter(SelectionServiceHandler.CurrentLayer);
        }

        private void SelectionHandler_CurrentTilesChanged(object sender, EventArgs e)
        {
            RefreshCurrentTiles();
        }

        private void SelectionHandler_SelectedLayersChanged(object sender, EventArgs e)
        {
            RefreshSelectedLayers();
        }

        private void SelectionHandler_SelectedTilesChanged(object sender, EventArgs e)
        {
            RefreshSelectedTiles();
        }
        #endregion
        /// <summary>
        /// Resolved on each read; CurrentProject uses a null-conditional access, so a missing
        /// service counts as no project.
        /// </summary>
        private IProjectService projectService
        {
            get
            {
                return MapsServices.GetService<IProjectService>();
            }
        }

        #region ISelectionService Implementation

        public void SelectLayer(ILayer layer)
        {
            CheckAvailability();
            // Layer selection is always forwarded with append set to false.
            SelectionServiceHandler.Select(Adapters.GetLayerForAdapter(layer), false);
        }

        public ILayerGroup SelectParentLayer(ILayer layer)
        {
            CheckAvailability();
            // Returns the adapter for whatever the handler reports as the selected parent,
            // converting its result back through Adapters.
            return Adapters.CreateAdapter(SelectionServiceHandler.SelectParent(Adapters.GetLayerForAdapter(layer)));
        }

        public void SelectTile(ITile tile, bool append)
        {
            CheckAvailability();
            SelectionServiceHandler.Select(Adapters.GetTileForAdapter(tile), append);
        }

        public void SelectTiles(IEnumerable<ITile> tiles, bool append)
        {
            CheckAvailability();
            // Every tile is unwrapped first so the handler receives the whole set in a single
            // Select call.
            List<TileData> tileData = new List<TileData>();
            foreach (ITile t in tiles)
            {
                tileData.Add(Adapters.GetTileForAdapter(t));
            }
            SelectionServiceHandler.Select(tileData, append);
        }

        public void ClearSelectedTiles()
        {
            CheckAvailability();
            SelectionServiceHandler.ClearSelectedTiles();
        }

        public IList<ILayer> SelectedLayers
        {
            // Returns a copy, so callers cannot change the internal list and the copy does not
            // follow later refreshes.
            get { return new List<ILayer>(selectedLayers); }
        }

        public IList<ITile> SelectedTiles
        {
            get { return new List<ITile>(selectedTiles); }
        }

        public ILayer CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            private set
            {
                // ILayer is an interface, so this is a reference comparison; assigning the same
                // instance raises no event.
                if (currentLayer != value)
                {
                    currentLayer = value;
                    OnCurrentLayerChanged();
                }
            }
        }

        public IList<ITile> CurrentTiles
        {
            get { return new List<ITile>(currentTiles); }
        }

        public event EventHandler CurrentLayerChanged;

        public event EventHandler CurrentTilesChanged;

        public event EventHandler SelectedLayersChanged;

        public event EventHandler SelectedTilesChanged;

        #endregion ISelectionService Implementation

        #region Private Methods

        /// <summary>
        /// Two-phase sync with the handler. Example: local [A, B] and handler [B, C] gives: A
        /// removed, C added, B kept, and SelectedLayersChanged raised once.
        /// </summary>
        private void RefreshSelectedLayers()
        {
            bool changed = false;

            var layers = SelectionServiceHandler.SelectedLayers;
            List<ILayer> delLayers = new List<ILayer>();

            foreach (ILayer l in selectedLayers)
            {
                // Destroyed adapters are dropped without looking at the handler's list.
                if (l.IsDestroyed)
                {
                    delLayers.Add(l);
                }
                else
                {
                    // Throws InvalidCastException if a stored entry is not a LayerAdapter.
                    if (!layers.Contains(((Data.Layers.Adapters.LayerAdapter)l).Layer))
                    {
                        delLayers.Add(l);
                    }
                }
            }

            // Removals are applied after the scan because removing from selectedLayers while
            // enumerating it would throw.
            foreach (ILayer l in delLayers)
            {
                selectedLayers.Remove(l);
                changed = true;
            }

            foreach (var l in layers)
            {
                ILayer adapter = Adapters.CreateAdapter(l);
                // Contains uses the adapter's equality; if the handler reports the same layer
                // twice, the second adapter is added only if it does not compare equal to the
                // first.
                if (!selectedLayers.Contains(adapter))
                {
                    selectedLayers.Add(adapter);
                    changed = true;
                }
            }

            if (changed)
            {
                OnSelectedLayersChanged();
            }
        }

        /// <summary>
        /// Same two-phase sync as RefreshSelectedLayers, applied to selected tiles. Stored entries
        /// are cast to TileAdapter and matched by their TileData.
        /// </summary>
        private void RefreshSelectedTiles()
        {
            bool changed = false;

            var tiles = SelectionServiceHandler.SelectedTiles;
            List<ITile> delTiles = new List<ITile>();

            foreach (ITile t in selectedTiles)
            {
                if (t.IsDestroyed)
                {
                    delTiles.Add(t);
                }
                else
                {
                    if (!tiles.Contains(((Data.Layers.Adapters.TileAdapter)t).TileData))
                    {
                        delTiles.Add(t);
                    }
                }
            }
            foreach (ITile t in delTiles)
            {
                selectedTiles.Remove(t);
                changed = true;
            }
            foreach (var t in tiles)
            {
                ITile adapter = Adapters.CreateAdapter(t);
                if (!selectedTiles.Contains(adapter))
                {
                    selectedTiles.Add(adapter);
                    changed = true;
                }
            }
            if (changed)
            {
                OnSelectedTilesChanged();
            }
        }

        /// <summary>
        /// Same sync again, applied to the handler's current tiles; it raises CurrentTilesChanged
        /// instead.
        /// </summary>
        private void RefreshCurrentTiles()
        {
            bool changed = false;

            var tiles = SelectionServiceHandler.CurrentTiles;
            List<ITile> delTiles = new List<ITile>();

            foreach (ITile t in currentTiles)
            {
                if (t.IsDestroyed)
                {
                    delTiles.Add(t);
                }
                else
                {
                    if (!tiles.Contains(((Data.Layers.Adapters.TileAdapter)t).TileData))
                    {
                        delTiles.Add(t);
                    }
                }
            }
            foreach (ITile t in delTiles)
            {
                currentTiles.Remove(t);
                changed = true;
            }
            foreach (var t in tiles)
            {
                ITile adapter = Adapters.CreateAdapter(t);
                if (!currentTiles.Contains(adapter))
                {
                    currentTiles.Add(adapter);
                    changed = true;
                }
            }
            if (changed)
            {
                OnCurrentTilesChanged();
            }
        }

        private void CheckAvailability()
        {
            // Null when either the project service is missing or it has no current project.
            if (CurrentProject == null)
            {
                // A plain Exception is thrown, so callers cannot catch a narrower type for this
                // case.
                throw new Exception("Service not available. No project loaded.");
            }
        }

        private void OnCurrentLayerChanged()
        {
            // The null-conditional invoke makes raising the event a no-op when nobody has
            // subscribed.
            CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnCurrentTilesChanged()
        {
            CurrentTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnSelectedLayersChanged()
        {
            SelectedLayersChanged?.Invoke(this, EventArgs.Empty);
        }

        private void OnSelectedTilesChanged()
        {
            SelectedTilesChanged?.Invoke(this, EventArgs.Empty);
        }

        #endregion Private Methods

        #region Properties

        /// <summary>
        /// Looked up on every access, so each refresh reads from whichever handler MapsServices
        /// returns at that moment.
        /// </summary>
        private ISelectionServiceHandler SelectionServiceHandler
        {
            get { return MapsServices.GetService<ISelectionServiceHandler>(); }
        }

        private PerseusProject CurrentProject
        {
            get { return projectService?.CurrentProject; }
        }

        #endregion

        #region Fields

        /// <summary>
        /// readonly fixes the list instances only; their contents change in the Refresh methods.
        /// </summary>
        private readonly IList<ILayer> selectedLayers;
        private readonly IList<ITile> selectedTiles;
        private IList<ITile> currentTiles;

        private ILayer currentLayer;

        #endregion Fields
    }
}
