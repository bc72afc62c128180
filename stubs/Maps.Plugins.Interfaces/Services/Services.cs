// Stand-in for the plug-in SDK's service contracts (Maps.Plugins.Interfaces.Services).
using System;
using System.Drawing;
using Maps.Plugins.DataTypes;
using Rendario.Applications.Perseus.Base.Types;

namespace Maps.Plugins.Interfaces.Services
{
    public enum FeatureFlag { None, Experimental }

    public interface IFeatureFlagsService
    {
        bool IsFeatureSet(FeatureFlag feature);
        void SetFeature(FeatureFlag feature);
    }

    public interface IFileIOWrapperService
    {
        bool CopyDirectory(string sourceDirectory, string destinationDirectory);
        string[] Directory_GetDirectories(string directory);
        string Path_GetFileName(string fileName);
    }

    public interface IDirectoryWatcher : IDisposable
    {
        string DirectoryPath { get; }
        event EventHandler<EventArgs<string>> FileCreated;
        event EventHandler<EventArgs<string>> FileDeleted;
    }

    public interface IDirectoryWatcherService
    {
        IDirectoryWatcher CreateWatcher(string fullPath);
    }

    public interface IDispatcherService
    {
        void Invoke(Delegate method, params object[] args);
        void BeginInvoke(Delegate method, params object[] args);
        void BeginInvoke(Action method);
    }

    public interface ITranslationService
    {
        string Translate(string uid, params object[] args);
    }

    public class LockedException : Exception
    {
        public LockedException() : base("The lock is held by another owner.") { }
    }

    public interface ISystemLockService
    {
        IDisposable Lock(object key);
        void Unlock(object key);
        bool IsLocked { get; }
        bool IsLockedBy(object key);
        event EventHandler IsLockedChanged;
    }

    public class LockChangedEventArgs : EventArgs
    {
        public LockChangedEventArgs(Guid key, bool isLocked) { Key = key; IsLocked = isLocked; }

        public Guid Key { get; }
        public bool IsLocked { get; }
    }

    public interface ILock : IDisposable
    {
        Guid Key { get; }
        bool IsLocked { get; }
        IDisposable Lock();
        IDisposable LockFor(LayerPermission permissions);
        IDisposable ExclusiveLock();
        IDisposable WaitForLock(TimeSpan timeout);
        IDisposable WaitForLock(TimeSpan timeout, LayerPermission permissions);
        IDisposable WaitForExclusiveLock(TimeSpan timeout);
        bool IsLockedFor(LayerPermission permissions);
        event EventHandler<LockChangedEventArgs> IsLockedChanged;
    }

    public interface ILockCollection : System.Collections.Generic.IDictionary<Guid, ILock>
    {
    }

    public interface ILayerLockService
    {
        ILock this[Guid key] { get; }
        void ClearLocks();
        event EventHandler<LockChangedEventArgs> LockChanged;
    }

    public interface ILayerTileLockService
    {
        ILock this[Guid layerId, Point tileXY] { get; }
        void ClearLocks();
    }
}
