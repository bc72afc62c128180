/*
 * Layer action list whose filter accepts only layers recorded in the added set, seeded from an
 * optional initial list.
 */
using System;
using System.Collections.Generic;

using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services {
  /// <summary>
  /// Layer action list whose layers are added and removed explicitly.
  /// </summary>
  public class ManualLayerActionList : LayerActionList {

    public ManualLayerActionList(string listName, IList<ILayer> layerList, Interfaces.Services.ILayersManagerService layersManangerService)
      : base(listName, layersManangerService) {

      LoadLayers(layerList);


      // AddLayer and RemoveLayer keep the two sets disjoint, so a layer passes only while it is
      // added; null is rejected.
      Filter = (ILayer layer) => layer != null && addedLayers.Contains(layer.Guid) && !removedLayers.Contains(layer.Guid);

    }

    private void LoadLayers(IList<ILayer> layerList) {
      if (layerList != null) {
        foreach (var layer in layerList) {
          addedLayers.Add(layer.Guid);
          removedLayers.Remove(layer.Guid);
        }
      }
    }
  }
}
