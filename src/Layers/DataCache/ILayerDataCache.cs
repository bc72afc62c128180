/*
 * Declares a cache of parameter objects of type T kept per layer. T must be a class with a public
 * parameterless constructor that raises property change notifications. Events report when an entry
 * is created or removed and when parameters change.
 */
using System;
using System.ComponentModel;
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Services.Layers.DataCache
{
    public interface ILayerDataCache<T> where T : class, INotifyPropertyChanged, new()
    {
        /// <summary>
        /// The new() constraint lets an implementation build a fresh T for a layer that has none.
        /// </summary>
        T GetOrCreateParameters(ILayer layer);
        T GetParameters(ILayer layer);
        void RemoveParameters(ILayer layer);
        ILayer GetLayerForParameters(T parameters);
        void SetParameters(ILayer layer, T parameters);

        event EventHandler<LayerDataArgs<T>> LayerDataCreated;
        event EventHandler<LayerDataArgs<T>> LayerDataRemoved;
        event EventHandler<PropertyChangedEventArgs> ParametersChanged;
    }
}
