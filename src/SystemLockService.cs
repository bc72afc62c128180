/*
 * Acts as a single-owner lock keyed by any non-null object, comparing keys with Equals. The first
 * Lock call records its key in a LockKey token and returns that token. A repeat call with the same
 * key returns null, and a call with any other key throws LockedException. Unlock clears the owner
 * only when the key matches, and IsLockedChanged is raised only after a real change, outside
 * privateLock. Dispose disposes and drops any held token.
 */
using Maps.Plugins.Interfaces.Services;
using System;

namespace Maps.Plugins.Services
{
    public class SystemLockService : ISystemLockService, IUnlock, IDisposable
    {
        public void Initialize()
        {

        }
        /// <summary>
        /// Null means unlocked; otherwise holds the owner's key and is the token handed out by
        /// Lock.
        /// </summary>
        LockKey currentLockKey;

        /// <summary>
        /// Guards every read and write of currentLockKey except in IsLockedBy.
        /// </summary>
        readonly object privateLock = new object();

        public IDisposable Lock(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            LockKey newLockKey;
            lock (privateLock)
            {
                // A LockKey passed as the key never takes the lock. It returns null only when its
                // Key equals the current owner's key, and it throws when unlocked or owned by
                // another key.
                if (key is LockKey)
                {
                    LockKey lockKey = (LockKey)key;
                    if (currentLockKey != null && lockKey.Key.Equals(currentLockKey.Key))
                    {
                        return null;
                    }
                    else
                    {
                        throw new LockedException();
                    }
                }

                if (currentLockKey == null)
                {
                    currentLockKey = new LockKey(this, key);
                    newLockKey = currentLockKey;
                }
                else
                {
                    // Locking again with an equal key does nothing and returns null, so no second
                    // token is created and no event fires.
                    if (currentLockKey.Key.Equals(key))
                    {
                        return null;
                    }
                    throw new LockedException();
                }
            }
            // only notify changed if we actually locked it. Prevents wierd
            // infinite loops caused by DataBinding and IsLocked.
            OnIsLockedChanged();

            return newLockKey;
        }

        public bool IsLocked
        {
            get
            {
                lock (privateLock)
                {
                    if (currentLockKey != null)
                    {
                        return true;
                    }
                    return false;
                }
            }
        }

        //fires every time IsLocked changes
        public event EventHandler IsLockedChanged;

        /// <summary>
        /// This compares with Equals, as Lock does, but does not take privateLock.
        /// </summary>
        public bool IsLockedBy(object key)
        {
            return currentLockKey != null && currentLockKey.Key.Equals(key);
        }

        void OnIsLockedChanged()
        {
            IsLockedChanged?.Invoke(this, EventArgs.Empty);
        }

        public void Unlock(object key)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            bool unlocked = false;
            lock (privateLock)
            {
                // A non-matching key, or a call while unlocked, is silently ignored and raises no
                // event.
                if (currentLockKey != null && currentLockKey.Key.Equals(key))
                {
                    currentLockKey = null;
                    unlocked = true;
                }
            }

            // only notify changed if we actually changed it. Prevents wierd
            // infinite loops caused by DataBinding and IsLocked.
            if (unlocked)
            {
                OnIsLockedChanged();
            }

        }

        protected void ThrowIfNotLockedBy(object key)
        {
            // Passes when unlocked or when key equals the owner's key, and throws only when
            // another key holds the lock.
            if (IsLocked && !IsLockedBy(key))
            {
                throw new LockedException();
            }
        }

        bool disposed = false;

        public void Dispose()
        {
            if (!disposed)
            {
                OnDispose(true);
                // The flag makes a second Dispose call a no-op.
                disposed = true;
                GC.SuppressFinalize(this);
            }
        }

        protected virtual void OnDispose(bool disposing)
        {
            if (disposing)
            {
                lock (privateLock)
                {
                    if (currentLockKey != null)
                    {
                        // Clearing here raises no IsLockedChanged, unlike Unlock.
                        currentLockKey.Dispose();
                        currentLockKey = null;
                    }
                }
            }
        }

        ~SystemLockService()
        {
            // OnDispose(false) skips the disposing branch, so the finalizer touches neither
            // privateLock nor the token.
            OnDispose(false);
        }
    }
}
