/*
 * Holds per-layer parameter objects of type T in memory and persists changed ones through the
 * configuration provider. A cache maps layers to their parameters, and a save queue holds entries
 * still to be stored. Each cached object is watched for PropertyChanged, which re-queues it. The
 * queue is flushed when the project is saved, changes or the application closes; the last two also
 * empty the cache. Removing a layer also deletes its stored data. Subclasses decide how a missing
 * entry is loaded or created in GetParameters.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public abstract class LayerDataCache<T> : ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        protected readonly IConfigurationProvider configProvider;

        protected readonly Guid pluginGuid;

        public event EventHandler<LayerDataArgs<T>> LayerDataCreated;

        public event EventHandler<LayerDataArgs<T>> LayerDataRemoved;

        public event EventHandler<PropertyChangedEventArgs> ParametersChanged;

        /// <summary>
        /// Each cached value has its PropertyChanged subscribed while it is cached;
        /// HandleCreatedParameters and HandleRemovedParameters keep that pairing.
        /// </summary>
        protected Dictionary<ILayer, T> cache = new Dictionary<ILayer, T>();

        /// <summary>
        /// Pending writes, keyed by layer. Locked separately from cache; where both are held, cache
        /// is taken first.
        /// </summary>
        protected Dictionary<ILayer, T> saveQueue = new Dictionary<ILayer, T>();

        /// <summary>
        /// Subscribes to layer and application events for the cache's lifetime, using services from
        /// the given locator.
        /// </summary>
        protected LayerDataCache(Guid pluginGuid, IServiceLocator serviceFactory)
        {
            this.pluginGuid = pluginGuid;
            configProvider = serviceFactory.GetService<IConfigurationProvider>();
            serviceFactory.GetService<ILayersManagerService>().LayerRemoved += LayerDataCache_LayerRemoved;
            serviceFactory.GetService<IApplicationService>().CurrentProjectChanging += SaveAllEvent;
            serviceFactory.GetService<IApplicationService>().Closing += SaveAllEvent;
            serviceFactory.GetService<IApplicationService>().CurrentProjectWillBeSaved += SaveAllNoCleanEvent;
        }

        /// <summary>
        /// Same wiring as the other constructor, but the services come from the static MapsServices
        /// locator.
        /// </summary>
        protected LayerDataCache(Guid pluginGuid)
        {
            this.pluginGuid = pluginGuid;
            configProvider = MapsServices.GetService<IConfigurationProvider>();
            MapsServices.GetService<ILayersManagerService>().LayerRemoved += LayerDataCache_LayerRemoved;
            MapsServices.GetService<IApplicationService>().CurrentProjectChanging += SaveAllEvent;
            MapsServices.GetService<IApplicationService>().Closing += SaveAllEvent;
            MapsServices.GetService<IApplicationService>().CurrentProjectWillBeSaved += SaveAllNoCleanEvent;
        }

        private void LayerDataCache_LayerRemoved(object sender, LayerEventArgs e)
        {
            RemoveParameters(e.Layer);
        }

        public void SetParameters(ILayer layer, T parameters)
        {
            // A null layer or null parameters is ignored without error.
            if (layer != null && parameters != null)
            {
                // Replacing goes through RemoveParameters, which also deletes the layer's stored
                // data and any pending save, so only the new object remains and is queued.
                RemoveParameters(layer);
                lock (cache)
                {
                    cache.Add(layer, parameters);
                }
                lock (saveQueue)
                {
                    saveQueue.Add(layer, parameters);
                }
                HandleCreatedParameters(layer);
            }
        }

        public void RemoveParameters(ILayer layer)
        {
            if (layer == null)
            {
                return;
            }
            lock (cache)
            {
                if (cache.Keys.Contains(layer))
                {
                    // Must run before cache.Remove, because it reads the object from the cache to
                    // unsubscribe it and report it.
                    HandleRemovedParameters(layer);
                    cache.Remove(layer);
                }
            }
            lock (saveQueue)
            {
                saveQueue.Remove(layer);
            }
            // Stored data is deleted only for layers that carry plugin info; other layers only
            // leave the memory cache.
            if (layer is ILayerPluginInfo)
            {
                configProvider.DeleteLayerData(pluginGuid, (ILayerPluginInfo) layer);
            }
        }

        public ILayer GetLayerForParameters(T parameters)
        {
            if (parameters == null)
            {
                return null;
            }
            lock (cache)
            {
                foreach (var item in cache)
                {
                    // Matching is by reference, so an equal but different object is not found.
                    if (item.Value == parameters)
                    {
                        return item.Key;
                    }
                }
            }
            return null;
        }

        private void SaveAllNoCleanEvent(object sender, EventArgs e)
        {
            SaveAll();
        }

        /// <summary>
        /// Saving comes before clearing so no pending change is lost when the cache is emptied.
        /// </summary>
        private void SaveAllEvent(object sender, EventArgs e)
        {
            SaveAll();
            ClearCache();
        }

        /// <summary>
        /// Each object is unsubscribed and reported as removed; the save queue is left as it is.
        /// </summary>
        private void ClearCache()
        {
            lock (cache)
            {
                foreach (var layer in cache.Keys)
                {
                    HandleRemovedParameters(layer);
                }
                cache.Clear();
            }
        }

        public T GetOrCreateParameters(ILayer layer)
        {
            return GetParameters(layer, true);
        }

        public T GetParameters(ILayer layer)
        {
            return GetParameters(layer, false);
        }

        protected abstract T GetParameters(ILayer layer, bool createIfNotExist);

        private void SaveAll()
        {
            // The queue is copied and emptied under its lock, and storing happens outside the
            // lock, so changes queued during the write are kept for the next flush.
            Dictionary<ILayer, T> localSaveQueue = new Dictionary<ILayer, T>();
            lock (saveQueue)
            {
                foreach (var item in saveQueue)
                {
                    localSaveQueue.Add(item.Key, item.Value);
                }
                saveQueue.Clear();
            }
            try
            {
                foreach (var item in localSaveQueue)
                {
                    if (item.Key is ILayerPluginInfo)
                    {
                        configProvider.StoreLayerData(pluginGuid, (ILayerPluginInfo)item.Key, item.Value);
                    }
                }
            }
            catch
            {
                // On any failure every entry of this batch is put back unless the same layer was
                // queued again meanwhile, in which case the newer entry is kept. The exception is
                // not rethrown.
                lock (saveQueue)
                {
                    foreach (var item in localSaveQueue)
                    {
                        if (saveQueue.ContainsKey(item.Key) == false)
                        {
                            saveQueue.Add(item.Key, item.Value);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Queues the changed object for saving. The layer key is found by a reverse lookup in the
        /// cache, under its lock; an object no longer in the cache is not queued.
        /// </summary>
        protected void acqParams_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            ParametersChanged?.Invoke(this, e);
            var layer = GetLayerForParameters((T)sender);
            lock (saveQueue)
            {
                // An object already queued, or one that is no longer cached, is not added again.
                if (layer != null && saveQueue.Values.Contains((T)sender) == false)
                {
                    saveQueue.Add(
                        layer,
                        (T)sender
                    );
                }
            }
        }

        protected void HandleRemovedParameters(ILayer layer)
        {
            // Throws KeyNotFoundException if the layer is not cached, so callers check the cache
            // first.
            T param = cache[layer];
            param.PropertyChanged -= acqParams_PropertyChanged;
            OnLayerDataRemoved(layer, param);
        }

        protected void HandleCreatedParameters(ILayer layer)
        {
            T param = cache[layer];
            param.PropertyChanged += acqParams_PropertyChanged;
            OnLayerDataCreated(layer, param);
        }

        protected void OnLayerDataCreated(ILayer layer, T data)
        {
            LayerDataCreated?.Invoke(this, new LayerDataArgs<T>(layer, data));
        }

        protected void OnLayerDataRemoved(ILayer layer, T data)
        {
            LayerDataRemoved?.Invoke(this, new LayerDataArgs<T>(layer, data));
        }
    }
}
