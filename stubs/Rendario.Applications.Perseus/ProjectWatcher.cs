// Stand-in for the host application's project watcher: raises the events of the current project,
// which the project and its layers report to it, and holds back a layer's added and removed events
// while they are suspended. ChannelGroup raises no change events, so nothing raises
// ChannelGroupPropertyChanged.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Rendario.Applications.Perseus.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Rendario.Applications.Perseus
{
    public class ProjectWatcher : IProjectWatcher
    {
        private readonly HashSet<Guid> suspended = new HashSet<Guid>();
        private ILayer currentLayer;

        public event EventHandler<ProjectChangeEventArgs> ProjectChanged;
        public event EventHandler<ProjectChangeEventArgs> ProjectPostChanged;
        public event EventHandler<LayerAddedEventArgs> LayerAdded;
        public event EventHandler<LayerRemovedEventArgs> LayerBeingRemoved;
        public event EventHandler<LayerRemovedEventArgs> LayerRemoved;
        public event EventHandler<LayerMovedEventArgs> LayerMoved;
        public event EventHandler<TileLayerResetEventArgs> TileLayerReset;
        public event EventHandler<TileLayerPlaneResetEventArgs> TileLayerPlaneReset;
        public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;
        public event EventHandler<TileLayerChangedEventArgs> TileLayerChanged;
        public event EventHandler<TilesQueuedStateInvalidatedEventArgs> TilesQueuedStateInvalidated;
        public event EventHandler<TileChangedEventArgs> TileChanged;
        public event EventHandler CurrentLayerChanged;
        public event EventHandler<ChannelGroupPropertyChangedEventArgs> ChannelGroupPropertyChanged;
        public event EventHandler<ChannelPropertyChangedEventArgs> ChannelPropertyChanged;

        /// <summary>The layer the user works on.</summary>
        public ILayer CurrentLayer
        {
            get => currentLayer;
            set
            {
                if (currentLayer == value)
                    return;
                currentLayer = value;
                CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        public void SuspendEventsForLayer(ILayer layer) => suspended.Add(layer.Guid);

        public void ReleaseEventsForLayer(ILayer layer) => suspended.Remove(layer.Guid);

        public void SignalLayerMoved(ILayerGroup oldParent, ILayer layer) =>
            LayerMoved?.Invoke(this, new LayerMovedEventArgs(oldParent, layer));

        /// <summary>Watches newProject from now on, and raises ProjectChanged.</summary>
        internal void OnProjectChanged(PerseusProject oldProject, PerseusProject newProject)
        {
            if (oldProject != null)
                oldProject.Watcher = null;
            if (newProject != null)
                newProject.Watcher = this;
            currentLayer = null;
            ProjectChanged?.Invoke(this, new ProjectChangeEventArgs(oldProject, newProject));
        }

        internal void OnProjectPostChanged(PerseusProject oldProject, PerseusProject newProject) =>
            ProjectPostChanged?.Invoke(this, new ProjectChangeEventArgs(oldProject, newProject));

        internal void OnLayerAdded(ILayer layer)
        {
            if (!suspended.Contains(layer.Guid))
                LayerAdded?.Invoke(this, new LayerAddedEventArgs(layer));
        }

        internal void OnLayerBeingRemoved(ILayer layer) => LayerBeingRemoved?.Invoke(this, new LayerRemovedEventArgs(layer));

        internal void OnLayerRemoved(ILayer layer)
        {
            if (!suspended.Contains(layer.Guid))
                LayerRemoved?.Invoke(this, new LayerRemovedEventArgs(layer));
            if (layer is ILayerGroup group)
                GroupRemoved?.Invoke(this, new GroupRemovedEventArgs(group));
        }

        internal void OnTileLayerResized(TileLayer tileLayer, uint oldColumns, uint oldRows) =>
            TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(tileLayer, false, false, oldColumns, oldRows));

        internal void OnTileLayerChanged(TileLayer tileLayer, PropertyChangedEventArgs e) =>
            TileLayerChanged?.Invoke(this, new TileLayerChangedEventArgs(tileLayer, e));

        internal void OnTilesQueuedStateInvalidated(TileLayer tileLayer) =>
            TilesQueuedStateInvalidated?.Invoke(this, new TilesQueuedStateInvalidatedEventArgs(tileLayer));

        internal void OnTileLayerReset(TileLayer tileLayer) =>
            TileLayerReset?.Invoke(this, new TileLayerResetEventArgs(tileLayer));

        internal void OnTileLayerPlaneReset(TileLayer tileLayer, int plane) =>
            TileLayerPlaneReset?.Invoke(this, new TileLayerPlaneResetEventArgs(tileLayer, plane));

        internal void OnChannelPropertyChanged(IMultiChannelVisibleLayer layer, ChannelDefinition channel, string propertyName) =>
            ChannelPropertyChanged?.Invoke(this, new ChannelPropertyChangedEventArgs(layer, channel, propertyName));

        internal void OnTileChanged(TileData tile, string propertyName) =>
            TileChanged?.Invoke(this, new TileChangedEventArgs(tile, propertyName));

        public event EventHandler ProjectChanging;
        public event EventHandler<SelectedItemChangedEventArgs> LayerTreeSelectedItemChanged;
        public event EventHandler<GroupRemovedEventArgs> GroupRemoved;

        internal void OnProjectChanging() => ProjectChanging?.Invoke(this, EventArgs.Empty);

        internal void OnLayerTreeSelectedItemChanged(ILayer layer, bool selected) =>
            LayerTreeSelectedItemChanged?.Invoke(this, new SelectedItemChangedEventArgs(layer, selected));

        public event EventHandler<HolderChangedEventArgs> HolderChanged;

        internal void OnHolderChanged(HolderLayer oldHolder, HolderLayer newHolder) =>
            HolderChanged?.Invoke(this, new HolderChangedEventArgs(oldHolder, newHolder));
    }
}
