// Stand-in for the plug-in SDK's layer group preview callback (Maps.Plugins.Data.ModelView).
using Maps.Plugins.Interfaces;

namespace Maps.Plugins.Data.ModelView
{
    public delegate void LayerGroupCallback(ILayerGroup layerGroup);
}
