/*
 * Layer data cache for tile layers: GetParameters serves cached objects, loads missing ones from
 * the configuration provider with an optional DataContractResolver, and, when asked, creates and
 * queues a new default object. Non-tile layers get null.
 */
using System.ComponentModel;
using System.Linq;
using System.Runtime.Serialization;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public class TileLayerDataCache<T> : LayerDataCache<T>, ITileLayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        private readonly DataContractResolver contractResolver;

        public TileLayerDataCache(System.Guid pluginGuid, IServiceLocator serviceFactory) : base(pluginGuid, serviceFactory) { }
        /// <summary>
        /// Without this constructor the resolver stays null and is passed as null to the
        /// configuration provider.
        /// </summary>
        public TileLayerDataCache(System.Guid pluginGuid, IServiceLocator serviceFactory, DataContractResolver contractResolver) : this(pluginGuid, serviceFactory)
        {
            this.contractResolver = contractResolver;
        }

        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            ITileLayer tileLayer = layer as ITileLayer;
            if (tileLayer == null)
            {
                return default;
            }
            lock (cache)
            {
                if (!cache.Keys.Contains(tileLayer))
                {
                    // The explicit cast throws if a tile layer does not implement
                    // ILayerPluginInfo.
                    T parameters = configProvider.GetLayerData<T>(pluginGuid, (ILayerPluginInfo) tileLayer, contractResolver);
                    if (parameters == null)
                    {
                        if (createIfNotExist)
                        {
                            // A newly created object has no stored copy yet, so it is queued for
                            // saving; loaded objects are cached without queueing.
                            parameters = new T();

                            lock (saveQueue)
                            {
                                if (saveQueue.Keys.Contains(tileLayer) == false)
                                {
                                    saveQueue.Add(tileLayer, parameters);
                                }
                            }
                        }
                        else
                        {
                            // Nothing is cached in this case, so a later GetOrCreateParameters can
                            // still create the object.
                            return default;
                        }
                    }
                    cache.Add(tileLayer, parameters);
                    HandleCreatedParameters(tileLayer);
                }
                return cache[tileLayer];
            }
        }
    }
}
