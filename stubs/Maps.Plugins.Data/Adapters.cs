// Stand-in for the plug-in SDK's adapters (Maps.Plugins.Data.Adapters): they present the host's
// project and layers through the plug-in interfaces and turn them back. There is one adapter per host
// object, so adapters of the same layer are the same object.
using System.Runtime.CompilerServices;
using Maps.Plugins.Data.Layers.Adapters;
using Maps.Plugins.Data.Projects.Adapters;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using HostLayer = Rendario.Applications.Perseus.Project.ILayer;
using HostLayerGroup = Rendario.Applications.Perseus.Project.ILayerGroup;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;

namespace Maps.Plugins.Data
{
    public class Adapters
    {
        private static readonly ConditionalWeakTable<object, object> adapters = new ConditionalWeakTable<object, object>();

        /// <summary>Nothing to set up: adapters are made on first request and kept per host object.</summary>
        public void Initialize()
        {
        }

        public static IProject CreateAdapter(PerseusProject project) =>
            project == null ? null : (IProject)adapters.GetValue(project, p => new ProjectAdapter((PerseusProject)p));

        /// <summary>The adapter for the layer's kind: group, tile, image, annotation, visible or plain layer.</summary>
        public static ILayer CreateAdapter(HostLayer layer) =>
            layer == null ? null : (ILayer)adapters.GetValue(layer, NewAdapter);

        public static ILayerGroup CreateAdapter(HostLayerGroup group) => (ILayerGroup)CreateAdapter((HostLayer)group);

        public static ITileLayer CreateAdapter(TileLayer tileLayer) => (ITileLayer)CreateAdapter((HostLayer)tileLayer);

        public static IImageLayer CreateAdapter(ImagePyramidLayer imageLayer) => (IImageLayer)CreateAdapter((HostLayer)imageLayer);

        public static IAnnotationLayer CreateAdapter(AnnotationLayer annotationLayer) => (IAnnotationLayer)CreateAdapter((HostLayer)annotationLayer);

        /// <summary>The host layer behind an adapter, or null for anything that is no adapter.</summary>
        public static HostLayer GetLayerForAdapter(ILayer layer) => (layer as LayerAdapter)?.Layer;

        public static TileLayer GetTileLayerForAdapter(ITileLayer layer) => GetLayerForAdapter(layer) as TileLayer;

        public static PerseusProject GetProjectFromAdapter(IProject project) => (project as ProjectAdapter)?.Project;

        public static ITile CreateAdapter(TileData tile) =>
            tile == null ? null : (ITile)adapters.GetValue(tile, t => new TileAdapter((TileData)t));

        /// <summary>The host tile behind an adapter, or null for anything that is no adapter.</summary>
        public static TileData GetTileForAdapter(ITile tile) => (tile as TileAdapter)?.TileData;

        /// <summary>The adapter of the host template; templates are values here, so each call makes a new one.</summary>
        public static ITileSetTemplate CreateAdapter(TileSetTemplate template) =>
            template == null ? null : new Templates.Adapters.TileSetTemplateAdapter(template);

        /// <summary>The host template behind an adapter, or null for anything that is no adapter.</summary>
        public static TileSetTemplate GetTemplateForAdapter(ITileSetTemplate template) => (template as Templates.Adapters.TileSetTemplateAdapter)?.Template;

        /// <summary>
        /// Apart, and never inlined, so that Mono loads the tile layer adapter (whose PixelFormat is a
        /// WPF type) only when one is made, not whenever an adapter is.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static object NewTileLayerAdapter(TileLayer tileLayer) => new TileLayerAdapter(tileLayer);

        private static object NewAdapter(object layer)
        {
            switch (layer)
            {
                case LayerGroup group: return new GroupLayerAdapter(group);
                case TileLayer tileLayer: return NewTileLayerAdapter(tileLayer);
                case ImagePyramidLayer imageLayer: return new ImageLayerAdapter(imageLayer);
                case AnnotationLayer annotationLayer: return new AnnotationLayerAdapter(annotationLayer);
                case VisibleLayer visibleLayer: return new VisibleLayerAdapter(visibleLayer);
                default: return new LayerAdapter((HostLayer)layer);
            }
        }
    }

    public static class AdapterExtensions
    {
        public static TileLayer GetTileLayerForAdapter(this ITileLayer layer) => Adapters.GetTileLayerForAdapter(layer);
        public static HostLayer GetLayerForAdapter(this ILayer layer) => Adapters.GetLayerForAdapter(layer);
        public static PerseusProject GetProjectFromAdapter(this IProject project) => Adapters.GetProjectFromAdapter(project);
        public static IProject CreateAdapter(this PerseusProject project) => Adapters.CreateAdapter(project);
        public static ITileLayer CreateAdapter(this TileLayer tileLayer) => Adapters.CreateAdapter(tileLayer);

        public static ILayer CreateAdapter(this HostLayer layer) => Adapters.CreateAdapter(layer);

        public static ILayerGroup CreateAdapter(this HostLayerGroup group) => Adapters.CreateAdapter(group);

        public static Maps.Plugins.Interfaces.IVisibleLayer CreateAdapter(this Rendario.Applications.Perseus.Project.IVisibleLayer layer) => (Maps.Plugins.Interfaces.IVisibleLayer)Adapters.CreateAdapter((HostLayer)layer);

        /// <summary>A group is both a host group and a visible layer: this picks the group's adapter.</summary>
        public static ILayerGroup CreateAdapter(this LayerGroup group) => Adapters.CreateAdapter((HostLayerGroup)group);

        /// <summary>The host tile behind a tile adapter.</summary>
        public static TileData CreateAdapter(this ITile tile) => Adapters.GetTileForAdapter(tile);
    }
}
