/*
 * Carries the outcome of one store call: the absolute path, the path relative to the project
 * folder, the layer and the requesting plugin. The setters are private, so the values stay fixed
 * after construction.
 */
using Maps.Plugins.Interfaces;
using Maps.Plugins.Interfaces.Services;

namespace Maps.Plugins.Services
{
    public class DataStoredResult : IDataStoreResult
    {
        public DataStoredResult(ILayer layer, string fullPath, string pathInProject,
                                IPluginDescriptor pluginDescriptor)
        {
            Layer = layer;
            FullPath = fullPath;
            PathInProject = pathInProject;
            PluginDescriptor = pluginDescriptor;
        }


        public string FullPath { get; private set; }

        public string PathInProject { get; private set; }

        public ILayer Layer { get; private set; }

        public IPluginDescriptor PluginDescriptor { get; private set; }

    }
}
