/*
 * Layer data cache for visible layers: same lookup as the tile-layer variant, without a
 * DataContractResolver. Cached objects are served, missing ones loaded, or created and queued when
 * requested, and other layers get null.
 */
using System.ComponentModel;
using System.Linq;
using Maps.Common.Services;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public class VisibleLayerDataCache<T> : LayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        public VisibleLayerDataCache(System.Guid pluginGuid, IServiceLocator serviceFactory) : base(pluginGuid, serviceFactory) { }

        protected override T GetParameters(ILayer layer, bool createIfNotExist)
        {
            IVisibleLayer visibleLayer = layer as IVisibleLayer;
            if (visibleLayer == null)
            {
                return null;
            }
            lock (cache)
            {
                if (!cache.Keys.Contains(visibleLayer))
                {
                    // The resolver argument is always null here.
                    T parameters = configProvider.GetLayerData<T>(pluginGuid, (ILayerPluginInfo) visibleLayer, null);
                    if (parameters == null)
                    {
                        if (createIfNotExist)
                        {
                            // New objects are queued so they are written at the next flush,
                            // because there is no stored copy yet.
                            parameters = new T();

                            lock (saveQueue)
                            {
                                if (saveQueue.Keys.Contains(visibleLayer) == false)
                                {
                                    saveQueue.Add(visibleLayer, parameters);
                                }
                            }
                        }
                        else
                        {
                            // The miss is not cached, so a later create request still works.
                            return null;
                        }
                    }
                    cache.Add(visibleLayer, parameters);
                    HandleCreatedParameters(visibleLayer);
                }
                return cache[visibleLayer];
            }
        }
    }
}
