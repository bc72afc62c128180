/*
 * Extends ILayerActionList with a layer filter predicate and an event raised when that filter
 * changes.
 */
using System;
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public interface ILayerActionListInternal : ILayerActionList
    {
        Predicate<ILayer> Filter { get; }
        event EventHandler FilterChanged;
    }
}
