/*
 * Specializes the layer data cache for layer groups. It hands back the cached T for a group,
 * loading it from configuration for this plugin on first use. When asked, it creates a new T and
 * queues it for saving.
 */
using System;
using System.ComponentModel;
using System.Linq;

using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    /// <summary>
    /// Caches layer data for group layers
    /// </summary>
    public class GroupLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        public GroupLayerDataCache(Guid pluginGuid, IServiceLocator serviceFactory)
            : base(pluginGuid, serviceFactory)
        { }

        public GroupLayerDataCache(Guid pluginGuid)
            : base(pluginGuid)
        { }

        /// <summary>
        /// Gets the T information for a given layer
        /// </summary>
        protected override T? GetParameters(Maps.Plugins.Interfaces.ILayer? layer, bool createIfNotExist)
        {
            // Holding the cache lock for the whole method means a group's data is loaded or
            // created once, even with concurrent callers.
            lock (this.cache)
            {
                var groupLayer = layer as ILayerGroup;
                // Layers that are not groups, and null, return null and are never cached.
                if (groupLayer == null)
                {
                    return null;
                }
                if (!this.cache.Keys.Contains(groupLayer))
                {
                    // A cache miss tries the stored data for this plugin and group first.
                    var data = configProvider!.GetLayerData<T>(this.pluginGuid, groupLayer);
                    if (data == null)
                    {
                        if (createIfNotExist)
                        {
                            data = new T();
                            // Lock order is cache, then saveQueue; an existing queue entry for the
                            // group is kept, not replaced.
                            lock (this.saveQueue)
                            {
                                if (!this.saveQueue.Keys.Contains(groupLayer))
                                {
                                    this.saveQueue.Add(groupLayer, data);
                                }
                            }
                        }
                        else
                        {
                            // No entry is added, so the next call tries the configuration again.
                            return null;
                        }
                    }

                    this.cache.Add(groupLayer, data);
                    // Called only for the first caching of each group, still under the cache lock.
                    this.HandleCreatedParameters(groupLayer);
                }
                return this.cache[groupLayer];
            }
        }
    }
}
