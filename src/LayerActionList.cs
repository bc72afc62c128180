using System;
using System.Collections.Generic;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  /// <summary>
  /// Base list keeping explicit add and remove overrides by layer GUID; subclasses build Filter on
  /// top of these sets.
  /// </summary>
  public class LayerActionList : ILayerActionListInternal {
    protected ILayersManagerService layersManangerService;

    /// <summary>
    /// A GUID is never in both sets: AddLayer and RemoveLayer each clear it from the opposite set.
    /// </summary>
    protected HashSet<Guid> addedLayers;
    protected HashSet<Guid> removedLayers;

    /// <summary>
    /// Occurs when the filter for it list changes.
    /// </summary>
    public event EventHandler FilterChanged;


    public LayerActionList(string listName, ILayersManagerService layersManangerService) {
      this.layersManangerService = layersManangerService;
      DisplayName = listName;
      addedLayers = new HashSet<Guid>();
      removedLayers = new HashSet<Guid>();
    }


    /// <summary>
    /// Gets the display name of the layer action list.
    /// </summary>
    public string DisplayName { get; private set; }

    /// <summary>
    /// Gets a filter to determine which layers are visible
    /// </summary>
    public Predicate<ILayer> Filter { get; protected set; }

    /// <summary>
    /// Overrides an earlier RemoveLayer for the same layer; FilterChanged tells views to reapply
    /// Filter.
    /// </summary>
    public void AddLayer(ILayer layer) {
      addedLayers.Add(layer.Guid);
      removedLayers.Remove(layer.Guid);
      OnFilterChanged();
    }

    public void RemoveLayer(ILayer layer) {
      removedLayers.Add(layer.Guid);
      addedLayers.Remove(layer.Guid);
      OnFilterChanged();
    }

    /// <summary>
    /// Raises FilterChanged without changing membership, for filters that depend on outside state.
    /// </summary>
    public void ForceUpdate() {
      OnFilterChanged();
    }

    protected void OnFilterChanged() {
      FilterChanged?.Invoke(this, EventArgs.Empty);
    }
  }
}
