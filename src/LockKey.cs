namespace Maps.Plugins.Services
{
    using System;

    /// <summary>
    /// Description of a class that implements IDisposable that serves as a key to the lock
    /// </summary>
    internal class LockKey : IDisposable
    {
        /// <summary>
        /// The lock that issued this key; Unlock is called on it with the same key object.
        /// </summary>
        private readonly IUnlock myLock;
        private bool disposed;
        public object Key { get; private set; }

        public LockKey(IUnlock myLock, object key)
        {
            this.myLock = myLock;
            Key = key;
        }

        /// <summary>
        /// The finalizer passes false, so a key that is never disposed does not unlock; the lock
        /// stays held until Dispose is called explicitly.
        /// </summary>
        ~LockKey()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposed flag makes repeated Dispose calls unlock only once.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                if (disposing)
                {
                    myLock.Unlock(Key);
                }
                disposed = true;
            }
        }
    }

    /// <summary>
    /// Description of a class that derives from LockKey and implements IDisposable that serves as
    /// a key to the lock for a specific range of permissions
    /// </summary>
    internal class LayerLockKey : LockKey
    {
        /// <summary>
        ///  Permissions for which the lock is active
        /// </summary>
        private Maps.Plugins.DataTypes.LayerPermission Permissions { get; set; }

        public LayerLockKey(IUnlock myLock, Maps.Plugins.DataTypes.LayerPermission permissions, object key)
            : base(myLock, key)
        {
            Permissions = permissions;
        }

        /// <summary>
        /// Is a certain permission set locked with this handle
        /// </summary>
        /// <param name="permissions"></param>
        /// <returns></returns>
        public bool Locks(Maps.Plugins.DataTypes.LayerPermission permissions)
        {
            // True when the two flag sets share at least one bit, not only when all requested
            // permissions are covered.
            return (Permissions & permissions) != 0;
        }
    }
}
