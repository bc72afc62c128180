/*
 * Event arguments that carry a layer and its data of type T, both possibly null and set only by
 * the constructor.
 */
using System;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public class LayerDataArgs<T>: EventArgs
    {
        public ILayer? Layer { get; private set; }
        public T? Data { get; private set; }

        public LayerDataArgs(ILayer? layer, T? data)
        {
            this.Layer = layer;
            this.Data = data;
        }
    }
}
