using System;
using System.Collections.Generic;
using System.Threading;
using Maps.Plugins.Interfaces.Services;
using Maps.Plugins.DataTypes;

namespace Maps.Plugins.Services {
  /// <summary>
  /// A layer lock with many shared holders or one exclusive holder; each handed-out key releases
  /// its hold when disposed through IUnlock.
  /// </summary>
  public class LayerLock : ILock, IUnlock  {
    private LayerLockKey exclusiveLock;
    private readonly object syncObject = new object();
    /// <summary>
    /// Shared holders keyed by their own GUID, used by Unlock to find the entry.
    /// </summary>
    private readonly Dictionary<object, LockKey> currentLocks = new Dictionary<object, LockKey>();
    private readonly Guid key;
    private bool isLocked;
    /// <summary>
    /// Poll interval for the waiting methods.
    /// </summary>
    private readonly TimeSpan waitSpan = TimeSpan.FromMilliseconds(100);
    private bool disposed;

    /// <summary>
    /// Create an instance of the Lock class.
    /// </summary>
    /// <param name="key">The key.</param>
    public LayerLock(Guid key) {
      this.key = key;
    }

    /// <summary>
    /// Creates a lock.  Release the lock by calling Dispose
    /// </summary>
    /// <returns>The lock object.</returns>
    public IDisposable Lock() {
      return LockFor(LayerPermission.All);
    }

    /// <summary>
    /// Locks the specified layer with read-write permissions unless specified more rigerously.
    /// </summary>
    /// <returns>The lock object.</returns>
    public IDisposable LockFor(LayerPermission permissions) {
      var lockKey = LockForInternal(permissions);
      if (lockKey == null) {
        throw new LockedException();
      }

      return lockKey;
    }

    /// <summary>
    /// Returns null instead of throwing so the wait loops can retry. Shared locks are refused only
    /// while an exclusive lock is held; they never block each other here.
    /// </summary>
    private IDisposable LockForInternal(LayerPermission permissions) {
      LockKey returnValue;

      lock (syncObject) {
        if (exclusiveLock != null) {
          return null;
        }
        returnValue = new LayerLockKey(this, permissions, Guid.NewGuid());
        currentLocks[returnValue.Key] = returnValue;
      }

      // Evaluated outside syncObject so IsLockedChanged handlers run without holding the lock.
      EvaluateIsLocked();

      return returnValue;
    }

    /// <summary>
    /// Create an exlusive lock on the instance.  No shared locks will be allowed to access the instance 
    /// until the lock is disposed.
    /// </summary>
    /// <returns>
    /// The exclusive lock.  Make sure to call Dispose() when the you are done with it.
    /// </returns>
    /// <exception cref="LockedException">Thrown if the instance is already locked.</exception>
    public IDisposable ExclusiveLock() {
      var returnValue = ExclusiveLockInternal();
      if (returnValue == null) {
        throw new LockedException();
      }

      return returnValue;
    }

    /// <summary>
    /// Create an exclusive lock on the instance, or return null if the instance is already locked.
    /// </summary>
    /// <returns>
    /// The exclusive lock.  Make sure to call Dispose() when the you are done with it.
    /// </returns>
    private IDisposable ExclusiveLockInternal() {
      lock (syncObject) {
        // Exclusive requires no holders at all, so waiting exclusive requests can be delayed for
        // as long as shared locks keep arriving.
        if (currentLocks.Count > 0 || exclusiveLock != null) {
          return null;
        }

        exclusiveLock = new LayerLockKey(this, LayerPermission.All, Guid.NewGuid());
      }

      EvaluateIsLocked();

      return exclusiveLock;
    }
    /// <summary>
    /// Acquires a read-write lock or times out.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <returns></returns>
    /// <exception cref="System.TimeoutException">Thrown if a timeout occurs.</exception>
    public IDisposable WaitForLock(TimeSpan timeout) {
      return WaitForLock(timeout, LayerPermission.All);
    }

    /// <summary>
    /// Acquires the specified lock or times out.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <param name="permissions">The permissions.</param>
    /// <returns></returns>
    /// <exception cref="System.TimeoutException">Thrown if a timeout occurs.</exception>
    public IDisposable WaitForLock(TimeSpan timeout, LayerPermission permissions) {
      // Elapsed time is counted from sleep intervals, not measured by a clock. Example: a 250 ms
      // timeout tries at 0, 100, 200 and 300 ms, then throws, so up to one extra interval can
      // pass.
      var timePassed = TimeSpan.Zero;

      while (true) {
        var lockKey = LockForInternal(permissions);

        if (lockKey != null) {
          return lockKey;
        }

        // A zero timeout still makes one attempt before throwing.
        if (timePassed >= timeout) {
          throw new TimeoutException("Timeout waiting for lock");
        }
        timePassed += waitSpan;
        Thread.Sleep(waitSpan);
      }
    }

    /// <summary>
    /// Acquires an exclusive lock or times out.
    /// </summary>
    /// <param name="timeout">The timeout.</param>
    /// <returns>The exclusive lock.</returns>
    /// <exception cref="System.TimeoutException">time out occurred.</exception>
    public IDisposable WaitForExclusiveLock(TimeSpan timeout) {
      var timePassed = TimeSpan.Zero;

      while (true) {
        var lockKey = ExclusiveLockInternal();

        if (lockKey != null) {
          return lockKey;
        }

        if (timePassed >= timeout) {
          throw new TimeoutException("Timeout waiting for exclusive lock");
        }

        timePassed += waitSpan;
        Thread.Sleep(waitSpan);
      }
    }

    /// <summary>
    /// Gets the key associated with the lock.
    /// </summary>
    public Guid Key {
      get { return key; }
    }

    /// <summary>
    /// Gets a value indicating whether this instance is locked.
    /// </summary>
    /// <value>
    ///   <c>true</c> if this instance is locked; otherwise, <c>false</c>.
    /// </value>
    public bool IsLocked {
      get { return isLocked; }
      private set {
        if (isLocked != value) {
          isLocked = value;
          OnIsLockedChanged(isLocked);
        }
      }
    }

    /// <summary>
    /// Determines whether this instance is locked based on the specified permissions.
    /// </summary>
    /// <param name="permissions">The permissions.</param>
    /// <returns>If locked true, false other wise.
    /// </returns>
    public bool IsLockedFor(LayerPermission permissions) {
      // Any exclusive lock blocks every permission; otherwise a shared holder blocks only if its
      // own permissions conflict with the requested ones.
      lock (syncObject) {
        if (exclusiveLock != null) {
          return true;
        }

        foreach (LayerLockKey currentLock in currentLocks.Values) {
          if (currentLock.Locks(permissions)) {
            return true;
          }
        }
        return false;
      }
    }

    /// <summary>
    /// Triggered when IsLocked changes.
    /// </summary>
    public event EventHandler<LockChangedEventArgs> IsLockedChanged;

    /// <summary>
    /// Event that runs on locking lock changed.
    /// </summary>
    /// <param name="isLocked">If layer is locked or not.</param>
    protected void OnIsLockedChanged(bool isLocked) {
      IsLockedChanged?.Invoke(this, new LockChangedEventArgs(Key, isLocked));
    }

    /// <summary>
    /// Explicitly unlocks specific key.
    /// </summary>
    /// <param name="key">key to unclock</param>
    public void Unlock(object key) {
      lock (syncObject) {
        // The key may name either the exclusive holder or a shared one; an unknown key changes
        // nothing except re-evaluating IsLocked.
        if (exclusiveLock != null && exclusiveLock.Key == key) {
          exclusiveLock = null;
        }

        if (currentLocks.ContainsKey(key)) {
          currentLocks.Remove(key);
        }
      }

      EvaluateIsLocked();
    }

    /// <summary>
    /// Determines whether this instance is currently locked.
    /// </summary>
    private void EvaluateIsLocked() {
      // IsLocked is true whenever there is any holder, shared or exclusive.
      IsLocked = currentLocks.Count > 0 || exclusiveLock != null;
    }
    #region Dispose methods.  Part of IDisposable implementation.

    /// <summary>
    /// "Dispose" our resources.
    /// </summary>
    public void Dispose() {
      // Repeated calls are ignored after the first one.
      if (!disposed) {
        OnDispose(true);
        disposed = true;
        GC.SuppressFinalize(this);
      }
    }

    protected virtual void OnDispose(bool disposing) {
      // Only the exclusive holder is released; shared holders in currentLocks are left as they
      // are.
      if (disposing) {
        lock (syncObject) {
          if (exclusiveLock != null) {
            exclusiveLock = null;
          }
        }
      }
    }

    ~LayerLock() {
      OnDispose(false);
    }
    #endregion

  }
}
