/*
 * Layer action list accepting predicate matches plus hand-added layers, minus hand-removed ones.
 */
using System;

using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  public class SynchronizedLayerActionList : LayerActionList {
    IApplicationService applicationService;

    public SynchronizedLayerActionList(string listName, Predicate<ILayer> filter, ILayersManagerService layersManangerService, IApplicationService applicationService)
      : base(listName, layersManangerService) {
      this.applicationService = applicationService;

      // Removal wins even when the predicate accepts; null layers never reach the predicate.
      Filter = (ILayer layer) => layer != null && (addedLayers.Contains(layer.Guid) || filter(layer)) && !removedLayers.Contains(layer.Guid);
    }
  }
}
