/*
 * Hands out one LayerLock per layer key, creating it on first lookup, and re-raises every lock's
 * IsLockedChanged as this service's LockChanged.
 */
using System;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services {
  public class LayerLockService : ILayerLockService {
    private ILockCollection locks = new LockCollection();
    private readonly object syncObject = new object();

    /// <summary>
    /// Unhooks the forwarding handler before dropping the locks, so locks still held elsewhere no
    /// longer raise LockChanged; a later lookup of a key gets a new lock.
    /// </summary>
    public void ClearLocks() {
      lock (syncObject) {
        foreach (var layerLock in locks.Values) {
          layerLock.IsLockedChanged -= layerLock_IsLockedChanged;
        }
        locks.Clear();
      }
    }

    public ILock this[Guid key] {
      get {
        lock (syncObject) {
          if (!locks.ContainsKey(key)) {
            var newLayerLock = new LayerLock(key);
            newLayerLock.IsLockedChanged += layerLock_IsLockedChanged;
            locks[key] = newLayerLock;
          }
          return locks[key];
        }
      }
    }

    void layerLock_IsLockedChanged(object sender, LockChangedEventArgs e) {
      LockChanged?.Invoke(this, e);
    }

    public event EventHandler<LockChangedEventArgs> LockChanged;
  }
}
