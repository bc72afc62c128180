namespace Maps.Plugins.Services
{
  using Rendario.Applications.Perseus.Base.Types;
  using Rendario.Applications.Perseus.Interfaces;
  using Rendario.Applications.Perseus.Project;
  using Rendario.Types;
  using Maps.Common;
  using Maps.Common.Extensions;
  using Maps.Common.ImageAnalysis;
  using Maps.Common.Services;
  using Maps.Common.TilingMath;
  using Maps.Common.Utils;
  using Maps.Common.Utils.IO;
  using Maps.Common.Various;
  using Maps.Plugins.Data;
  using Maps.Plugins.Data.Layers.Adapters;
  using Maps.Plugins.Data.ModelView;
  using Maps.Plugins.Hardware.Annotation;
  using Maps.Plugins.Interfaces;
  using Maps.Plugins.Interfaces.Services;
  using Maps.Plugins.Interfaces.Services.DialogService;
  using Maps.Plugins.Services;
  using Maps.Plugins.Services.Properties;
  using System;
  using System.Collections.Generic;
  using System.ComponentModel;
  using System.IO;
  using System.Linq;
  using System.Threading;
  using System.Threading.Tasks;
  using System.Windows;
  using BaseTypes = Rendario.Applications.Perseus.Base.Types;
  using IHistogramService = Rendario.Applications.Perseus.Interfaces.IHistogramService;
  using ILayer = Maps.Plugins.Interfaces.ILayer;
  using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;
  using IMultiChannelVisibleLayer = Maps.Plugins.Interfaces.IMultiChannelVisibleLayer;
  using TileLayerResizedEventArgs = Maps.Plugins.Interfaces.Services.TileLayerResizedEventArgs;

  /// <summary>
  ///   Class for managing underlying project based on plugin container/data model abstraction.
  /// </summary>
  public class LayerManagerService : ILayersManagerService, ICoreLayersManagerService
  {
    /// <summary>
    /// Set once in the constructor; the services used per call below are looked up afresh on every
    /// access instead, so they follow whatever MapsServices currently registers.
    /// </summary>
    private readonly IPerseusApplication application;
    private readonly Adapters adapters;
    private readonly IProjectWatcher projectWatcher;
    private readonly IStitchManager stitchManager;
    private readonly IImagePyramidManager imagePyramidManager;

    /// <summary>
    /// The plugin container;
    /// </summary>
    private IPluginContainer pluginContainer;

    /// <summary>
    ///   Gets the specific plugin service used for updates to the histogram.
    /// </summary>
    private IHistogramService histogramService
    {
      get
      {
        // Looked up on each access rather than cached, so a service registered after construction
        // is still found.
        return MapsServices.GetService<IHistogramService>();
      }
    }

    /// <summary>
    ///   Gets the tile layer service.
    /// </summary>
    private ITileLayerService tileLayerService
    {
      get
      {
        return MapsServices.GetService<ITileLayerService>();
      }
    }

    /// <summary>
    ///   Gets the project service.
    /// </summary>
    private IProjectService projectService
    {
      get
      {
        return MapsServices.GetService<IProjectService>();
      }
    }

    /// <summary>
    ///   Gets the layer lock service.
    /// </summary>
    private ILayerLockService layerLockService
    {
      get
      {
        return MapsServices.GetService<ILayerLockService>();
      }
    }

    /// <summary>
    ///   Gets the viewer suspend service.
    /// </summary>
    private IViewerSuspendService viewerSuspendService
    {
      get
      {
        return MapsServices.GetService<IViewerSuspendService>();
      }
    }

    /// <summary>
    ///   Gets the current project service.
    /// </summary>
    /// <value>
    ///   The current project service.
    /// </value>
    private PerseusProject CurrentProject
    {
      // Reads through the project service each time, so after a project is closed or replaced this
      // returns the new project or null.
      get { return this.projectService.CurrentProject; }
    }

    /// <summary>
    ///   Maps project tile layer property names to the property names passed on to plugins.
    /// </summary>
    private readonly Dictionary<string, string> propertiesMap = new Dictionary<string, string>
    {
      { "AcquisitionProgress", "AcquisitionProgress" },
      { "AllTilesAreAcquired", "AllTilesAreAcquired" },
      { "ChannelDefinitions", "ChannelDefinitions" },
      { "ChannelGroups", "ChannelGroups" },
      { "Columns", "Columns" },
      { "DisplayName", "DisplayName" },
      { "DisplayPlane", "DisplayPlaneIndex" },
      { "DragFinished", "DragFinished" },
      { "Dragging", "Dragging" },
      { "DragStarted", "DragStarted" },
      { "FirstPlaneDistance", "FirstPlaneDistance" },
      { "FirstPlaneIndex", "FirstPlaneIndex" },
      { "Guid", "Guid" },
      { "HasAcquiredTiles", "HasAcquiredTiles" },
      { "HiddenInTreeview", "HiddenInTreeview" },
      { "IsExpanded", "IsExpanded" },
      { "IsGeneratedLayer", "IsGeneratedLayer" },
      { "IsSelected", "IsSelected" },
      { "IsSparse", "IsSparse" },
      { "LayerRotation", "ScanRotation" },
      { "LayerRotationChanged", "ScanRotationChanged" },
      { "Layers", "Layers" },
      { "MaskShape", "MaskShape" },
      { "MetaDataLocation", "MetaDataLocation" },
      { "Opacity", "Opacity" },
      { "Origin", "Origin" },
      { "OverlapHorizontal", "HorizontalOverlap" },
      { "OverlapVertical", "VerticalOverlap" },
      { "Permissions", "Permissions" },
      { "PixelFormat", "PixelFormat" },
      { "PlaneInfos", "PlaneInfos" },
      { "Planes", "Planes" },
      { "PlaneSpacing", "PlaneSpacing" },
      { "PlanesUnaligned", "PlanesUnaligned" },
      { "PluginGuid", "PluginGuid" },
      { "PreviewDragging", "PreviewDragging" },
      { "ReferenceChannelIndex", "ReferenceChannelIndex" },
      { "ReferencePlane", "ReferencePlaneIndex" },
      { "RegistrationOverrideLayer", "ITileLayer" },
      { "Rows", "Rows" },
      { "ScanResolution", "TilePixelHeight" },
      { "StagePosition", "Origin" },
      { "SuspendTileUpdates", "SuspendTileUpdates" },
      { "TileHfw", "TileHfw" },
      { "Tiles", "Tiles" },
      { "TileVfw", "TileVfw" },
      { "TimeFrames", "TimeFrames" },
      { "TotalHfw", "TotalHfw" },
      { "TotalVfw", "TotalVfw" },
      { "TransformHistory", "AggregatedTransform" },
      { "Visible", "Visible" }
    };

    /// <summary>
    ///   Initializes a new instance of the <see cref="LayerManagerService" /> class.
    /// </summary>
    /// <param name="application">The Perseus application.</param>
    /// <param name="stitchManager">The stitch manager.</param>
    /// <param name="imagePyramidManager">The Image Pyramid Manager</param>
    public LayerManagerService(IPerseusApplication application, IStitchManager stitchManager, IImagePyramidManager imagePyramidManager)
    {
      // Only the project watcher is taken from the application here; its events are not subscribed
      // until Initialize, so no plugin events are raised before the container is set.
      this.application = application;
      this.projectWatcher = application.ProjectWatcher;
      this.stitchManager = stitchManager;
      this.imagePyramidManager = imagePyramidManager;
      this.adapters = new Adapters();
    }

    /// <summary>
    /// Initializes the LayersManagerService with the PluginContainer.
    /// </summary>
    /// <param name="pluginContainer">The plugin container.</param>
    public void Initialize(IPluginContainer pluginContainer)
    {
      // Initialize subscribes to the watcher again on every call, so calling it twice would raise
      // each forwarded event twice.
      this.pluginContainer = pluginContainer;

      this.adapters.Initialize();
      this.projectWatcher.LayerRemoved += this.ProjectWatcher_LayerRemoved;
      this.projectWatcher.LayerAdded += this.ProjectWatcher_LayerAdded;
      this.projectWatcher.LayerMoved += this.ProjectWatcher_LayerMoved;
      this.projectWatcher.LayerBeingRemoved += this.ProjectWatcher_LayerBeingRemoved;
      this.projectWatcher.TileLayerReset += this.ProjectWatcher_TileLayerReset;
      this.projectWatcher.TileLayerPlaneReset += this.ProjectWatcher_TileLayerPlaneReset;
      this.projectWatcher.TileLayerResized += this.ProjectWatcher_TileLayerResized;
      this.projectWatcher.TileLayerChanged += this.ProjectWatcher_TileLayerChanged;
      // Raised when a tile layer's queued state is marked dirty; forwarded unchanged as a plugin
      // adapter.
      projectWatcher.TilesQueuedStateInvalidated += this.ProjectWatcher_TilesQueuedStateInvalidated;
      this.projectWatcher.CurrentLayerChanged += this.ProjectWatcher_CurrentLayerChanged;
      this.projectWatcher.ChannelGroupPropertyChanged += this.ProjectWatcher_ChannelGroupPropertyChanged;
      this.projectWatcher.ChannelPropertyChanged += this.ProjectWatcher_ChannelPropertyChanged;
    }

    #region Events

    /// <summary>
    ///   Occurs just before project removes a layer
    /// </summary>
    public event EventHandler<LayerEventArgs> LayerBeingRemoved;

    /// <summary>
    ///   Occurs when project removes a layer
    /// </summary>
    public event EventHandler<LayerEventArgs> LayerRemoved;

    /// <summary>
    ///   Occurs when project adds a layer.
    /// </summary>
    public event EventHandler<LayerEventArgs> LayerAdded;

    /// <summary>
    ///   Occurs when a layer is moved.
    /// </summary>
    public event EventHandler<LayerEventArgs> LayerMoved;

    /// <summary>
    ///   Occurs when a tile layer grid has been reset.
    /// </summary>
    public event EventHandler<TileLayerEventArgs> TileLayerReset;

    /// <summary>
    /// Occurs when a tile layer grid has been reset.
    /// </summary>
    public event EventHandler<TileLayerPlaneEventArgs> TileLayerPlaneReset;

    /// <summary>
    /// Occurs when a tile layer grid has been resized
    /// </summary>
    public event EventHandler<TileLayerResizedEventArgs> TileLayerResized;

    /// <summary>
    ///   Occurs when the acquisition progress has changed due to new tiles being acquired.
    /// </summary>
    public event EventHandler<TileLayerEventArgs> TileLayerAcquiredChanged;

    /// <summary>
    ///   Occurs when a tile layer has changed.
    /// </summary>
    public event EventHandler<TileLayerChangeEventArgs> TileLayerPropertyChanged;

    /// <summary>
    ///   Fires every time a tile layer's state has been marked as dirty.
    /// </summary>
    public event EventHandler<TileLayerEventArgs> TilesQueuedStateInvalidated;

    /// <summary>
    /// Occurs when the <see cref="IProjectWatcher.CurrentLayer"/> property value changed.
    /// </summary>
    public event EventHandler CurrentLayerChanged;

    /// <summary>
    ///   Occurs when an IMultiChannelVisibleLayer property changes.
    /// </summary>
    public event EventHandler<ChannelChangeEventArgs> ChannelPropertyChanged;

    /// <summary>
    ///   Occurs when an IMultiChannelVisibleLayer property changes.
    /// </summary>
    public event EventHandler<ChannelGroupChangeEventArgs> ChannelGroupPropertyChanged;

    #endregion Events

    #region Event Handlers
    /// <summary>
    /// When channel group properties change, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="Rendario.Applications.Perseus.Interfaces.ChannelGroupPropertyChangedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_ChannelGroupPropertyChanged(object sender, Rendario.Applications.Perseus.Interfaces.ChannelGroupPropertyChangedEventArgs e)
    {
      this.OnChannelGroupPropertyChanged(e.Layer, e.ChannelGroup, e.PropertyName);
    }

    /// <summary>
    /// When channel properties change, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="Rendario.Applications.Perseus.Interfaces.ChannelPropertyChangedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_ChannelPropertyChanged(object sender, Rendario.Applications.Perseus.Interfaces.ChannelPropertyChangedEventArgs e)
    {
      this.OnChannelPropertyChanged(e.Layer, e.Channel, e.PropertyName);
    }

    /// <summary>
    /// When current layer changes, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="System.EventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_CurrentLayerChanged(object sender, EventArgs e)
    {
      this.OnCurrentLayerChanged();
    }

    private void ProjectWatcher_TilesQueuedStateInvalidated(object sender, TilesQueuedStateInvalidatedEventArgs e)
    {
      this.OnTilesQueuedStateInvalidated(e.TileLayer);
    }

    /// <summary>
    /// When a tile layer changes, pass the event to plugins.
    /// We only need events that are mapped by the propertiesMap dictionary.
    /// And also pass all tile changes.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="TileLayerChangedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_TileLayerChanged(object sender, TileLayerChangedEventArgs e)
    {
      // Only mapped property names reach plugins, and under the plugin-side name, e.g.
      // "ScanResolution" is raised as "TilePixelHeight" and "StagePosition" as "Origin".
      if (propertiesMap.ContainsKey(e.PropertyChangedEventArgs.PropertyName))
      {
        string pluginPropertyName = propertiesMap[e.PropertyChangedEventArgs.PropertyName];
        this.TileLayerPropertyChanged?.Invoke(this, new TileLayerChangeEventArgs(Adapters.CreateAdapter(e.TileLayer), pluginPropertyName));
      }

      // Checked separately from the map, so AllTilesAreAcquired raises both
      // TileLayerPropertyChanged and TileLayerAcquiredChanged.
      if (e.PropertyChangedEventArgs.PropertyName == "AllTilesAreAcquired")
      {
        this.OnTileLayerAcquiredChanged(e.TileLayer);
      }
    }

    /// <summary>
    /// When a layer is being removed from the project, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="LayerRemovedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_LayerBeingRemoved(object sender, LayerRemovedEventArgs e)
    {
      OnLayerBeingRemoved(e.Layer);
    }

    /// <summary>
    /// When a layer is moved, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="LayerMovedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_LayerMoved(object sender, LayerMovedEventArgs e)
    {
      OnLayerMoved(e.Layer);
    }

    /// <summary>
    /// When a layer is added to the project, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="LayerAddedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_LayerAdded(object sender, LayerAddedEventArgs e)
    {
      OnLayerAdded(e.Layer);
    }

    /// <summary>
    /// When a layer is removed from the project, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="LayerRemovedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_LayerRemoved(object sender, LayerRemovedEventArgs e)
    {
      OnLayerRemoved(e.Layer);
    }

    /// <summary>
    /// When a tile layer is reset, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="TileLayerResetEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_TileLayerReset(object sender, TileLayerResetEventArgs e)
    {
      OnTileLayerReset(e.TileLayer);
    }

    private void ProjectWatcher_TileLayerPlaneReset(object sender, TileLayerPlaneResetEventArgs e)
    {
      OnTileLayerPlaneReset(e.TileLayer, e.Plane);
    }

    /// <summary>
    /// When a tile layer is resized, pass the event to plugins
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The <see cref="Rendario.Applications.Perseus.Project.TileLayerResizedEventArgs"/> instance containing the arguments.</param>
    private void ProjectWatcher_TileLayerResized(object sender, Rendario.Applications.Perseus.Project.TileLayerResizedEventArgs e)
    {
      OnTileLayerResized(e.TileLayer, e.Left, e.Up, e.OldColumns, e.OldRows);
    }

    #endregion Event Handlers

    #region Event Triggers

    /// <summary>
    /// Raise event handler for LayerBeingRemoved event.
    /// Event that fires off just prior to the internal removal of the
    /// layer from the project layers list.
    /// </summary>
    /// <param name="layer">The layer being removed.</param>
    private void OnLayerBeingRemoved(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      // Raised while the layer is still in the project, so handlers can still resolve it and its
      // parent.
      this.LayerBeingRemoved?.Invoke(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
    }

    /// <summary>
    /// Raise event handler for LayerRemoved event.
    /// </summary>
    /// <param name="layer">The layer removed.</param>
    private void OnLayerRemoved(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      this.LayerRemoved?.Invoke(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
    }

    /// <summary>
    /// Raise event handler for LayerAdded event.
    /// </summary>
    /// <param name="layer">The layer added.</param>
    private void OnLayerAdded(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      this.LayerAdded?.Invoke(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
    }

    /// <summary>
    /// Raise event handler for LayerMoved event.
    /// </summary>
    /// <param name="layer">The layer moved.</param>
    private void OnLayerMoved(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      this.LayerMoved?.Invoke(this, new LayerEventArgs(Adapters.CreateAdapter(layer)));
    }

    /// <summary>
    /// Raise event handler for TileLayerReset event.
    /// </summary>
    /// <param name="tileLayer">The tileLayer that was reset.</param>
    private void OnTileLayerReset(TileLayer tileLayer)
    {
      this.TileLayerReset?.Invoke(this, new TileLayerEventArgs(Adapters.CreateAdapter(tileLayer)));
    }

    /// <summary>
    /// Raise event handler for TileLayerPlaneReset event.
    /// </summary>
    /// <param name="tileLayer">The tileLayer that was reset.</param>
    /// <param name="plane">The plane that was reset</param>
    private void OnTileLayerPlaneReset(TileLayer tileLayer, int plane)
    {
      this.TileLayerPlaneReset?.Invoke(this, new TileLayerPlaneEventArgs(Adapters.CreateAdapter(tileLayer), plane));
    }

    /// <summary>
    /// Raise event handler for TileLayerResized event.
    /// </summary>
    /// <param name="tileLayer">The tile layer that is resized</param>
    /// <param name="left">Whether the left side resize</param>
    /// <param name="up">Whether the up side resize</param>
    /// <param name="oldColumns">The old column number</param>
    /// <param name="oldRows">The old row number</param>
    private void OnTileLayerResized(TileLayer tileLayer, bool left, bool up, uint oldColumns, uint oldRows)
    {
      this.TileLayerResized?.Invoke(this, new TileLayerResizedEventArgs(Adapters.CreateAdapter(tileLayer), left, up, oldColumns, oldRows));
    }

    /// <summary>
    /// Raise event handler for Tile Layer Acquisition changed event.
    /// </summary>
    /// <param name="tileLayer">The tile layer with modified acquisition state.</param>
    private void OnTileLayerAcquiredChanged(TileLayer tileLayer)
    {
      this.TileLayerAcquiredChanged?.Invoke(this, new TileLayerEventArgs(Adapters.CreateAdapter(tileLayer)));
    }

    /// <summary>
    /// Raise event handler for TilesQueuedStateInvalidated event.
    /// </summary>
    /// <param name="tileLayer">The tile layer with invalidated queue state.</param>
    private void OnTilesQueuedStateInvalidated(TileLayer tileLayer)
    {
      this.TilesQueuedStateInvalidated?.Invoke(this, new TileLayerEventArgs(Adapters.CreateAdapter(tileLayer)));
    }

    /// <summary>
    /// Raises the CurrentLayerChanged event.
    /// </summary>
    private void OnCurrentLayerChanged()
    {
      this.CurrentLayerChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Raise event handler for channel group property change event.
    /// </summary>
    /// <param name="layer">The layer that has a channel group with changed property.</param>
    /// <param name="channelGroup">The channel group with Changed Property.</param>
    /// <param name="propertyName">The name of the property that changed.</param>
    private void OnChannelGroupPropertyChanged(Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer layer, IChannelGroup channelGroup, string propertyName)
    {
      // The adapter is cast with "as", so handlers get null for the layer if the adapter does not
      // implement the plugin multichannel interface.
      this.ChannelGroupPropertyChanged?.Invoke(this, new ChannelGroupChangeEventArgs(Adapters.CreateAdapter(layer) as IMultiChannelVisibleLayer, channelGroup, propertyName));
    }

    /// <summary>
    /// Raise event handler for channel property change event.
    /// </summary>
    /// <param name="layer">The layer that has a channel definition with changed property.</param>
    /// <param name="channel">The channel definition with Changed Property.</param>
    /// <param name="propertyName">The name of the property that changed.</param>
    private void OnChannelPropertyChanged(Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer layer, IChannelDefinition channel, string propertyName)
    {
      this.ChannelPropertyChanged?.Invoke(this, new ChannelChangeEventArgs(Adapters.CreateAdapter(layer) as IMultiChannelVisibleLayer, channel, propertyName));
    }

    #endregion Event Triggers

    /// <summary>
    /// Runs the action on the WPF dispatcher thread when called from another thread and blocks
    /// until it completes; with no Application (e.g. tests) it runs inline.
    /// </summary>
    private void DispatchIfNecessary(Action action)
    {
      var dispatcher = Application.Current != null ? Application.Current.Dispatcher : null;
      if (dispatcher != null && !dispatcher.CheckAccess())
        dispatcher.Invoke(action);
      else
        action();
    }

    /// <summary>
    /// A null target means the root list of layer groups; for a layer not yet in the target,
    /// newLayerIndex may equal the target's count, which appends at the end.
    /// </summary>
    private void MoveLayerInternal(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null)
    {
      var project = this.CurrentProject;
      var projectTarget = targetLayerGroup != null
        ? this.CurrentProject.FindLayer(targetLayerGroup.Guid) as Rendario.Applications.Perseus.Project.ILayerGroup
        : null;

      // The plugin layer is resolved by Guid so the move always acts on the project's own object,
      // not on the adapter.
      var projectLayer = this.CurrentProject.FindLayer(layer.Guid);
      if (projectLayer == null)
        throw new Exception(string.Format("Layer '{0}' not found.", layer.DisplayName));

      // Index range is checked against the root list only when no target group is given, and
      // against the target's layers otherwise.
      if (projectTarget == null && newLayerIndex.HasValue && (newLayerIndex < 0 || newLayerIndex > project.LayerGroups.Count - (project.LayerGroups.Contains(projectLayer as LayerGroup) ? 1 : 0)))
        throw new InvalidOperationException("You are not allowed to move this item there.");

      if (projectTarget != null && newLayerIndex.HasValue && (newLayerIndex < 0 || newLayerIndex > projectTarget.Layers.Count - (projectTarget.Layers.Contains(projectLayer) ? 1 : 0)))
        throw new InvalidOperationException("You are not allowed to move this item there.");

      // Taken before any removal, because SignalLayerMoved below reports the old parent.
      var projectParentGroup = this.CurrentProject.FindParentLayer(projectLayer);

      // we do not want hidden layers showing up between the index + _toNew.
      if (projectTarget != null)
      {
        // Hidden layers are pushed to the end of the target so that visible indexes from the tree
        // view match indexes in the list.
        for (int i = 0; i < projectTarget.Layers.Count; i++)
        {
          if (projectTarget.Layers[i].HiddenInTreeview)
            projectTarget.Layers.Move(i, projectTarget.Layers.Count - 1);
        }
      }

      // -1 means the layer is not yet in the target group (or the target is the root), so it must
      // be detached and inserted instead of moved.
      int sourceIndex = projectTarget != null ? projectTarget.Layers.IndexOf(projectLayer) : -1;

      // No-op when the layer is already at the requested index, or when no index is given and it
      // is already in the target.
      if (newLayerIndex == sourceIndex || (!newLayerIndex.HasValue && sourceIndex != -1))
        return;

      // With no index the layer goes to the end of the target group, or to the start of the root
      // list.
      int realIndex = newLayerIndex ?? (projectTarget != null ? projectTarget.Layers.Count : 0);

      if (sourceIndex < 0)
      {
        // Events for the layer are held back while it is removed and reinserted, so plugins do not
        // see a remove and an add for a move; the finally releases them even if an insert throws.
        this.projectWatcher.SuspendEventsForLayer(projectLayer);
        try
        {
          // A layer without a parent lives in the root list, which holds only LayerGroup objects.
          if (projectParentGroup == null)
            this.CurrentProject.LayerGroups.Remove(projectLayer as LayerGroup);
          else
            projectParentGroup.Layers.Remove(projectLayer);

          if (projectTarget != null)
            projectTarget.Layers.Insert(realIndex, projectLayer);
          else
          {
            this.CurrentProject.LayerGroups.Insert(realIndex, projectLayer as LayerGroup);
            // Root groups carry no parent Guid; it is cleared so the layer does not still point at
            // its old parent.
            projectLayer.ParentGuid = Guid.Empty;
          }
        }
        finally
        {
          this.projectWatcher.ReleaseEventsForLayer(projectLayer);
        }
      }
      else
      {
        // Moving within the root list with an index is not handled here; only a move inside a
        // target group reorders.
        if (projectTarget != null)
          projectTarget.Layers.Move(sourceIndex, realIndex);
      }

      this.projectWatcher.SignalLayerMoved(projectParentGroup, projectLayer);
    }

    private void MoveLayerForwardInternal(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      var parent = this.projectService.CurrentProject.FindParentLayer(layer);
      if (parent != null)
      {
        var index = parent.Layers.IndexOf(layer);
        // Forward means one index higher in the parent; MoveLayerInternal rejects an index past
        // the end.
        this.MoveLayerInternal(Adapters.CreateAdapter(layer), Adapters.CreateAdapter(parent), index + 1);
      }
      else
      {
        // Root groups are moved directly on the collection, without the moved signal of
        // MoveLayerInternal; the last one is refused, as Move would drop it.
        var index = this.projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup);
        if (index + 1 >= this.projectService.CurrentProject.LayerGroups.Count)
          throw new InvalidOperationException("You are not allowed to move this item there.");
        this.projectService.CurrentProject.LayerGroups.Move(index, index + 1);
      }
    }

    private void MoveLayerBackInternal(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      var parent = this.projectService.CurrentProject.FindParentLayer(layer);
      if (parent != null)
      {
        var index = parent.Layers.IndexOf(layer);
        // Back means one index lower; for the first layer this gives -1, which MoveLayerInternal
        // rejects.
        MoveLayerInternal(Adapters.CreateAdapter(layer), Adapters.CreateAdapter(parent), index - 1);
      }
      else
      {
        var index = this.projectService.CurrentProject.LayerGroups.IndexOf(layer as LayerGroup);
        if (index < 1)
          throw new InvalidOperationException("You are not allowed to move this item there.");
        this.projectService.CurrentProject.LayerGroups.Move(index, index - 1);
      }
    }

    private void DeleteLayerInternal(ILayer layer)
    {
      var projectLayer = this.CurrentProject.FindLayer(layer.Guid);
      if (projectLayer == null)
        throw new Exception("Layer not found.");

      this.DeleteLayerInternal(projectLayer);
    }

    /// <summary>
    /// Holder parts cannot be removed on their own; the whole holder is removed by clearing the
    /// project's Holder instead.
    /// </summary>
    private void DeleteLayerInternal(Rendario.Applications.Perseus.Project.ILayer layer)
    {
      //we do not support explicit deleting of holder component layers
      if (layer is HolderFiducialLayer || layer is HolderOutlineLayer)
        throw new InvalidOperationException(string.Format("Holder component layer '{0}' cannot be deleted directly.", layer.DisplayName));
      else if (layer is HolderLayer)
      {
        this.CurrentProject.Holder = null;
        return;
      }
      // Viewer pyramid and stitching data are dropped before the lock is taken, so running
      // registration and pyramid updates are stopped first.
      this.imagePyramidManager.ClearPyramid(layer.Guid);

      // assume all workflows work on tile layers for now
      var tileLayer = layer as TileLayer;
      if (tileLayer != null)
      {
        this.stitchManager.ClearStitchingDataStore(tileLayer, this.projectService.CurrentProject.FileSystemLocation);
        this.stitchManager.StopRegistration(tileLayer);
        this.imagePyramidManager.StopQueuedPyramidUpdates(tileLayer);
      }

      // Waits at most 5 seconds for exclusive access to the layer; children are deleted inside
      // this lock before the group itself.
      using (this.layerLockService[layer.Guid].WaitForExclusiveLock(TimeSpan.FromSeconds(5.0)))
      {
        if (layer is Rendario.Applications.Perseus.Project.ILayerGroup)
        {
          Rendario.Applications.Perseus.Project.ILayerGroup layerGroup = (Rendario.Applications.Perseus.Project.ILayerGroup)layer;
          // Always takes index 0 because each recursive delete removes that child from the list.
          while (layerGroup.Layers.Count > 0)
            this.DeleteLayerInternal(layerGroup.Layers[0]);
        }

        // The histogram is unregistered before the layer leaves the project.
        this.histogramService.UnregisterHistogram(layer);
        this.CurrentProject.DeleteLayer(layer);
      }
    }

    /// <summary>
    /// Deletes a channel from the specified multichannel visual layer.
    /// If the specified layer is the last remaining layer an error will be thrown.
    /// </summary>
    /// <param name="layerGuid">GUID to identify a multi-channel visual layer.</param>
    /// <param name="channelGuid">GUID to identify a channel within the specified multi-channel visual layer.</param>
    public void DeleteChannel(Guid layerGuid, Guid channelGuid)
    {
      this.DeleteChannels(layerGuid, new[] { channelGuid });
    }

    /// <summary>
    /// Deletes channels from the specified multichannel visual layer.
    /// If the specified layer is the last remaining layer an error will be thrown.
    /// </summary>
    /// <param name="layerGuid">GUID to identify a multi-channel visual layer.</param>
    /// <param name="channelGuids">GUIDs of channels to be deleted.</param>
    public void DeleteChannels(Guid layerGuid, IEnumerable<Guid> channelGuids)
    {
      Rendario.Applications.Perseus.Project.ILayer projectLayer = this.CurrentProject.FindLayer(layerGuid);
      if (projectLayer == null)
      {
        throw new ArgumentException(string.Format("Layer {0} is not found in the current project.", layerGuid));
      }

      var projectMultichannelLayer = projectLayer as Rendario.Applications.Perseus.Project.IMultiChannelVisibleLayer;
      if (projectMultichannelLayer == null)
      {
        throw new InvalidOperationException(string.Format("Layer {0} is not multichannel.", layerGuid));
      }

      // The enumerable is read here and again below, so it must give the same items each time;
      // only the count is compared, so duplicate Guids can pass this check.
      int numberOfChannelsToDelete = channelGuids.Count();
      // Refuses to delete every channel; a layer must keep at least one.
      if (projectMultichannelLayer.ChannelDefinitions.Count == numberOfChannelsToDelete)
      {
        throw new InvalidOperationException(string.Format("Cannot delete all channels in a layer {0}.", layerGuid));
      }

      var projectImagePyramidLayer = projectMultichannelLayer as ImagePyramidLayer;
      var projectTileLayer = projectMultichannelLayer as TileLayer;
      if (projectImagePyramidLayer == null && projectTileLayer == null)
      {
        throw new InvalidOperationException(string.Format("Layer {0} is not a valid layer for deleting channels.", layerGuid));
      }

      // Let's save the channel definitions and indexes into collection
      var channelDefinitionsToDelete = new List<ChannelDefinition>(numberOfChannelsToDelete);
      var channelIndexesToDelete = new List<int>(numberOfChannelsToDelete);
      // All channels are resolved before anything is deleted, so an unknown Guid throws without
      // changing the layer.
      foreach (var channelGuid in channelGuids)
      {
        ChannelDefinition channelDefinition = null;
        int channelIndex = -1;
        for (int index = 0; index < projectMultichannelLayer.ChannelDefinitions.Count; index++)
        {
          if (projectMultichannelLayer.ChannelDefinitions[index].Guid == channelGuid)
          {
            channelIndex = index;
            channelDefinition = projectMultichannelLayer.ChannelDefinitions[index];
            break;
          }
        }
        if (channelDefinition == null)
        {
          throw new InvalidOperationException(string.Format("Layer {0} does not contain a channel {1}.", layerGuid, channelGuid));
        }
        channelDefinitionsToDelete.Add(channelDefinition);
        channelIndexesToDelete.Add(channelIndex);
      }

      // Pause viewer and delete channeld
      using (this.viewerSuspendService.SuspendDrawing("Deleting channels"))
      {
        // Fixed two-second pause so the viewer has stopped drawing before channels and files
        // change under it.
        Thread.Sleep(2000); // Wait for viewer to be suspended

        if (projectImagePyramidLayer != null)
        {
          for (int i = 0; i < channelDefinitionsToDelete.Count; i++)
          {
            // Each removal shifts the later channels, so the index is the channel's current one.
            this.DeleteChannelInternal(projectImagePyramidLayer, channelDefinitionsToDelete[i], projectImagePyramidLayer.ChannelDefinitions.IndexOf(channelDefinitionsToDelete[i]));
          }
        }
        else
        {
          for (int i = 0; i < channelDefinitionsToDelete.Count; i++)
          {
            this.DeleteChannelInternal(projectTileLayer, channelDefinitionsToDelete[i]);
          }
        }
      }
    }

    private void DeleteChannelInternal(ImagePyramidLayer projectImagePyramidLayer, ChannelDefinition channelDefinition, int channelIndex)
    {
      // Remove channel from files system first
      if (this.imagePyramidManager.RemoveChannelFromPyramidOnDisc(projectImagePyramidLayer, channelIndex))
      {
        // Then unregister channel from workflows if those were successfully updated
        this.histogramService.UnregisterHistogram(channelDefinition.Guid);
        projectImagePyramidLayer.ChannelDefinitions.Remove(channelDefinition);
      }

      // Finally refresh images of the layer in the viewer
      this.imagePyramidManager.RefreshImagePyramidLayer(projectImagePyramidLayer);
    }

    private void DeleteChannelInternal(TileLayer projectTileLayer, ChannelDefinition channelDefinition)
    {
      this.tileLayerService.DeleteChannelInTileLayer(projectTileLayer, channelDefinition);
    }

    /// <summary>
    /// Creates the a layer group internally.
    /// </summary>
    /// <param name="name">The name to use for the new layer group.</param>
    /// <param name="targetLayerGroup">In what layer group this new group should go.</param>
    /// <param name="hiddenInTreeview">if set to <c>true</c> [hidden in treeview] [is the layer to be added hidden in the layer tree].</param>
    /// <param name="previewCreationCallback">The preview creation callback.</param>
    /// <returns>Returns the newly created layer group.</returns>
    public ILayerGroup CreateLayerGroupInternal(string name, ILayerGroup targetLayerGroup, bool hiddenInTreeview, LayerGroupCallback previewCreationCallback)
    {
      // The group is named and configured before it is added so the project sees it complete on
      // insertion.
      var group = new LayerGroup();
      group.DisplayName = name;
      group.IsSelected = false;
      group.HiddenInTreeview = hiddenInTreeview;

      var targetProjectGroup = this.FindTargetProjectGroup(targetLayerGroup);

      // The name may be changed here to be unique within the target, before the preview adapter is
      // made and the callback sees it.
      this.CurrentProject.AssignUniqueLayerName(targetProjectGroup, group);
      var layerPreview = Adapters.CreateAdapter(group);

      // The callback runs before the group is added, so it can set up the preview while the group
      // is not yet in the project.
      if (previewCreationCallback != null)
        previewCreationCallback(layerPreview);

      if (targetProjectGroup != null)
        targetProjectGroup.Layers.Add(group);
      else
        this.CurrentProject.LayerGroups.Add(group);

      return layerPreview;
    }

    /// <summary>
    /// Returns null for a null target, meaning the root; a given target that is not a group in the
    /// project throws.
    /// </summary>
    private Rendario.Applications.Perseus.Project.ILayerGroup FindTargetProjectGroup(ILayerGroup targetLayerGroup)
    {
      Rendario.Applications.Perseus.Project.ILayerGroup targetProjectGroup = null;
      if (targetLayerGroup != null)
      {
        targetProjectGroup = this.CurrentProject.FindLayer(targetLayerGroup.Guid) as Rendario.Applications.Perseus.Project.ILayerGroup;
        if (targetProjectGroup == null)
          throw new Exception("Target Layer not found");
      }

      return targetProjectGroup;
    }

    private string VerifyLayerDisplayNameInternal(ILayer layer, string displayName)
    {
      if (layer == null)
        throw new ArgumentNullException("Layer must be specified.");

      string errorMsg = string.Empty;
      // The display name must also be a valid file name.
      if (FileNameHelper.IsInvalid(displayName, "Display Name", out errorMsg))
        throw new ArgumentException(errorMsg);

      // trailing whitespace and periods are stripped by Perseus
      var trimmedDisplayName = displayName.TrimEnd(new[] { ' ', '.' });

      // Uniqueness is checked against all visible layers in the project, excluding the layer
      // itself; hidden layers may share names.
      foreach (var otherLayer in this.CurrentProject.AllLayers<Rendario.Applications.Perseus.Project.ILayer>().Where(otherLayer => !otherLayer.HiddenInTreeview && otherLayer.Guid != layer.Guid))
      {
        // Comparison is ordinal and case-sensitive, against the trimmed name.
        if (otherLayer.DisplayName.Equals(trimmedDisplayName))
          throw new ArgumentException("Display Name must be unique");
      }

      return trimmedDisplayName;
    }

    /// <summary>
    /// Moves the layer to specified layer group.
    /// </summary>
    /// <param name="layer">Layer to be moved.</param>
    /// <param name="targetLayerGroup">Where the given layer will be moved to.</param>
    /// <param name="newLayerIndex">The layer index.</param>
    public void MoveLayer(ILayer layer, ILayerGroup targetLayerGroup, int? newLayerIndex = null)
    {
      // Moves run on the UI thread since they change project collections bound to the tree view.
      this.DispatchIfNecessary(() => { this.MoveLayerInternal(layer, targetLayerGroup, newLayerIndex); });
    }

    /// <summary>
    /// Moves the layer backward in the project tree.
    /// </summary>
    /// <param name="layer">The layer.</param>
    public void MoveLayerBack(ILayer layer)
    {
      var projectLayer = Adapters.GetLayerForAdapter(layer);
      this.DispatchIfNecessary(() => { MoveLayerBackInternal(projectLayer); });
    }

    /// <summary>
    /// Moves the layer forwards in project tree.
    /// </summary>
    /// <param name="layer">The layer.</param>
    public void MoveLayerForward(ILayer layer)
    {
      var projectLayer = Adapters.GetLayerForAdapter(layer);
      this.DispatchIfNecessary(() => { MoveLayerForwardInternal(projectLayer); });
    }

    /// <summary>
    /// Delete a multi-destroy plugin layer.
    /// </summary>
    /// <param name="layer">Layer to destroy.</param>
    public void DeleteLayer(ILayer layer)
    {
      // Null only affects the log text; DeleteLayerInternal still reads layer.Guid.
      string layerName = layer != null ? layer.DisplayName : "unknown layer";
      using (Performance.Log("Delete layer: " + layerName))
      {
        this.DeleteLayerInternal(layer);
      }
    }

    /// <summary>
    /// Create a layer group
    /// </summary>
    /// <param name="name">The name to use for the new layer group.</param>
    /// <param name="targetLayerGroup">In what layer group this new group should go.</param>
    /// <param name="hiddenInTreeview">if set to <c>true</c> [hidden in treeview] [is the layer to be added hidden in the layer tree].</param>
    /// <param name="previewCreationCallback">The preview creation callback.</param>
    /// <returns>Returns the newly created layergroup.</returns>
    public ILayerGroup CreateLayerGroup(string name, ILayerGroup targetLayerGroup = null, bool hiddenInTreeview = false, LayerGroupCallback previewCreationCallback = null)
    {
      ILayerGroup createdGroup = null;

      this.DispatchIfNecessary(() =>
        {
          createdGroup = CreateLayerGroupInternal(name, targetLayerGroup, hiddenInTreeview, previewCreationCallback);
        });

      // Set by the dispatched action, which has finished before this returns because
      // DispatchIfNecessary blocks.
      return createdGroup;
    }

    /// <summary>
    /// Create new Annotation Plugin Layer.
    /// </summary>
    /// <param name="name">The annotation layer name.</param>
    /// <param name="targetLayerGroup">In what Layer group to add the new layer.</param>
    /// <param name="position">The position.</param>
    /// <param name="layerRotation">The layer rotation.</param>
    /// <param name="width">The width.</param>
    /// <param name="height">The height.</param>
    /// <param name="annotationManager">The Annotation Manager.</param>
    /// <param name="hiddenInTreeview">if set to <c>true</c> [hidden in treeview] [is the layer to be added hidden in the layer tree].</param>
    /// <param name="expandParent">if set to <c>true</c> [expand parent].</param>
    /// <param name="withCenterCrosshairs">if set to <c>true</c> [with center crosshairs].</param>
    /// <param name="checkDisplayName">if set to <c>true</c> [check display name].</param>
    /// <returns>Returns the newly created AnnotationLayerPreview.</returns>
    public IAnnotationLayer CreateAnnotationLayer(string name, ILayerGroup targetLayerGroup, Position position, BaseTypes.Angle layerRotation, BaseTypes.Length width, BaseTypes.Length height, IAnnotationManager annotationManager, bool hiddenInTreeview = false, bool expandParent = true, bool withCenterCrosshairs = false, bool checkDisplayName = true)
    {
      IAnnotationLayer createdAnnotationLayer = null;

      this.DispatchIfNecessary(() =>
      {
        createdAnnotationLayer = CreateAnnotationLayerInternal(name, targetLayerGroup, position, layerRotation, width, height, annotationManager, hiddenInTreeview, expandParent, withCenterCrosshairs, checkDisplayName);
      });

      return createdAnnotationLayer;
    }

    private IAnnotationLayer CreateAnnotationLayerInternal(string name, ILayerGroup targetLayerGroup, Position position, BaseTypes.Angle layerRotation, BaseTypes.Length width, BaseTypes.Length height, IAnnotationManager annotationManager, bool hiddenInTreeview, bool expandParent, bool withCenterCrosshairs, bool checkDisplayName)
    {
      var targetProjectGroup = FindTargetProjectGroup(targetLayerGroup);
      var sizeLength = new SizeLength(width.ToRendarioType(), height.ToRendarioType());

      var createdLayer = this.tileLayerService.CreateNewAnnotationLayer(annotationManager, targetProjectGroup, name, position.ToSal(), sizeLength, layerRotation.ToRendarioType(), hiddenInTreeview, expandParent, withCenterCrosshairs, checkDisplayName);

      return Adapters.CreateAdapter(createdLayer);
    }

    /// <summary>
    /// Creates the image layer.
    /// </summary>
    /// <param name="layerName">Name of the layer.</param>
    /// <param name="targetGroup"> In what Layer group to add the new layer.</param>
    /// <param name="sourceImagePath">The image source path.</param>
    /// <param name="position">The position of the image.</param>
    /// <param name="rotation">The angular rotation of the image.</param>
    /// <param name="hfw">The horizontal field width of the image.</param>
    /// <param name="imageLayerManager">Optional ImageLayerManager that will be notified about the new image layer</param>
    /// <param name="addAsBackground">Optionally add the new layer above the first tile layer (e.g. for slice image or composite background)</param>
    /// <returns>
    /// The newly created image layer.
    /// </returns>
    public IImageLayer CreateImagePyramidLayer(string layerName, ILayerGroup targetGroup, string sourceImagePath, Position position, BaseTypes.Angle rotation, BaseTypes.Length hfw, IImageLayerManager imageLayerManager, bool addAsBackground = false )
    {
      // Get a handle to the Perseus group object that we will be adding to
      var targetProjectGroup = Adapters.GetLayerForAdapter(targetGroup) as Rendario.Applications.Perseus.Project.ILayerGroup;
      // Returns null when the target group cannot be resolved, rather than throwing.
      if (targetProjectGroup == null)
      {
        return null;
      }

      ImagePyramidLayer imageLayer = new ImagePyramidLayer(layerName, false, sourceImagePath);
      this.projectService.CurrentProject.AssignUniqueLayerName(targetProjectGroup, imageLayer);

      imageLayer.StagePosition = position.ToSal();
      imageLayer.HorizontalFieldWidth = hfw.ToRendarioType();
      using (ImageFileHelper imageFileHelper = new ImageFileHelper(sourceImagePath))
      {
        // Vertical field width follows the image's pixel aspect ratio, e.g. 2000 x 1000 pixels
        // with an HFW of 1 mm gives a VFW of 0.5 mm.
        var aspectRatio = (double)imageFileHelper.PixelWidth / imageFileHelper.PixelHeight;
        imageLayer.VerticalFieldWidth = imageLayer.HorizontalFieldWidth / aspectRatio;
      }

      imageLayer.LayerRotation = rotation.ToRendarioType();
      imageLayer.IsAligned = true;

      /*
      * Note: Starting a task that accesses a UI component will not work.
      * Use a manual reset event to allow the the task to access the UI component
     */
      ManualResetEvent doneEvent = new ManualResetEvent(false);
      Exception error = null;

      // The pyramid is built on a worker while this thread waits on doneEvent; the layer is added
      // to the project only afterwards on the UI thread.
      Task.Factory.StartNew(() =>
      {
        using (ImageFileHelper imageFileHelper = new ImageFileHelper(sourceImagePath))
        {


          var creator = this.imagePyramidManager.CreatePyramidFromImage(imageFileHelper, imageLayer);
          creator.Finished += (object sender, BackgroundProcessFinishedEventArgs args) =>
          {
            try
            {
              // A pyramid that failed gets no histogram; its error is thrown to the caller below.
              error = args.Exception;
              if (error != null)
                return;
              // Pyramid has been successfully built, calculate histograms so that new layer has contrast limits set properly
              using (var histogramCalculator = new ImagePyramidHistogramCalculator())
              {
                // Histograms are computed on the finished pyramid so the new layer starts with
                // contrast limits; only the first channel is used.
                var pyramid = this.imagePyramidManager.Get(imageLayer.Guid);
                var histogram = this.histogramService.GetOrCreateHistogram(imageLayer.ChannelDefinitions[0].Guid);
                histogramCalculator.Initialize(pyramid, histogram);
                ManualResetEvent finished = new ManualResetEvent(false);
                histogramCalculator.Finished += (object calculatorSender, BackgroundProcessFinishedEventArgs calculatorArgs) =>
                {
                  finished.Set();
                };
                histogramCalculator.Run();
                // Blocks the Finished handler until the histogram is done, so doneEvent is set only
                // after both steps.
                finished.WaitOne();
              }
            }
            catch (Exception ex)
            {
              error = ex;
            }
            finally
            {
              // Set whatever happened above; only if the Finished event never fires is doneEvent
              // never set and both waits block.
              doneEvent.Set();
            }
          };
          creator.Run();
          doneEvent.WaitOne();
          ((BackgroundProcess)(object)creator).Dispose();
        }
      }).ContinueWith(task => { error = task.Exception.InnerException; doneEvent.Set(); }, TaskContinuationOptions.OnlyOnFaulted);

      // The caller blocks here until the pyramid and histogram are built, or either step failed.
      doneEvent.WaitOne();
      if (error != null)
        throw new InvalidOperationException(string.Format("The image pyramid of layer '{0}' could not be created.", layerName), error);


      // Added after the pyramid exists so the viewer finds data when the layer appears.
      this.DispatchIfNecessary(() => { AddLayerToProject(targetProjectGroup, imageLayer, addAsBackground); });

      Adapters.CreateAdapter(imageLayer);
      // The adapter returned to the caller.
      var createdLayerPreview = Adapters.CreateAdapter(imageLayer);

      // only notify layer manager when everything is done (e.g. for receiving histogram update notifications)
      if (imageLayerManager != null)
        imageLayerManager.OnCreateNewImageLayer(createdLayerPreview);

      return createdLayerPreview;
    }


    /// <summary>
    /// Helper function to add a layer to the project asynchronously
    /// </summary>
    /// <param name="targetGroup">The layer group to which the layer is supposed to be added.</param>
    /// <param name="layer">The layer.</param>
    /// <param name="addAsBackground">Whether to add the layer above the first tile layer e.g. for background images.</param>
    private void AddLayerToProject(Rendario.Applications.Perseus.Project.ILayerGroup targetGroup, Rendario.Applications.Perseus.Project.ILayer layer, bool addAsBackground)
    {
      try
      {
        if (targetGroup != null)
        {
          // Locks on the project object so other code that locks it does not see the group's list
          // mid-change.
          lock (this.projectService.CurrentProject)
          {
            if (addAsBackground)
            {
              // Add image as the topmost background image, i.e. just above the first tile layer.
              // Background purpose: slice image or tile stamp background.
              var tileLayer = targetGroup.Layers.FirstOrDefault(l => l is TileLayer);
              // Inserting at the first tile layer's index puts the image just above it; with no
              // tile layer it goes at the end.
              int newIndex = (tileLayer != null) ? targetGroup.Layers.IndexOf(tileLayer) : targetGroup.Layers.Count;
              targetGroup.Layers.Insert(newIndex, layer);
            }
            else
            {
              targetGroup.Layers.Add(layer);
            }
          }
        }
      }
      catch (Exception ex)
      {
        // Errors are logged and shown rather than thrown, so the caller still gets the adapter of
        // a layer that was not added.
        Log.Error("Error adding data to project", ex);
        MapsServices.GetService<IDialogService>().ShowUnexpectedError("Error adding data to project", ex);
      }
    }

    /// <summary>
    /// Creates the specified layer. the new layer will have the same attributes and grid setup as the specified one.
    /// </summary>
    /// <param name="name">The name.</param>
    /// <param name="targetLayerGroup">In what layer group this new layer should go.</param>
    /// <param name="position">The position of the new layers origin</param>
    /// <param name="tileLayerToCopy">The tile layer to copy.</param>
    /// <param name="newPluginGuid">The plugin Guid of the new tilelayer. To be specified by the calling plugin</param>
    /// <returns>
    /// Returns the newly created TileLayerPreview.
    /// </returns>
    public ITileLayer CopyTileLayer(string name, ILayerGroup targetLayerGroup, Position position, ITileLayer tileLayerToCopy, Guid? newPluginGuid = null)
    {
      var projectTarget = this.FindTargetProjectGroup(targetLayerGroup);
      var projectTileLayerToCopy = Adapters.GetTileLayerForAdapter(tileLayerToCopy);

      var newTileLayer = this.tileLayerService.CopyGrid(projectTileLayerToCopy, projectTarget, name, newPluginGuid);
      // The copy takes its grid from the source but its origin from the given position.
      newTileLayer.Origin = position.ToSal();

      return Adapters.CreateAdapter(newTileLayer);
    }

    /// <summary>
    /// Create a new Tile Layer
    /// </summary>
    /// <param name="parameters">The TileLayer creation parameters</param>
    /// <returns>
    /// Returns the created TileLayerPreview.
    /// </returns>
    public ITileLayer CreateNewTileLayer(TileLayerCreationParameters parameters)
    {
      TileLayer createdTileLayer = null;
      this.DispatchIfNecessary(() =>
      {
        createdTileLayer = this.tileLayerService.CreateNewTileLayer(parameters);
      });

      return Adapters.CreateAdapter(createdTileLayer);
    }

    /// <summary>
    /// Same as CreateNewTileLayer but returns the project layer instead of a plugin adapter.
    /// </summary>
    TileLayer ICoreLayersManagerService.CreateNewTileLayer(TileLayerCreationParameters parameters)
    {
      TileLayer createdTileLayer = null;
      this.DispatchIfNecessary(() => { createdTileLayer = this.tileLayerService.CreateNewTileLayer(parameters); });

      return createdTileLayer;
    }

    /// <summary>
    /// Verifies the given display name for a layer. If the result is not null, it is guaranteed to be valid.
    /// </summary>
    /// <param name="layer">The layer or null if no layer is to be involved.</param>
    /// <param name="displayName">The display name for the layer.</param>
    /// <returns>The value that will be applied for the new layer name.</returns>
    public string VerifyLayerDisplayName(ILayer layer, string displayName)
    {
      string resultName = null;
      // Returns null only if validation throws; otherwise the trimmed name.
      this.DispatchIfNecessary(() => { resultName = VerifyLayerDisplayNameInternal(layer, displayName); });

      return resultName;
    }

    /// <summary>
    /// Gets the tile layer to tile images directory mapping for the specified layer.
    /// </summary>
    /// <param name="layer">Layer to retrieve tiles location for.</param>
    /// <returns>
    /// Path to the specified layers tiles
    /// </returns>
    public string GetTilesLocation(ITileLayer layer)
    {
      var projectTileLayer = Adapters.GetTileLayerForAdapter(layer);
      return projectTileLayer.GetTilesLocation(this.CurrentProject.FileSystemLocation);
    }

    private void OpenPyramidImageFile(ImageFileHelper imageFileHelper, string file, bool useBioFormats)
    {
      try
      {
        imageFileHelper.OpenImageFile(file, useBioFormats);
      }
      catch (Exception e)
      {
        Log.Error(string.Format("Exception thrown when trying to open file {0}", file), e);
        throw new Exception("Could not read information from image file.");
      }
    }

    /// <summary>
    /// Calculate the data size needed for viewing the image pyramid.
    /// </summary>
    /// <param name="layer">The layer for which to calculate the viewing pyramid data size.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <param name="channelsToProcess">Specific channels to process in the tile layer (default=no filter)</param>
    /// <returns>The size of the viewer pyramid.</returns>
    public async Task<BaseTypes.DataSize> EstimatePyramidDataSize(ITileLayer layer, CancellationToken cancellationToken, int? channelsToProcess = null)
    {
      return await EstimatePyramidDataSizeInternal(layer, cancellationToken, channelsToProcess).ConfigureAwait(false);
    }

    /// <summary>
    /// Calculate the data size for the core of the layer. This is the size of used tiles being used.
    /// It is a worse case calculation which assumes that all tiles are the same size.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <param name="cancellationToken">The cancellation token</param>
    /// <returns>The size of the core</returns>
    public async Task<BaseTypes.DataSize> EstimateLayerCoreDataSize(ITileLayer layer, CancellationToken cancellationToken)
    {
      return await EstimateLayerCoreDataInternal(layer, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The method finds the plugin that owns the layer and returns it.
    /// </summary>
    /// <param name="tileLayer">The parent tile layer</param>
    /// <returns>The plugin corresponding to the parent tile layer or null, if no such plugin exists.</returns>
    public ITileLayerManager GetTileLayerManager(ITileLayer tileLayer)
    {
      return pluginContainer.GetTileLayerManager(tileLayer);
    }

    /// <summary>
    /// Finds the layer with the given guid.
    /// </summary>
    /// <param name="layerGuid">GUID to identify an layer.</param>
    /// <returns>
    /// Returns the layer.
    /// </returns>
    public ILayer FindLayer(Guid layerGuid)
    {
      var project = this.CurrentProject;
      // Returns the adapter of null when no project is open or the Guid is not found.
      return Adapters.CreateAdapter(project?.FindLayer(layerGuid));
    }

    /// <summary>
    /// Finds the parent of the layer with the given guid.
    /// </summary>
    /// <param name="layerGuid">GUID to specify a layer.</param>
    /// <returns>
    /// Returns the parent of the layer having the given GUID.
    /// </returns>
    /// <exception cref="System.ArgumentException">Layer with guid must exist</exception>
    public ILayerGroup FindParent(Guid layerGuid)
    {
      var layer = this.CurrentProject.FindLayer(layerGuid);
      if (layer == null)
        throw new ArgumentException(String.Format("Layer with guid {0} does not exist", layerGuid));

      return Adapters.CreateAdapter(this.CurrentProject.FindParentLayer(layer));
    }

    /// <summary>
    /// Finds the nearest parent of type.
    /// </summary>
    /// <typeparam name="T">Type to search for</typeparam>
    /// <param name="layerGuid">GUID to specify a layer.</param>
    /// <returns>
    /// Returns the nearest layer group of the specified type.
    /// </returns>
    /// <exception cref="System.ArgumentException">Layer with guid must exist</exception>
    public T FindNearestParentOfType<T>(Guid layerGuid)
    {
      var layer = this.CurrentProject.FindLayer(layerGuid);
      ILayerGroup foundParent = null;
      if (layer == null)
        throw new ArgumentException(String.Format("Layer with guid {0} does not exist", layerGuid));

      // Walks up the parents until a group of type T is found or the root is passed, in which case
      // the result is default.
      do
      {
        layer = this.CurrentProject.FindParentLayer(layer);
        foundParent = Adapters.CreateAdapter((Rendario.Applications.Perseus.Project.ILayerGroup)layer);
      } while (foundParent != null && !(foundParent is T));

      return (T)(object)foundParent;
    }

    /// <summary>
    /// Finds the nearest layer group.
    /// </summary>
    /// <param name="startLayer">The start layer.</param>
    /// <returns>
    /// Returns the nearest layer group.
    /// </returns>
    public ILayerGroup FindNearestLayerGroup(ILayer startLayer)
    {
      var foundParent = startLayer as ILayerGroup ?? FindParent(startLayer.Guid);
      // Stops at the first plain group adapter; a layer that is not a group starts from its parent.
      while (foundParent != null && foundParent.GetType() != typeof(GroupLayerAdapter))
        foundParent = FindParent(foundParent.Guid);

      return foundParent;
    }

    /// <summary>
    /// Determines whether the specified layer is under a group layer which is hidden in layer tree view.
    /// </summary>
    /// <param name="layer">The layer.</param>
    /// <returns>
    /// Returns true if the specified layer is in a hidden group layer
    /// </returns>
    public bool IsLayerInHiddenGroupLayer(ILayer layer)
    {
      if (layer == null)
        return false;
      var parent = FindNearestLayerGroup(layer);
      // Any invisible ancestor group makes the layer count as hidden.
      while (parent != null)
      {
        if (!parent.Visible)
          return true;
        parent = FindParent(parent.Guid);
      }

      return false;
    }

    /// <summary>
    /// Gets the root layer groups.
    /// </summary>
    /// <returns>Provides enumeration of root layer groups.</returns>
    public IEnumerable<ILayerGroup> GetRootLayerGroups()
    {
      // Yields nothing when no project is open; evaluated lazily, so the project is read when
      // enumerated.
      if (this.CurrentProject != null)
      {
        foreach (var group in this.CurrentProject.LayerGroups)
        {
          yield return Adapters.CreateAdapter(group);
        }
      }
    }

    /// <summary>
    /// Gets all layers.
    /// </summary>
    /// <returns>Provides enumeration of layers in project.</returns>
    public IEnumerable<ILayer> GetAllLayers()
    {
      if (this.CurrentProject != null)
      {
        var projectLayers = this.CurrentProject.AllLayers<Rendario.Applications.Perseus.Project.ILayer>();

        foreach (var layer in projectLayers)
        {
          yield return Adapters.CreateAdapter(layer);
        }
      }
    }

    /// <summary>
    /// Create new tile layer with subtiles based on the given input tile
    /// </summary>
    /// <param name="currentTileLayer">The current tile layer.</param>
    /// <param name="selectedTile">The selected Tile.</param>
    /// <param name="numberSubtiles">The number subtiles.</param>
    /// <param name="targetGroup">The target layer group.</param>
    /// <param name="tileLayerManager">The plugin that manages this Tile Layer</param>
    /// <returns>The new tile layer</returns>
    public ITileLayer CreateSubTiles(ITileLayer currentTileLayer, ITile selectedTile, uint numberSubtiles, ILayerGroup targetGroup, ITileLayerManager tileLayerManager)
    {
      // create new tile layer with subtiles
      string layerName = string.Format("{0} ({1},{2})", currentTileLayer.DisplayName, (selectedTile.Column + 1), (selectedTile.Row + 1));

      // initialize staging positioning to get tile center position (of given tile)
      StagePositioning staging = new StagePositioning(
        currentTileLayer.Origin.ToBaseType().ToPointLength(),
        currentTileLayer.Columns,
        currentTileLayer.Rows,
        currentTileLayer.TileHfw.ToRendarioType(),
        currentTileLayer.TileVfw.ToRendarioType(),
        currentTileLayer.HorizontalOverlap.ToRendarioType(),
        currentTileLayer.VerticalOverlap.ToRendarioType(),
        false, // if the tile layer acquisition would be prevented (due to std. deviation warning) its definitely not acquire-able thus: false
        PointD.NULL /* no need to set - tile centers are retrieved directly */,
        PointD.NULL,
        currentTileLayer.ScanRotation.ToRendarioType());

      // The area of the selected tile, which the subtiles divide into numberSubtiles per side.
      var tileArea = staging.GetTileArea((uint)selectedTile.Row, (uint)selectedTile.Column);

      // The new layer is centred on the selected tile.
      var tileCenter = staging.GetCenterPositionOfTile((uint)selectedTile.Row, (uint)selectedTile.Column);

      // calculate (subtile) tile width and tile height
      var newTileSize = StagePositioning.GetTileSize(
          numberSubtiles,
          tileArea.Width,
          currentTileLayer.HorizontalOverlap.ToRendarioType()).ToBaseType(); // derived tile width/height are expected in mm

      // Origin X and Y come from the tile centre; Z and R are kept from the source layer.
      TileLayerCreationParameters tileLayerParameters = new TileLayerCreationParameters(
        new Position(
          BaseTypes.Length.FromMeters(tileCenter.X.GetValue(LinearUnit.Meters)),
          BaseTypes.Length.FromMeters(tileCenter.Y.GetValue(LinearUnit.Meters)),
          currentTileLayer.Origin.ToBaseType().Z,
          currentTileLayer.Origin.ToBaseType().R),
        false /* no vendor tiles */)
      {
        Name = layerName,
        TargetGroup = targetGroup,

        // rotation of current tile layer (empty tile layer)
        AreaRotation = currentTileLayer.ScanRotation.ToBaseType(),

        Rows = numberSubtiles,
        Columns = numberSubtiles,
        TileHfw = newTileSize,
        TileLayerManager = tileLayerManager
      };

      // Rows, columns and tile width are set again after creation as well as in the parameters.
      ITileLayer newTileLayer = this.CreateNewTileLayer(tileLayerParameters);
      newTileLayer.Rows = numberSubtiles;
      newTileLayer.Columns = numberSubtiles;
      newTileLayer.TileHfw = newTileSize.ToPluginType(); // Currently the rows and columns aren't updated soon enough for the below lines to work properly
      return newTileLayer;
    }

    private Task<BaseTypes.DataSize> EstimateLayerCoreDataInternal(ITileLayer layer, CancellationToken cancellationToken)
    {
      var projectTileLayer = this.CurrentProject.FindLayer(layer.Guid) as TileLayer;

      // A destroyed or missing layer reports zero sizes rather than throwing.
      if (layer.IsDestroyed || projectTileLayer == null)
      {
        var unknownDataSize = new Rendario.Applications.Perseus.Base.Types.DataSize(0, 0, 0);
        return Task.FromResult(unknownDataSize);
      }

      // Any bit depth other than 16 is counted as one byte per pixel.
      int bytesPerPixel = projectTileLayer.PixelFormat.BitsPerPixel == 16 ? 2 : 1;
      // Per-image estimate, e.g. 2 bytes x 2048 x 2048 + 78500 = 8467108 bytes for a 16-bit tile.
      long bytesPerImage = (long)bytesPerPixel * projectTileLayer.ScanResolution.Width * projectTileLayer.ScanResolution.Height + 78500; // Approximately the metadata size.
      long dataAcquired = 0;
      long dataQueued = 0;
      for (int col = 0; col < projectTileLayer.Columns; col++)
      {
        for (int row = 0; row < projectTileLayer.Rows; row++)
        {
          TileData tileData = projectTileLayer.Tiles[col, row];
          // Null tile slots are not part of the grid and add nothing.
          if (tileData != null)
          {
            for (int t = 0; t < projectTileLayer.TimeFrames; t++)
            {
              // Ensure that the core data calculation finishes in a reasonable amount of time (e.g. while program is closing down)
              if (cancellationToken.IsCancellationRequested)
              {
                Log.Info("EstimateLayerCoreDataInternal task has been canceled.");
                cancellationToken.ThrowIfCancellationRequested();
              }
              for (int plane = projectTileLayer.FirstPlaneIndex; plane < projectTileLayer.FirstPlaneIndex + projectTileLayer.Planes; plane++)
              {
                for (int c = 0; c < projectTileLayer.ChannelDefinitions.Count; c++)
                {
                  try
                  {
                    // Acquired images count toward both totals; queued ones only toward the queued
                    // total, so queued is never below acquired.
                    if (tileData.TileLayer != null && !string.IsNullOrEmpty(tileData.GetImageFilename(c, plane, t)))
                    {
                      dataAcquired += bytesPerImage;
                      dataQueued += bytesPerImage;
                    }
                    else
                    {
                      if (tileData.Queued)
                        dataQueued += bytesPerImage;
                    }
                  }
                  catch (ArgumentOutOfRangeException)
                  {
                    //Ignored - ChannelDefinitions/FirstPlaneIndex array is out of sync
                  }
                }
              }
            }
          }
        }
      }

      // Both totals get a 1% margin, e.g. 8467108 bytes becomes 8551779.
      var dataSize = new Rendario.Applications.Perseus.Base.Types.DataSize((long)(dataAcquired * 1.01), (long)(dataQueued * 1.01), 0);
      return Task.FromResult(dataSize);
    }

    /// <summary>
    /// Runs synchronously and blocks on the calculator despite returning a Task.
    /// </summary>
    private Task<BaseTypes.DataSize> EstimatePyramidDataSizeInternal(ITileLayer layer, CancellationToken cancellationToken, int? channelsToProcess = null)
    {
      var projectTileLayer = this.CurrentProject.FindLayer(layer.Guid) as TileLayer;
      var dataSize = new Rendario.Applications.Perseus.Base.Types.DataSize(0, 0, 0);

      if (!layer.IsDestroyed && projectTileLayer != null)
      {
        // Ensure that the viewer pyramid calculation finishes in a reasonable amount of time (e.g. while program is closing down)
        if (cancellationToken.IsCancellationRequested)
        {
          Log.Info("EstimatePyramidDataSizeInternal task has been canceled.");
          cancellationToken.ThrowIfCancellationRequested();
        }

        var calculator = this.imagePyramidManager.EstimatePyramidDataSize(
          projectTileLayer,
          channelsToProcess);

        ManualResetEvent wait = new ManualResetEvent(false);
        calculator.Finished += (object o, BackgroundProcessFinishedEventArgs e) =>
        {
          dataSize = new Rendario.Applications.Perseus.Base.Types.DataSize(calculator.AcquiredSpace, calculator.TotalSpace, calculator.SpacePerChannel);
          wait.Set();
        };
        calculator.Run();
        // Blocks until the calculator raises Finished; dataSize is replaced from its results
        // inside that handler.
        wait.WaitOne();
      }

      return Task.FromResult(dataSize);
    }
  }
}
