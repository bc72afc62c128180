// Stand-in for the plug-in SDK's tile set template adapter (Maps.Plugins.Data.Templates.Adapters): presents
// a host template through ITileSetTemplate. Made only by Maps.Plugins.Data.Adapters.
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;

namespace Maps.Plugins.Data.Templates.Adapters
{
    public class TileSetTemplateAdapter : ITileSetTemplate
    {
        internal TileSetTemplateAdapter(TileSetTemplate template)
        {
            Template = template;
        }

        internal TileSetTemplate Template { get; }
    }
}
