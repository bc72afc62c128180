/*
 * Keeps one LayerLock per tile of each layer, created lazily under a single monitor, so repeated
 * lookups of the same layer and point return the same lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;

using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  public class LayerTileLockService : ILayerTileLockService {
    #region Member variables.

    private Dictionary<Guid, Dictionary<Point, ILock>> locks = new Dictionary<Guid, Dictionary<Point, ILock>>();
    private readonly object syncObject = new object();

    #endregion
    #region Implementation of ILayerTileLockService

    public void ClearLocks() {
      lock (syncObject) {
        locks.Clear();
      }
    }

    /// <summary>
    /// Reachable only through an ILayerTileLockService reference; each tile lock gets a random key
    /// unrelated to the layer Guid, and its events are not forwarded anywhere.
    /// </summary>
    ILock ILayerTileLockService.this[Guid layerId, Point tileXY] {
      get {
        lock (syncObject) {
          if (!locks.ContainsKey(layerId)) {
            locks[layerId] = new Dictionary<Point, ILock>();
          }
          if (!locks[layerId].ContainsKey(tileXY)) {
            locks[layerId][tileXY] = new LayerLock(Guid.NewGuid());
          }
          return locks[layerId][tileXY];
        }
      }
    }
    #endregion
  }
}
