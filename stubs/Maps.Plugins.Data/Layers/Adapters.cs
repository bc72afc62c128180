// Stand-in for the plug-in SDK's layer adapters (Maps.Plugins.Data.Layers.Adapters): each forwards to
// the host layer it wraps. Made only by Maps.Plugins.Data.Adapters.
using System;
using Maps.Common.Extensions;
using Maps.Plugins.DataTypes;
using Maps.Plugins.Interfaces;
using Rendario.Applications.Perseus.Project;
using HostLayer = Rendario.Applications.Perseus.Project.ILayer;
using ILayer = Maps.Plugins.Interfaces.ILayer;
using ILayerGroup = Maps.Plugins.Interfaces.ILayerGroup;
using IMultiChannelVisibleLayer = Maps.Plugins.Interfaces.IMultiChannelVisibleLayer;
using IVisibleLayer = Maps.Plugins.Interfaces.IVisibleLayer;

namespace Maps.Plugins.Data.Layers.Adapters
{
    public class LayerAdapter : ILayer
    {
        internal LayerAdapter(HostLayer layer)
        {
            Layer = layer;
        }

        public HostLayer Layer { get; }

        public Guid Guid => Layer.Guid;
        public string DisplayName => Layer.DisplayName;
        public bool IsDestroyed => Layer.IsDestroyed;
        public string MetaDataLocation => Layer.MetaDataLocation;
        public virtual Guid PluginGuid => Guid.Empty;
    }

    public class VisibleLayerAdapter : LayerAdapter, IVisibleLayer
    {
        internal VisibleLayerAdapter(VisibleLayer layer) : base(layer)
        {
        }

        public bool Visible => ((VisibleLayer)Layer).Visible;

        /// <summary>An image's or annotation's centre, a tile layer's origin.</summary>
        public StagePosition StagePosition =>
            Layer is ImagePyramidLayer image ? image.StagePosition.ToPluginType()
            : Layer is AnnotationLayer annotation ? annotation.StagePosition.ToPluginType()
            : Layer is TileLayer tileLayer ? tileLayer.Origin.ToPluginType() : default(StagePosition);

        /// <summary>An image's field width, an annotation's width, a tile grid's width.</summary>
        public Length Width =>
            Layer is ImagePyramidLayer image ? image.HorizontalFieldWidth.ToPluginType()
            : Layer is AnnotationLayer annotation ? annotation.Size.Width.ToPluginType()
            : Layer is TileLayer tileLayer ? ((tileLayer.TileHfw - tileLayer.OverlapHorizontal) * tileLayer.Columns + tileLayer.OverlapHorizontal).ToPluginType() : default(Length);

        public Length Height =>
            Layer is ImagePyramidLayer image ? image.VerticalFieldWidth.ToPluginType()
            : Layer is AnnotationLayer annotation ? annotation.Size.Height.ToPluginType()
            : Layer is TileLayer tileLayer ? ((tileLayer.TileVfw - tileLayer.OverlapVertical) * tileLayer.Rows + tileLayer.OverlapVertical).ToPluginType() : default(Length);

        public Angle LayerRotation =>
            Layer is ImagePyramidLayer image ? image.LayerRotation.ToPluginType()
            : Layer is AnnotationLayer annotation ? annotation.LayerRotation.ToPluginType()
            : Layer is TileLayer tileLayer ? tileLayer.LayerRotation.ToPluginType() : default(Angle);

        public System.Windows.Media.Matrix AggregatedTransform => ((VisibleLayer)Layer).AggregatedTransform;
    }

    public class GroupLayerAdapter : VisibleLayerAdapter, ILayerGroup
    {
        internal GroupLayerAdapter(LayerGroup layer) : base(layer)
        {
        }
    }

    public class AnnotationLayerAdapter : VisibleLayerAdapter, IAnnotationLayer
    {
        internal AnnotationLayerAdapter(AnnotationLayer layer) : base(layer)
        {
        }
    }

    public class ImageLayerAdapter : VisibleLayerAdapter, IImageLayer
    {
        internal ImageLayerAdapter(ImagePyramidLayer layer) : base(layer)
        {
        }

        public string ProjectFileSystemPath => ((ImagePyramidLayer)Layer).ProjectFileSystemPath;
        public int WidthInPixels => ((ImagePyramidLayer)Layer).WidthInPixels;
        public int HeightInPixels => ((ImagePyramidLayer)Layer).HeightInPixels;
        public int NumPlanes => ((ImagePyramidLayer)Layer).NumPlanes;
        public int NumTimeFrames => ((ImagePyramidLayer)Layer).NumTimeFrames;
    }

    public class TileLayerAdapter : VisibleLayerAdapter, ITileLayer
    {
        internal TileLayerAdapter(TileLayer layer) : base(layer)
        {
        }

        private TileLayer TileLayer => (TileLayer)Layer;

        public override Guid PluginGuid => TileLayer.PluginGuid;
        public StagePosition Origin => TileLayer.Origin.ToPluginType();

        public uint Columns
        {
            get => TileLayer.Columns;
            set => TileLayer.Columns = value;
        }

        public uint Rows
        {
            get => TileLayer.Rows;
            set => TileLayer.Rows = value;
        }

        public Length TileHfw
        {
            get => TileLayer.TileHfw.ToPluginType();
            set => TileLayer.TileHfw = value.ToRendarioType();
        }

        public Length TileVfw => TileLayer.TileVfw.ToPluginType();
        public Length HorizontalOverlap => TileLayer.OverlapHorizontal.ToPluginType();
        public Length VerticalOverlap => TileLayer.OverlapVertical.ToPluginType();
        public Angle ScanRotation => TileLayer.LayerRotation.ToPluginType();

        public int Planes => TileLayer.Planes;

        /// <summary>A further adapter of a tile layer of the project.</summary>
        public TileLayerAdapter(TileLayer layer, PerseusProject project) : this(layer)
        {
        }
    }

    /// <summary>A tile of a host tile layer; destroyed once its layer is.</summary>
    public class TileAdapter : ITile
    {
        internal TileAdapter(TileData tileData)
        {
            TileData = tileData;
        }

        public TileData TileData { get; }

        public int Row => TileData.Row;
        public int Column => TileData.Column;
        public bool IsDestroyed => TileData.TileLayer == null || TileData.TileLayer.IsDestroyed;
    }
}
