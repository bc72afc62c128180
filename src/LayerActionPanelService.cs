using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;
using Rendario.Applications.Perseus.Base.Types;
using System.Collections;

namespace Maps.Plugins.Services {
  /// <summary>
  /// LayerActionPanelService manages actions related to layers available within the application.
  /// </summary>
  public class LayerActionPanelService : ILayerActionPanelService {
    #region Private Member variables.

    private IApplicationService applicationService;
    private ISelectionService selectionService;
    private ILayersManagerService layersManangerService;

    private ObservableCollection<ILayerActionListInternal> lists;

    private ILayer selectedLayer;
    private ILayerActionListInternal selectedList;
    #endregion

    #region Constructor
    /// <summary>
    /// All three services are required; a null one throws ArgumentException before any event
    /// subscription is made.
    /// </summary>
    public LayerActionPanelService(ILayersManagerService layersManangerService, ISelectionService selectionService,
        IApplicationService applicationService) {
      lists = new ObservableCollection<ILayerActionListInternal>();
      this.layersManangerService = layersManangerService;
      if (this.layersManangerService == null)
        throw new ArgumentException("Layer manager service not available.");

      this.applicationService = applicationService;
      if (this.applicationService == null)
        throw new ArgumentException("Application service not available.");

      this.selectionService = selectionService;
      if (selectionService == null)
        throw new ArgumentException("Selection service not available.");

      // Lambdas wrap the handlers, so these subscriptions cannot be removed later.
      selectionService.CurrentLayerChanged += (o, e) => SelectionService_CurrentLayerChanged();

      applicationService.CurrentProjectChanged += (o, e) => OnProjectChanged();

      // Initial selection mirrors the selection service; with no lists yet, SelectedList ends up
      // null.
      SelectedLayer = selectionService.CurrentLayer;
      SelectedList = FindListForLayer(SelectedLayer);
    }
    #endregion

    #region Interface Implementations
    /// <summary>
    /// Occurs when the action menu should be opened or closed.
    /// </summary>
    public event EventHandler<bool> PanelOpenRequestedChanged;

    /// <summary>
    /// Gets a value indicating whether [panel open requested].
    /// </summary>
    /// <value>
    ///   <c>true</c> if [panel open requested]; otherwise, <c>false</c>.
    /// </value>
    public bool PanelOpenRequested { get; private set; }

    /// <summary>
    /// Gets the lists.
    /// </summary>
    public ReadOnlyObservableCollection<ILayerActionListInternal> Lists {
      // A new read-only wrapper is returned on each call, but it reflects later changes to the
      // underlying collection.
      get { return new ReadOnlyObservableCollection<ILayerActionListInternal>(lists); }
    }

    /// <summary>
    /// Gets or sets the selected layer.
    /// </summary>
    /// <value>
    /// The selected layer.
    /// </value>
    public ILayer SelectedLayer {
      get { return selectedLayer; }
      set {
        // A null layer is stored and announced but is not pushed to the selection service.
        if (selectedLayer != value) {
          selectedLayer = value;
          if (selectedLayer != null) {
            selectionService.SelectLayer(selectedLayer);
          }
          OnSelectedLayerChanged(selectedLayer);
        }
      }
    }

    /// <summary>
    /// Gets or sets the selected list.
    /// </summary>
    /// <value>
    /// The selected list.
    /// </value>
    public ILayerActionList SelectedList {
      get { return selectedList; }
      set {
        // Any list that does not implement ILayerActionListInternal becomes null here.
        var newList = value as ILayerActionListInternal;
        if (selectedList != newList) {
          selectedList = newList;
          OnSelectedListChanged(selectedList);
        }
      }
    }

    /// <summary>
    /// Occurs when selected layer is changed.
    /// </summary>
    public event EventHandler<LayerEventArgs> SelectedLayerChanged;

    /// <summary>
    /// Occurs when the selected list is changed.
    /// </summary>
    public event EventHandler<EventArgs<ILayerActionList>> SelectedListChanged;

    /// <summary>
    /// Adds an action to the collection of layer actions available.
    /// </summary>
    /// <param name="layerGroup">The layer group, if any, that the action should be limited to. If null the top layer will do.</param>
    /// <param name="listName">Name of the list.</param>
    /// <param name="filter">The filter.</param>
    /// <param name="recursive">if set to <c>true</c> [recursive].</param>
    /// <returns>A reference to the new list.
    /// </returns>
    public ILayerActionList AddList(ILayerGroup layerGroup, string listName = null,
        Predicate<ILayer> filter = null, bool recursive = false) {
      // The combined predicate first requires the group condition, then applies the caller's
      // filter; a null filter accepts every layer that passes the group check.
      Predicate<ILayer> actionFilter = (layer) => {
        bool okayToFilter = true;

        if (layerGroup != null) {
          okayToFilter = false;
          // Without recursion only the direct parent is compared; with it the walk climbs
          // ancestors until it finds a match or reaches the top.
          var group = layersManangerService.FindParent(layer.Guid);
          while (group != null) {
            if (group.Guid == layerGroup.Guid) {
              okayToFilter = true;
              break;
            }
            if (!recursive) {
              break;
            }
            group = layersManangerService.FindParent(group.Guid);
          }
        }
        if (okayToFilter) {
          if (filter == null) {
            return true;
          }

          return filter(layer);
        }
        return false;
      };

      // With both listName and layerGroup null, reading layerGroup's name throws
      // NullReferenceException.
      var newList = new SynchronizedLayerActionList(listName ?? layerGroup.DisplayName, actionFilter, layersManangerService, applicationService);
      lists.Add(newList);

      // Each added list may now match the current layer, so the selection is recomputed; the first
      // matching list in insertion order wins.
      SelectedList = FindListForLayer(selectionService.CurrentLayer);

      return newList;
    }

    /// <summary>
    /// Filter-only list with no group restriction.
    /// </summary>
    public ILayerActionList AddList(string listName, Predicate<ILayer> filter) {
      return AddList(null, listName, filter);
    }

    /// <summary>
    /// Manual list: membership comes only from the given layers and later AddLayer/RemoveLayer
    /// calls.
    /// </summary>
    public ILayerActionList AddList(string listName, IList<ILayer> layers = null) {
      var newList = new ManualLayerActionList(listName, layers, layersManangerService);
      lists.Add(newList);

      SelectedList = FindListForLayer(selectionService.CurrentLayer);

      return newList;
    }

    /// <summary>
    /// Requests the close panel.
    /// </summary>
    public void RequestClosePanel() {
      OnPanelRequested(false);
    }

    /// <summary>
    /// Requests the open panel.
    /// </summary>
    public void RequestOpenPanel() {
      OnPanelRequested(true);
    }
    #endregion

    private ILayerActionListInternal FindListForLayer(ILayer layer) {
      // The first list in insertion order whose filter accepts the layer; null when none does.
      return lists.FirstOrDefault(list => list.Filter(layer));
    }

    /// <summary>
    /// selection service current layer has changed.
    /// </summary>
    private void SelectionService_CurrentLayerChanged() {
      var layer = selectionService.CurrentLayer;
      var list = FindListForLayer(layer);
      // When no list accepts the layer, the layer is cleared but the previously selected list is
      // kept.
      if (list != null) {
        SelectedLayer = layer;
        SelectedList = list;
      } else {
        SelectedLayer = null;
      }
    }

    /// <summary>
    /// The current project has changed; all lists are dropped.
    /// </summary>
    private void OnProjectChanged() {
      // Lists belong to the old project's layers, so they are all discarded.
      lists.Clear();
      SelectedLayer = null;
      SelectedList = null;
    }

    private void OnSelectedLayerChanged(ILayer layer) {
      SelectedLayerChanged?.Invoke(this, new LayerEventArgs(layer));
    }

    private void OnSelectedListChanged(ILayerActionList list) {
      SelectedListChanged?.Invoke(this, new EventArgs<ILayerActionList>(list));
    }

    /// <summary>
    /// Records whether the panel should be open and raises PanelOpenRequestedChanged.
    /// </summary>
    /// <param name="requestOpen">if set to <c>true</c> [request open].</param>
    private void OnPanelRequested(bool requestOpen) {
      // The flag is set before raising the event so handlers read the new value; the event fires
      // even if the value is unchanged.
      PanelOpenRequested = requestOpen;
      PanelOpenRequestedChanged?.Invoke(this, requestOpen);
    }
  }
}
