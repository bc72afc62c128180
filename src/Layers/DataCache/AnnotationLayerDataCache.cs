/*
 * Specializes the layer data cache for annotation layers. It returns the cached T for a layer,
 * loading it from the configuration provider for this plugin on first request. When asked, it
 * creates a new T and queues it for saving.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    /// <summary>
    /// Caches layer data for annotation layers
    /// </summary>
    public class AnnotationLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        public AnnotationLayerDataCache(Guid pluginGuid, IServiceLocator serviceFactory)
            : base(pluginGuid, serviceFactory)
        { }

        public AnnotationLayerDataCache(Guid pluginGuid)
            : base(pluginGuid)
        { }

        /// <summary>
        /// Gets the T information for a given layer
        /// </summary>
        protected override T? GetParameters(Maps.Plugins.Interfaces.ILayer? layer, bool createIfNotExist)
        {
            // The whole lookup runs under the cache lock, so concurrent requests for one layer
            // load or create its data only once.
            lock (this.cache)
            {
                var annotationLayer = layer as IAnnotationLayer;
                // Other layer types, and null, give null without touching the cache.
                if (annotationLayer == null)
                {
                    return null;
                }
                if (!this.cache.Keys.Contains(annotationLayer))
                {
                    // On a miss, stored data for this plugin and layer is read first.
                    var data = configProvider!.GetLayerData<T>(this.pluginGuid, annotationLayer);
                    if (data == null)
                    {
                        if (createIfNotExist)
                        {
                            data = new T();
                            // The save queue is locked inside the cache lock; a layer already
                            // queued keeps its first object.
                            lock (this.saveQueue)
                            {
                                if (!this.saveQueue.Keys.Contains(annotationLayer))
                                {
                                    this.saveQueue.Add(annotationLayer, data);
                                }
                            }
                        }
                        else
                        {
                            // Nothing is cached on this path, so a later call tries loading again.
                            return null;
                        }
                    }

                    this.cache.Add(annotationLayer, data);
                    // Runs once per layer, when its data first enters the cache, while the lock is
                    // still held.
                    this.HandleCreatedParameters(annotationLayer);
                }
                return this.cache[annotationLayer];
            }
        }
    }
}
