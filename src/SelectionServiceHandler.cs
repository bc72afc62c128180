/*
 * Keeps the selected layers, the selected tiles and the current layer of the open project in step
 * with the project's own state, and raises events when any of them change. Initialize subscribes
 * to the project watcher, and the layer tree's selection changes then reach UpdateSelectedLayers.
 * That method edits selectedLayers, moves the project's current layer and attaches
 * SelectedTilesChanged handlers to tile layers. Two tile lists are kept: selectedTiles gathers the
 * selected tiles of every selected tile layer, and currentTiles holds only those of the current
 * layer. All list edits run under selectionLock. ChangeSelection queues the updates made while
 * suppressUpdate is set and applies them in one pass.
 */
using Rendario.Applications.Perseus.HolderManager.LayerProperties;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;
using Maps.Common.Services;
using Maps.Plugins.Interfaces.Services;
using System;
using System.Collections.Generic;
using System.Linq;
using TileLayerResizedEventArgs = Rendario.Applications.Perseus.Project.TileLayerResizedEventArgs;

namespace Maps.Plugins.Services
{
    public class SelectionServiceHandler : ISelectionServiceHandler, ISelectionModeToggle
    {
        /// <summary>
        /// Layers in the order they were added. When the current layer has to be chosen again, the
        /// last entry is used.
        /// </summary>
        private List<ILayer> selectedLayers;
        /// <summary>
        /// Union of the selected tiles of every selected tile layer, each tile once, kept up to
        /// date by the SelectedLayer_SelectedTilesChanged and resize handlers.
        /// </summary>
        private List<TileData> selectedTiles;
        /// <summary>
        /// Backing field for CurrentLayer. Only the setter writes it, so the changing and changed
        /// events always come in pairs.
        /// </summary>
        private ILayer currentLayer;
        /// <summary>
        /// Selected tiles of the current layer only, rebuilt by RefreshCurrentTiles whenever that
        /// layer reports a change.
        /// </summary>
        private List<TileData> currentTiles;

        public SelectionServiceHandler()
        {
            selectedLayers = new List<ILayer>();
            selectedTiles = new List<TileData>();
            currentLayer = null;
            currentTiles = new List<TileData>();
        }

        /// <summary>
        /// Subscribes to the watcher first and then seeds the selection from any project that is
        /// already open, so the current state is captured even if no event ever fires.
        /// </summary>
        public void Initialize(IProjectWatcher projectWatcher)
        {
            projectWatcher.ProjectChanging += ProjectWatcher_ProjectChanging;
            projectWatcher.ProjectChanged += ProjectWatcher_ProjectChanged;
            projectWatcher.LayerTreeSelectedItemChanged += ProjectWatcher_LayerTreeSelectedItemChanged;
            projectWatcher.CurrentLayerChanged += ProjectWatcher_CurrentLayerChanged;
            projectWatcher.LayerRemoved += ProjectWatcher_LayerRemoved;
            projectWatcher.GroupRemoved += ProjectWatcher_GroupRemoved;
            projectWatcher.TileLayerResized += ProjectWatcher_TileLayerResized;
            InitSelectedLayersFromProject();
        }

        /// <summary>
        /// A resize can drop tiles, so the selected tile list is reconciled with the layer's new
        /// selection. Only selectedTiles is refreshed here; currentTiles is left as it is.
        /// </summary>
        private void ProjectWatcher_TileLayerResized(object sender, TileLayerResizedEventArgs e)
        {
            RefreshLayerTiles(e.TileLayer);
        }
        
        /// <summary>
        /// ProjectChanging empties everything, and ProjectChanged then rebuilds from the new
        /// project, so layers from two projects never mix.
        /// </summary>
        private void ProjectWatcher_ProjectChanging(object sender, EventArgs e)
        {
            // The project is changing, so clear the selection.
            ClearSelectedLayersFromProject();
        }

        private void ProjectWatcher_ProjectChanged(object sender, ProjectChangeEventArgs e)
        {
            InitSelectedLayersFromProject();
        }

        /// <summary>
        /// Null when no project service is registered or no project is open.
        /// </summary>
        private PerseusProject CurrentProject
        {
            get
            {
                return projectService?.CurrentProject;
            }
        }

        /// <summary>
        /// Writes only the project's CurrentLayer. The handler's own CurrentLayer changes only when
        /// the watcher's CurrentLayerChanged event runs the handler below.
        /// </summary>
        private void SetCurrentLayer(ILayer layer)
        {
            if (CurrentProject != null)
            {
                CurrentProject.CurrentLayer = layer;
            }
        }

        /// <summary>
        /// Copies the project's current layer into CurrentLayer. Events are raised only when the
        /// reference actually differs.
        /// </summary>
        private void ProjectWatcher_CurrentLayerChanged(object sender, EventArgs e)
        {
            CurrentLayer = CurrentProject.CurrentLayer;
        }

        /// <summary>
        /// Resolved again on every access rather than cached, so a replaced service is picked up.
        /// </summary>
        private IProjectService projectService
        {
            get
            {
                return MapsServices.GetService<IProjectService>();
            }
        }

        /// <summary>
        /// Read-only from outside; it follows the project's current layer or is cleared to null
        /// when the project closes.
        /// </summary>
        public ILayer CurrentLayer
        {
            get
            {
                return currentLayer;
            }
            private set
            {
                // Comparison is by reference, so assigning the same layer again raises nothing.
                // CurrentLayerChanging fires before the field changes, so its handlers still see
                // the old layer.
                if (!object.ReferenceEquals(currentLayer, value))
                {
                    OnCurrentLayerChanging();
                    currentLayer = value;
                    OnCurrentLayerChanged();
                }
            }
        }

        private IViewerSuspendService viewerSuspendService
        {
            get
            {
                return MapsServices.GetService<IViewerSuspendService>();
            }
        }

        public event EventHandler<SelectionEventArgs> SelectionModeChanged;
        
        /// <summary>
        /// Starts at the enum's default value until something assigns it.
        /// </summary>
        SelectionMode selectionMode;

        public SelectionMode SelectionMode
        {
            get { return selectionMode; }
            // Raises SelectionModeChanged only on a real change. Setting Layer while already in
            // Layer mode is silent.
            set
            {
                if (value != selectionMode)
                {
                    selectionMode = value;
                    if (SelectionModeChanged != null)
                    {
                        SelectionModeChanged(this, new SelectionEventArgs(value));
                    }
                }
            }
        }

        public event EventHandler CurrentLayerChanged;
        public event EventHandler CurrentLayerChanging;

        private void OnCurrentLayerChanging()
        {
            if (CurrentLayerChanging != null)
            {
                CurrentLayerChanging(this, EventArgs.Empty);
            }
        }

        private void OnCurrentLayerChanged()
        {
            if (CurrentLayerChanged != null)
            {
                CurrentLayerChanged(this, EventArgs.Empty);
            }
        }

        /// <summary>
        /// Guards all three lists. C# lock is re-entrant on the same thread, so the nested locks
        /// taken by the refresh and select helpers inside UpdateSelectedLayers do not deadlock.
        /// Events are raised while the lock is held.
        /// </summary>
        object selectionLock = new object();

        /// <summary>
        /// Takes no lock itself; the callers shown hold selectionLock. It always raises
        /// CurrentTilesChanged, even when the list was already empty.
        /// </summary>
        private void ClearCurrentTiles()
        {
            currentTiles.Clear();
            OnCurrentTilesChanged();
        }

        /// <summary>
        /// Makes currentTiles equal to the layer's selection. For example, currentTiles {A,B} and a
        /// layer selection of {B,C} leave A to be removed and C to be added, giving {B,C} and one
        /// event. Tiles owned by another layer are always removed, so switching layers replaces the
        /// list.
        /// </summary>
        private void RefreshCurrentTiles(TileLayer tileLayer)
        {
            lock (selectionLock)
            {
                // Changes are collected first because a List cannot be modified while a foreach is
                // walking it.
                List<TileData> toRemove = new List<TileData>();
                var selected = tileLayer.GetSelectedTiles();
                foreach (var tile in currentTiles)
                {
                    if (!object.ReferenceEquals(tile.TileLayer, tileLayer) || !selected.Contains(tile))
                    {
                        toRemove.Add(tile);
                    }
                }
                List<TileData> toAdd = new List<TileData>();
                foreach (var tile in selected)
                {
                    if (!currentTiles.Contains(tile))
                    {
                        toAdd.Add(tile);
                    }
                }
                foreach (var tile in toRemove)
                {
                    currentTiles.Remove(tile);
                }
                currentTiles.AddRange(toAdd);
                if (toRemove.Count > 0 || toAdd.Count > 0)
                {
                    OnCurrentTilesChanged();
                }
            }
        }

        /// <summary>
        /// A layer stays subscribed to this handler until it is detached, so the sender is compared
        /// with CurrentLayer and only the current layer's changes refresh currentTiles.
        /// </summary>
        void CurrentLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            if (sender is TileLayer)
            {
                TileLayer tileLayer = (TileLayer)sender;
                if (object.ReferenceEquals(tileLayer, CurrentLayer))
                {
                    RefreshCurrentTiles(tileLayer);
                }
            }
            
        }

        /// <summary>
        /// Returns the live list, not a copy as SelectedTiles does, so callers see later changes
        /// and must not edit it.
        /// </summary>
        public IList<TileData> CurrentTiles
        {
            get
            {
                return currentTiles;
            }
        }

        public event EventHandler CurrentTilesChanged;

        private void OnCurrentTilesChanged()
        {
            if (CurrentTilesChanged != null)
            {
                CurrentTilesChanged(this, EventArgs.Empty);
            }
        }

        private void ProjectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
        {
            RemoveSelectedLayer(e.Layer);
        }

        /// <summary>
        /// A removed group is taken out of the selection the same way as a single layer.
        /// </summary>
        private void ProjectWatcher_GroupRemoved(object sender, GroupRemovedEventArgs e)
        {
            RemoveSelectedLayer(e.LayerGroup);
        }

        /// <summary>
        /// Selection changes in the layer tree are ignored while no project is open.
        /// </summary>
        private void ProjectWatcher_LayerTreeSelectedItemChanged(object sender, SelectedItemChangedEventArgs e)
        {
            if (CurrentProject != null)
            {
                if (e.Selected)
                {
                    AddSelectedLayer(e.SelectedItem as ILayer);
                }
                else
                {
                    RemoveSelectedLayer(e.SelectedItem as ILayer);
                }
            }
        }

        public void AddSelectedLayer(ILayer layer)
        {
            // Wraps the single layer in a one-item list so that all additions go through
            // UpdateSelectedLayers.
            UpdateSelectedLayers(new List<ILayer>(1) { layer }, null);
        }

        public void AddSelectedLayers(IEnumerable<ILayer> layers)
        {
            UpdateSelectedLayers(layers, null);
        }

        public void RemoveSelectedLayer(ILayer layer)
        {
            // Same single-item wrapping for removals.
            UpdateSelectedLayers(null, new List<ILayer>(1) { layer });
        }

        public void RemoveSelectedLayers(IEnumerable<ILayer> layers)
        {
            UpdateSelectedLayers(null, layers);
        }

        /// <summary>
        /// Detaches every tile handler and empties the selected tiles before the layer list itself
        /// is cleared. If nothing is selected and there is no current layer, it returns without
        /// raising any events.
        /// </summary>
        private void ClearSelectedLayersFromProject()
        {
            lock (selectionLock)
            {
                if (selectedLayers.Count == 0 && CurrentLayer == null)
                {
                    return;
                }
                // The current layer's tile handler is detached before its tiles are cleared, so no
                // refresh can refill currentTiles while the clear is under way.
                if (CurrentLayer != null)
                {
                    if (CurrentLayer is TileLayer)
                    {
                        ((TileLayer)CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                    }
                }
                ClearCurrentTiles();
                foreach (var layer in selectedLayers)
                {
                    if (layer is TileLayer)
                    {
                        ((TileLayer)layer).SelectedTilesChanged -= SelectedLayer_SelectedTilesChanged;
                        // Drops this layer's tiles from selectedTiles. The layer's own tile
                        // selection is left unchanged.
                        UnselectLayerTiles((TileLayer)layer);
                    }
                }
                // Raises the CurrentLayer events with null. The project's CurrentLayer is not
                // touched here.
                CurrentLayer = null;
                selectedLayers.Clear();
                OnSelectedLayersChanged();
            }
        }

        private void InitSelectedLayersFromProject()
        {
            if (CurrentProject != null)
            {
                lock (selectionLock)
                {
                    bool changed = false;
                    List<ILayer> newSelectedLayers = new List<ILayer>();
                    ILayer newCurrentLayer = null;
                    // Only layers not already in the list are added, so running this again after a
                    // change picks up just the new ones.
                    foreach (var layer in CurrentProject.AllLayers<ILayer>().Where(x => x.IsSelected))
                    {
                        if (!selectedLayers.Contains(layer))
                        {
                            if (CurrentProject.CurrentLayer != null && object.ReferenceEquals(layer, CurrentProject.CurrentLayer))
                            {
                                // Save this to add at the end; the current layer should be the "last" layer added.
                                newCurrentLayer = layer;
                            }
                            else
                            {
                                selectedLayers.Add(layer);
                                newSelectedLayers.Add(layer);
                                changed = true;
                            }
                        }
                    }
                    if (newCurrentLayer != null)
                    {
                        selectedLayers.Add(newCurrentLayer);
                        newSelectedLayers.Add(newCurrentLayer);
                        changed = true;
                    }
                    if (changed)
                    {
                        OnSelectedLayersChanged();
                    }
                    // Takes the project's current layer as it is, even when that layer is not
                    // marked as selected.
                    CurrentLayer = CurrentProject.CurrentLayer;

                    // Handlers are attached only to the newly added layers, so layers that were
                    // already selected are not subscribed twice.
                    foreach (var layer in newSelectedLayers)
                    {
                        if (layer is TileLayer)
                        {
                            ((TileLayer)layer).SelectedTilesChanged += SelectedLayer_SelectedTilesChanged;
                            SelectLayerTiles((TileLayer)layer);
                        }
                    }

                    if (CurrentLayer != null)
                    {
                        if (CurrentLayer is TileLayer)
                        {
                            ((TileLayer)CurrentLayer).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                            RefreshCurrentTiles((TileLayer)CurrentLayer);
                        }
                    }

                    // With no current layer in the project, the last selected layer is made
                    // current on the project. CurrentLayer itself stays null until the watcher
                    // reports the change. Until then CurrentLayer_SelectedTilesChanged ignores
                    // this layer, but its tiles are loaded once directly.
                    if (CurrentLayer == null && selectedLayers.Count > 0)
                    {
                        SetCurrentLayer(selectedLayers.Last());
                        if (selectedLayers.Last() is TileLayer)
                        {
                            ((TileLayer)selectedLayers.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                            RefreshCurrentTiles((TileLayer)selectedLayers.Last());
                        }
                    }
                }
            }
            else
            {
                ClearSelectedLayersFromProject();
            }
        }

        /// <summary>
        /// While true, UpdateSelectedLayers only queues its arguments in toAddSuppressed and
        /// toRemoveSuppressed. ChangeSelection sets it and clears it.
        /// </summary>
        private bool suppressUpdate = false;

        /// <summary>
        /// Works in a fixed order: removals, then additions, then the choice of a new current
        /// layer, and finally a single SelectedLayersChanged if the list really changed. Either
        /// argument may be null.
        /// </summary>
        private void UpdateSelectedLayers(IEnumerable<ILayer> toAdd, IEnumerable<ILayer> toRemove)
        {
            lock (selectionLock)
            {
                // Nothing is applied while suppressed. The requests wait until ChangeSelection
                // flushes them.
                if (suppressUpdate)
                {
                    if (toAdd != null)
                    {
                        toAddSuppressed.AddRange(toAdd);
                    }
                    if (toRemove != null)
                    {
                        toRemoveSuppressed.AddRange(toRemove);
                    }
                }
                else
                {
                    // Any non-empty removal request switches to Layer mode, even if none of those
                    // layers were selected.
                    if (toRemove != null && toRemove.Count() > 0)
                    {
                        SelectionMode = SelectionMode.Layer;
                    }

                    bool changed = false;

                    bool currentLayerRemoved = false;
                    if (toRemove != null)
                    {
                        foreach (var layer in toRemove)
                        {
                            // The current layer's tile handler and currentTiles are cleared before
                            // its layer-wide tiles are removed.
                            if (object.ReferenceEquals(layer, CurrentLayer))
                            {
                                if (CurrentLayer is TileLayer)
                                {
                                    ((TileLayer)CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                                }
                                ClearCurrentTiles();
                            }
                            if (layer is TileLayer)
                            {
                                ((TileLayer)layer).SelectedTilesChanged -= SelectedLayer_SelectedTilesChanged;
                                UnselectLayerTiles((TileLayer)layer);
                            }
                            if (object.ReferenceEquals(layer, CurrentLayer))
                            {
                                currentLayerRemoved = true;
                            }
                            // List.Remove returns false for a layer that was not selected, so such
                            // a layer does not count as a change.
                            if (selectedLayers.Remove(layer))
                            {
                                changed = true;
                            }
                        }
                    }
                    List<ILayer> actuallyAdded = null;
                    if (toAdd != null)
                    {
                        actuallyAdded = new List<ILayer>();
                        foreach (var layer in toAdd)
                        {
                            // Duplicates are skipped. For example, toAdd [A, A] with A not yet
                            // selected adds A once and reports it once in actuallyAdded.
                            if (!selectedLayers.Contains(layer))
                            {
                                selectedLayers.Add(layer);
                                actuallyAdded.Add(layer);
                                changed = true;
                            }
                        }
                    }

                    if (actuallyAdded != null && actuallyAdded.Count() > 0)
                    {
                        SelectionMode = SelectionMode.Layer;
                    }

                    if (actuallyAdded != null)
                    {
                        // The last layer that was really added becomes the project's current layer
                        // unless it already is.
                        if (actuallyAdded.Count > 0 && !object.ReferenceEquals(CurrentLayer, actuallyAdded.Last()))
                        {
                            // If the old current layer was removed above, its handler is already
                            // detached, so this step is skipped in that case.
                            if (!currentLayerRemoved && CurrentLayer != null)
                            {
                                if (CurrentLayer is TileLayer)
                                {
                                    ((TileLayer)CurrentLayer).SelectedTilesChanged -= CurrentLayer_SelectedTilesChanged;
                                    ClearCurrentTiles();
                                }
                            }
                            SetCurrentLayer(actuallyAdded.Last());
                            // A new current layer has been chosen, so the fallback below must not
                            // run.
                            currentLayerRemoved = false;
                        }
                        foreach (var layer in actuallyAdded)
                        {
                            if (layer is TileLayer)
                            {
                                ((TileLayer)layer).SelectedTilesChanged += SelectedLayer_SelectedTilesChanged;
                                SelectLayerTiles((TileLayer)layer);
                            }
                        }
                        // The last added tile layer takes the current-layer tile handler and fills
                        // currentTiles immediately.
                        if (actuallyAdded.Count > 0 && actuallyAdded.Last() is TileLayer)
                        {
                            ((TileLayer)actuallyAdded.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                            RefreshCurrentTiles((TileLayer)actuallyAdded.Last());
                        }
                    }

                    // When the current layer was removed and nothing replaced it, the last
                    // remaining selected layer becomes current. LastOrDefault gives null if the
                    // list is now empty, which leaves the project with no current layer.
                    if (currentLayerRemoved)
                    {
                        SetCurrentLayer(selectedLayers.LastOrDefault());
                        if (selectedLayers.LastOrDefault() is TileLayer)
                        {
                            ((TileLayer)selectedLayers.Last()).SelectedTilesChanged += CurrentLayer_SelectedTilesChanged;
                            RefreshCurrentTiles((TileLayer)selectedLayers.Last());
                        }
                    }

                    if (changed)
                    {
                        OnSelectedLayersChanged();
                    }
                }
            }
        }

        /// <summary>
        /// Requests queued while suppressUpdate is set. ChangeSelection empties them after each
        /// flush.
        /// </summary>
        List<ILayer> toAddSuppressed = new List<ILayer>();
        List<ILayer> toRemoveSuppressed = new List<ILayer>();

        /// <summary>
        /// Change the selection of layers by adding "toAdd" layers and removing
        /// "toRemove" layers.  This method is specifically aimed at operations
        /// such as copy and paste, where we would like to be able to remove
        /// any currently selected layers and add new layers and this may involve
        /// a number of changes.
        /// </summary>
        public void ChangeSelection(IEnumerable<ILayer> toAdd, IEnumerable<ILayer> toRemove)
        {
            lock (selectionLock)
            {
                // Start suppressing the SelectedLayersChanged events so that we can truly treat this as a single operation.
                try
                {
                    suppressUpdate = true;
                    // Unselect any layers to remove.
                    if (toRemove != null)
                    {
                        foreach (var layer in toRemove)
                        {
                            // A layer in both lists is left selected, so it is not deselected and
                            // then selected again.
                            if (toAdd == null || !toAdd.Contains(layer))
                            {
                                layer.IsSelected = false;
                            }
                        }
                    }
                    // Select the new layers.
                    if (toAdd != null)
                    {
                        foreach (var layer in toAdd)
                        {
                            layer.IsSelected = true;
                        }
                    }
                }
                finally
                {
                    // Runs even if setting IsSelected throws, so suppression always ends and
                    // whatever was queued is applied in one UpdateSelectedLayers pass. Queued
                    // removals are handled before queued additions. For example, with {A,B}
                    // selected, selecting C gives one pass that removes A and B and adds C, making
                    // C current.
                    suppressUpdate = false;
                    UpdateSelectedLayers(toAddSuppressed, toRemoveSuppressed);
                    toAddSuppressed.Clear();
                    toRemoveSuppressed.Clear();
                }
            }
        }

        /// <summary>
        /// Select the given layers and deselect any currently selected layers.
        /// </summary>
        public void Select(IEnumerable<ILayer> layers)
        {
            // SelectedLayers returns a copy, so the removal list is a snapshot that is unaffected
            // by the changes it causes.
            ChangeSelection(layers, SelectedLayers.ToList<ILayer>());
        }

        /// <summary>
        /// Throws if the project cannot find the layer by its Guid. A null layer passes no
        /// additions and removes every selected layer, which clears the selection.
        /// </summary>
        public void Select(ILayer layer, bool expandParents = false)
        {
            if (layer != null && CurrentProject.FindLayer(layer.Guid) == null)
            {
                throw new Exception("Layer not found.");
            }
            ChangeSelection((layer == null) ? null : new List<ILayer>(1) { layer } , SelectedLayers.ToList<ILayer>());
            // Only the direct parent is expanded; ancestors above it are left as they are.
            if (expandParents && layer != null)
            {
                var parent = CurrentProject.FindParentLayer(layer);
                if (parent != null && !parent.IsExpanded)
                {
                    parent.IsExpanded = true;
                }

            }
        }

        public ILayerGroup SelectParent(ILayer layer)
        {
            if (layer == null)
            {
                throw new ArgumentException("Layer cannot be null.");
            }
            // The layer is looked up again by Guid, so the parent is found for the project's own
            // instance of the layer.
            var layerToSelect = CurrentProject.FindLayer(layer.Guid);
            if (layerToSelect == null)
            {
                throw new Exception("Layer not found.");
            }
            var parent = CurrentProject.FindParentLayer(layerToSelect);
            // When FindParentLayer returns null, the selection is left unchanged and null is
            // returned.
            if (parent != null)
            {
                this.Select(parent, false);
                return parent;
            }
            else
            {
                return null;
            }
        }

        public IList<ILayer> SelectedLayers
        {
            get
            {
                // Returns a copy taken under the lock, so callers can enumerate it while the
                // selection changes.
                lock (selectionLock)
                {
                    return new List<ILayer>(selectedLayers);
                }
            }
        }

        public event EventHandler SelectedLayersChanged;

        private void OnSelectedLayersChanged()
        {
            if (SelectedLayersChanged != null)
            {
                SelectedLayersChanged(this, EventArgs.Empty);
            }
        }

        private void SelectedLayer_SelectedTilesChanged(object sender, EventArgs e)
        {
            if (sender is TileLayer)
            {
                RefreshLayerTiles((TileLayer)sender);
            }
        }

        /// <summary>
        /// Brings selectedTiles in line with one layer. Tiles of this layer that are no longer
        /// selected are removed, and so is any tile whose TileLayer is null, from whatever layer.
        /// Because &amp;&amp; binds tighter than ||, the null test stands on its own. Example:
        /// stored {A1,A2,B1}, layer A now selects {A2,A3}; A1 is removed, A3 is added, B1 is kept.
        /// </summary>
        private void RefreshLayerTiles(TileLayer tileLayer)
        {
            lock (selectionLock)
            {
                List<TileData> toRemove = new List<TileData>();
                var selected = tileLayer.GetSelectedTiles();
                foreach (var tile in selectedTiles)
                {
                    if (object.ReferenceEquals(tile.TileLayer, tileLayer) && !selected.Contains(tile) || tile.TileLayer == null)
                    {
                        toRemove.Add(tile);
                    }
                }
                List<TileData> toAdd = new List<TileData>();
                foreach (var tile in selected)
                {
                    if (!selectedTiles.Contains(tile))
                    {
                        toAdd.Add(tile);
                    }
                }
                foreach (var tile in toRemove)
                {
                    selectedTiles.Remove(tile);
                }
                selectedTiles.AddRange(toAdd);
                if (toRemove.Count > 0 || toAdd.Count > 0)
                {
                    OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Removes every tile belonging to this layer from selectedTiles without changing the
        /// layer's own selection. The event is raised only if something was removed.
        /// </summary>
        private void UnselectLayerTiles(TileLayer tileLayer)
        {
            lock (selectionLock)
            {
                List<TileData> toRemove = new List<TileData>();
                foreach (var tile in selectedTiles)
                {
                    if (object.ReferenceEquals(tile.TileLayer, tileLayer))
                    {
                        toRemove.Add(tile);
                    }
                }
                if (toRemove.Count > 0)
                {
                    foreach (var tile in toRemove)
                    {
                        selectedTiles.Remove(tile);
                    }
                    OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Adds the layer's currently selected tiles that are not already in the list. Existing
        /// entries are never removed here.
        /// </summary>
        private void SelectLayerTiles(TileLayer tileLayer)
        {
            lock (selectionLock)
            {
                List<TileData> toAdd = new List<TileData>();
                foreach (var tile in tileLayer.GetSelectedTiles())
                {
                    if (!selectedTiles.Contains(tile))
                    {
                        toAdd.Add(tile);
                    }
                }
                foreach (var tile in toAdd)
                {
                    selectedTiles.Add(tile);
                }
                if (toAdd.Count > 0)
                {
                    OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Removes tiles whose owning layer is no longer marked IsSelected, raising one event if
        /// any were removed.
        /// </summary>
        private void UnselectUnselectedTiles()
        {
            lock (selectionLock)
            {
                List<TileData> toRemove = new List<TileData>();
                foreach (var tile in selectedTiles)
                {
                    if (!tile.TileLayer.IsSelected)
                    {
                        toRemove.Add(tile);
                    }
                }
                foreach (var tile in toRemove)
                {
                    selectedTiles.Remove(tile);
                }
                if (toRemove.Count > 0)
                {
                    OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Walks every selected tile layer and adds each of its selected tiles that is missing,
        /// raising one event for the whole batch.
        /// </summary>
        private void SelectSelectedTiles()
        {
            lock (selectionLock)
            {
                List<TileData> toAdd = new List<TileData>();
                foreach (ILayer layer in selectedLayers)
                {
                    TileLayer tileLayer = layer as TileLayer;
                    if (tileLayer != null)
                    {
                        foreach (var tile in tileLayer.GetSelectedTiles())
                        {
                            if (!selectedTiles.Contains(tile))
                            {
                                toAdd.Add(tile);
                            }
                        }
                    }
                }
                foreach (var tile in toAdd)
                {
                    selectedTiles.Add(tile);
                }
                if (toAdd.Count > 0)
                {
                    OnSelectedTilesChanged();
                }
            }
        }

        /// <summary>
        /// Changes only the tile's own layer. Append adds the tile to that layer's selection;
        /// otherwise the layer's selection becomes just this tile. Tiles selected on other layers
        /// stay selected. selectedTiles follows through the layer's SelectedTilesChanged event.
        /// </summary>
        public void Select(TileData tileToSelect, bool append)
        {
            if (tileToSelect == null)
            {
                throw new ArgumentNullException("Tile must not be null");
            }

            if (append)
            {
                tileToSelect.TileLayer.SelectTile(tileToSelect);
            }
            else
            {
                tileToSelect.TileLayer.SetSingleSelectedTile(tileToSelect);
            }
        }
        
        /// <summary>
        /// Tiles are grouped by owning layer so that each layer gets one call, and drawing is
        /// suspended until the using block ends. Without append, only the layers present in the
        /// input are replaced. An empty input with append false clears all tracked tiles.
        /// </summary>
        public void Select(IEnumerable<TileData> tilesToSelect, bool append)
        {
            if (tilesToSelect.Any())
            {
                using (viewerSuspendService.SuspendDrawing("SelectionService selecting multiple tiles"))
                {
                    var tilesByLayer = tilesToSelect.GroupBy(tile => tile.TileLayer);
                    foreach (var group in tilesByLayer)
                    {
                        var tileLayer = group.Key;

                        if (append)
                        {
                            tileLayer.SelectTiles(group);
                        }
                        else
                        {
                            tileLayer.SetSelectedTiles(group);
                        }
                    }
                }
            }
            else if (!append)
            {
                ClearSelectedTiles();
            }
        }

        /// <summary>
        /// GroupBy reads the whole selectedTiles list when the loop starts, so edits made by the
        /// events that UnselectTiles triggers do not disturb the loop. Each layer receives only the
        /// tiles this handler has tracked for it.
        /// </summary>
        public void ClearSelectedTiles()
        {
            using (viewerSuspendService.SuspendDrawing("SelectionService selecting multiple tiles"))
            {
                var tilesByLayer = selectedTiles.GroupBy(tile => tile.TileLayer);
                foreach (var group in tilesByLayer)
                {
                    var tileLayer = group.Key;

                    tileLayer.UnselectTiles(group);
                }
            }
        }

        public IList<TileData> SelectedTiles
        {
            get
            {
                lock (selectionLock)
                {
                    // A copy taken under the lock, unlike CurrentTiles, which returns the live
                    // list.
                    return new List<TileData>(selectedTiles);
                }
            }
        }

        public event EventHandler SelectedTilesChanged;

        private void OnSelectedTilesChanged()
        {
            if (SelectedTilesChanged != null)
            {
                SelectedTilesChanged(this, EventArgs.Empty);
            }
        }
    }
}
