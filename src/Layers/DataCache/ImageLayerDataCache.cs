/*
 * Specializes the layer data cache for image layers. It returns the cached T for an image layer,
 * loading it from configuration for this plugin on first access. When asked, it creates a new T
 * and queues it to be saved.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    /// <summary>
    /// Caches layer data for image layers
    /// </summary>
    public class ImageLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        public ImageLayerDataCache(Guid pluginGuid, IServiceLocator serviceFactory)
            : base(pluginGuid, serviceFactory)
        { }

        public ImageLayerDataCache(Guid pluginGuid)
            : base(pluginGuid)
        { }

        /// <summary>
        /// Gets the T information for a given layer
        /// </summary>
        protected override T? GetParameters(Maps.Plugins.Interfaces.ILayer? layer, bool createIfNotExist)
        {
            // One lock spans check, load and insert, so each image layer's data is loaded or
            // created only once.
            lock (this.cache)
            {
                var imageLayer = layer as IImageLayer;
                // Null and non-image layers give null and leave the cache untouched.
                if (imageLayer == null)
                {
                    return null;
                }
                if (!this.cache.Keys.Contains(imageLayer))
                {
                    // When the layer is not cached yet, the stored data for this plugin and layer
                    // is read.
                    var data = configProvider!.GetLayerData<T>(this.pluginGuid, imageLayer);
                    if (data == null)
                    {
                        if (createIfNotExist)
                        {
                            data = new T();
                            // The saveQueue lock is taken inside the cache lock; an image layer
                            // already queued keeps its first object.
                            lock (this.saveQueue)
                            {
                                if (!this.saveQueue.Keys.Contains(imageLayer))
                                {
                                    this.saveQueue.Add(imageLayer, data);
                                }
                            }
                        }
                        else
                        {
                            // Without caching anything, so a later request loads again.
                            return null;
                        }
                    }

                    this.cache.Add(imageLayer, data);
                    // Runs once per image layer, on its first entry into the cache, under the
                    // lock.
                    this.HandleCreatedParameters(imageLayer);
                }
                return this.cache[imageLayer];
            }
        }
    }
}
